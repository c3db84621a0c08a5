/*
 * Describes an on-screen notification sent through the mediator and lets the code that shows it
 * report back to the sender. The sender supplies text, type, display time and optional callbacks.
 * The displaying code calls NotifyShown, NotifyClicked and NotifyClosed to raise those callbacks.
 * Fade sets IsFading on the WPF dispatcher, so bound views receive a PropertyChanged event.
 * ShowActionButton and ClickActionCommand both depend on whether any Clicked handler is attached,
 * so a notification built without a click callback offers no action.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Updater.Common.Enums;
using Updater.Common.Mediator.Base;
using ELLEVIOUtils;
using RenriVel;
using Messages.Properties;

namespace Updater.Common.Mediator.Messages
{
    public class NotificationMessage : IMediatorMessage, INotifyPropertyChanged
    {
        public string Text { get; set; }
        public string ActionText { get; set; }
        public NotificationMessageType MessageType { get; set; }
        /// <summary>
        /// Display time in milliseconds, taken from the constructor's timeMillis parameter, which
        /// defaults to 5000.
        /// </summary>
        public int Time { get; set; }
        public bool ShowWindowsNotification { get; set; }

        /// <summary>
        /// Callbacks from the creator; each is raised only by its matching Notify method below, and
        /// does nothing while it has no handler.
        /// </summary>
        public event Action Shown;
        public event Action Clicked;
        public event Action Closed;

        bool _isFading;

        public bool IsFading
        {
            get { return _isFading; }
            set { SetValue(ref _isFading, value); }
        }

        public bool ShowActionButton
        {
            // Asks the command, whose CanExecute is true only while Clicked has at least one
            // handler.
            get { return ((ICommand)ClickActionCommand).CanExecute(null); }
        }

        IDelegateCommand _clickActionCommand;

        public IDelegateCommand ClickActionCommand
        {
            get
            {
                // Created on first read and cached, so every later read returns the same instance;
                // when run, the action logs the user click before raising Clicked.
                return _clickActionCommand ?? (_clickActionCommand = new DelegateCommand
                {
                    CanExecuteFunc = () => Clicked != null,
                    CommandAction = () =>
                    {
                        LogWriter.Info($"USER ACTION: Notification '{this}' click action triggered");
                        NotifyClicked();
                    }
                });
            }
        }

        public NotificationMessage(string text,
                                   NotificationMessageType type,
                                   int timeMillis = 5000,
                                   bool showWindowsNotification = false,
                                   Action shownAction = null,
                                   Action clickedAction = null,
                                   Action closedAction = null)
        {
            Text = text;
            ActionText = Resources.NotificationMessageActionDefaultText;
            MessageType = type;
            Time = timeMillis;
            ShowWindowsNotification = showWindowsNotification;
            Shown += shownAction;
            Clicked += clickedAction;
            Closed += closedAction;
        }

        /// <summary>
        /// Copies text, action text, type, time and the handlers attached to msg at this moment;
        /// because delegates are immutable, handlers added to msg later do not reach the copy.
        /// </summary>
        public NotificationMessage(NotificationMessage msg)
        {
            Text = msg.Text;
            ActionText = msg.ActionText;
            MessageType = msg.MessageType;
            Time = msg.Time;
            Shown += msg.Shown;
            Clicked += msg.Clicked;
            Closed += msg.Closed;
        }

        public void NotifyShown()
        {
            Shown?.Invoke();
        }

        public void NotifyClicked()
        {
            Clicked?.Invoke();
        }

        public void NotifyClosed()
        {
            Closed?.Invoke();
        }

        public void Fade()
        {
            // Queues the flag change onto the WPF application's UI thread and returns without
            // waiting, so IsFading becomes true later, on that thread.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsFading = true;
            });
        }

        public override string ToString()
        {
            // Falls back to the type name when Text is null; the click log line uses this text.
            return Text ?? base.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when Equals reports the new value equal to the current
        /// one. Otherwise it stores the value and raises PropertyChanged under the calling
        /// property's name. If the value raises CollectionChanged, every later change to that
        /// collection also raises PropertyChanged for the property.
        /// </summary>
        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(value, field))
            {
                return false;
            }

            field = value;

            var collection = value as INotifyCollectionChanged;
            if (collection != null)
            {
                collection.CollectionChanged += (s, e) => NotifyPropertyChanged(propertyName);
            }

            NotifyPropertyChanged(propertyName);
            return true;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
