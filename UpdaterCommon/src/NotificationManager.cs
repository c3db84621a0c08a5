/*
 * Holds the in-app notification list that the UI binds to, fed by NotificationMessage items
 * arriving over the mediator. Each message is handled on the dispatcher thread: it is inserted
 * newest first and the list is capped at three entries. When the main window is not minimized, the
 * message fades and is removed after its own display time. A message is also forwarded as a
 * Windows notification when it asks for one or the window is minimized or hidden. Removal, by
 * timer, by the cap or by the close command, calls NotifyClosed on the message once.
 */
using RenriVel;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Updater.Common;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using ELLEVIOUtils;

namespace Updater.Common
{
    public class NotificationManager : INotifyPropertyChanged
    {
        private static readonly int MAX_MESSAGES = 3;
        private ObservableCollection<NotificationMessage> _notifications;
        private IDelegateCommand _closeNotificationCommand;

        public ObservableCollection<NotificationMessage> Notifications
        {
            get => _notifications;
            set => SetValue(ref _notifications, value);
        }

        /// <summary>
        /// Created on first use and cached; removes the clicked message from the list, tells the
        /// message it was closed, and logs the user action.
        /// </summary>
        public IDelegateCommand CloseNotificationCommand => _closeNotificationCommand ?? (_closeNotificationCommand = new DelegateCommand<NotificationMessage>
        {
            CanExecuteFunc = (arg) => true,
            CommandAction = (arg) =>
            {
                Notifications.Remove(arg);
                arg.NotifyClosed();
                LogWriter.Info($"USER ACTION: Closed {arg?.MessageType} notification '{arg?.Text}'");
            }
        });


        public NotificationManager()
        {
            Notifications = new ObservableCollection<NotificationMessage>();
            // Every instance listens from creation, but a message is dropped unless notifications
            // are enabled in the global settings at the moment it is handled.
            Mediator<NotificationMessage>.Instance.Register(this, OnNotificationMessageReceived);
        }

        public void OnNotificationMessageReceived(NotificationMessage msg)
        {
            // All list changes go through the dispatcher because the ObservableCollection is bound
            // to the UI; this method returns before the message is actually shown.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (GlobalApplicationSettingsManager.Instance.Settings.NotificationsEnabled is false)
                    return;

                // The newest message goes to index 0; with three shown, a fourth makes Count 4 and
                // RemoveAt(3) drops the oldest, which is told it was closed.
                Notifications.Insert(0, msg);
                if (Notifications.Count > MAX_MESSAGES)
                {
                    var dropped = Notifications[MAX_MESSAGES];
                    Notifications.RemoveAt(MAX_MESSAGES);
                    dropped.NotifyClosed();
                }

                if (Application.Current.MainWindow.WindowState != WindowState.Minimized)
                {
                    // The fade starts on a pool thread once the delay ends, and removal waits one
                    // more second so the fade can finish before the item leaves the list on the
                    // dispatcher.
                    Task.Delay(msg.Time).ContinueWith(async (Task t) =>
                    {
                        msg.Fade();
                        await Task.Delay(1000);
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (Notifications.Remove(msg))
                                msg.NotifyClosed();
                        });
                    });
                }

                if (msg.ShowWindowsNotification || Application.Current.MainWindow.WindowState == WindowState.Minimized ||
                    Application.Current.MainWindow.IsVisible is false)
                    ShowWindowsNotification(msg);

                msg.NotifyShown();
                LogWriter.Trace($"Notification message '{msg}' is shown.");
            });
        }

        private void ShowWindowsNotification(NotificationMessage msg)
        {
            Mediator<WindowsNotificationMessage>.Instance.Send(this, new WindowsNotificationMessage(msg));
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(value, field))
                return false;

            field = value;
            // A collection value also raises this property's change notice on every insert or
            // remove, so bindings on Notifications refresh when items change.
            if (value is INotifyCollectionChanged)
            {
                (value as INotifyCollectionChanged).CollectionChanged += (object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
                {
                    NotifyPropertyChanged(propertyName);
                };
            }

            NotifyPropertyChanged(propertyName);
            return true;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
