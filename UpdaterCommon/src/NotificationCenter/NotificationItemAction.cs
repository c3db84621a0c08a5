/*
 * Models one button on a notice as a WPF dependency object, so its label, type, style, value and
 * triggers can be bound in the UI. The static parsers turn feed or stored strings into enum values
 * and fall back to PrimaryOutline or None instead of failing. A click runs the lazily created
 * Command. The Command logs the click, and for the "link" type it hands Value to the shell when it
 * is an absolute http or https URI. It then runs each trigger in order through ExecAppTrigger,
 * which raises DismissParent, sends tab or guided-update requests through mediator singletons, or
 * acknowledges the notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Updater.Common.Enums;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using Newtonsoft.Json.Linq;
using ELLEVIOUtils;

namespace Updater.Common.NotificationCenter
{
    public class NotificationItemAction : DependencyObject
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(NotificationItemAction));
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type), typeof(string), typeof(NotificationItemAction));
        /// <summary>
        /// The default matches ParseDisplayStyle's fallback, so an unset style and an unparseable
        /// one look the same.
        /// </summary>
        public static readonly DependencyProperty DisplayStyleProperty = DependencyProperty.Register(nameof(DisplayStyle), typeof(ButtonDisplayStyle), typeof(NotificationItemAction), new PropertyMetadata(ButtonDisplayStyle.PrimaryOutline));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(string), typeof(NotificationItemAction));
        public static readonly DependencyProperty TriggersProperty = DependencyProperty.Register(nameof(Triggers), typeof(IEnumerable<NotificationItemActionTrigger>), typeof(NotificationItemAction));

        public string Label 
        { 
            get => (string)GetValue(LabelProperty); 
            set => SetValue(LabelProperty, value); 
        }

        public string Type
        {
            get => (string)GetValue(TypeProperty);
            set => SetValue(TypeProperty, value);
        }

        public ButtonDisplayStyle DisplayStyle
        {
            get => (ButtonDisplayStyle)GetValue(DisplayStyleProperty);
            set => SetValue(DisplayStyleProperty, value);
        }

        /// <summary>
        /// The parse ignores case, so "primaryoutline" gives PrimaryOutline; null, "" or text that
        /// names no member also gives PrimaryOutline.
        /// </summary>
        public static ButtonDisplayStyle ParseDisplayStyle(string displayStyleString)
        {
            if (string.IsNullOrEmpty(displayStyleString))
                return ButtonDisplayStyle.PrimaryOutline;
            return Enum.TryParse<ButtonDisplayStyle>(displayStyleString, true, out var style)
                ? style
                : ButtonDisplayStyle.PrimaryOutline;
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public IEnumerable<NotificationItemActionTrigger> Triggers
        {
            get => (IEnumerable<NotificationItemActionTrigger>)GetValue(TriggersProperty);
            set => SetValue(TriggersProperty, value);
        }

        /// <summary>
        /// Unknown strings become None instead of being dropped, so ["Dismiss","bogus"] gives
        /// [Dismiss, None], and None does nothing when run. A null input gives an empty list. The
        /// Select is deferred, so the strings are parsed again each time Triggers is enumerated.
        /// </summary>
        public static IEnumerable<NotificationItemActionTrigger> ParseTriggers(IEnumerable<string> stringTriggers)
        {
            return stringTriggers?.Select(str => Enum.TryParse<NotificationItemActionTrigger>(str, true, out var trigger) ? trigger : NotificationItemActionTrigger.None) ?? new List<NotificationItemActionTrigger>();
        }

        /// <summary>
        /// This is the inverse of ParseTriggers, used when storing. A None entry is written as
        /// "None" and parses back to None.
        /// </summary>
        public IEnumerable<string> TriggersToStrings()
        {
            return Triggers.Select(t => t.ToString());
        }

        /// <summary>
        /// Raised by the Dismiss trigger. With no subscriber, Dismiss has no effect.
        /// </summary>
        public event Action DismissParent;

        /// <summary>
        /// The mapping code copies these from the parent notice; here they only feed the log lines.
        /// </summary>
        public string NotificationTitle { get; set; }
        public string NotificationUuid { get; set; }

        /// <summary>
        /// Any trigger with no case here, such as None, falls through and does nothing.
        /// </summary>
        private void ExecAppTrigger(NotificationItemActionTrigger trigger)
        {
            switch(trigger)
            {
                case NotificationItemActionTrigger.Dismiss:
                    DismissParent?.Invoke();
                    break;
                case NotificationItemActionTrigger.OpenDevices:
                    // Tab switches go through the mediator singleton, with this action as the
                    // sender, so the action needs no reference to the main window.
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Devices));
                    break;
                case NotificationItemActionTrigger.OpenSettings:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Settings));
                    break;
                case NotificationItemActionTrigger.OpenAssistant:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Assistant));
                    break;
                case NotificationItemActionTrigger.OpenFeedback:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Feedback));
                    break;
                case NotificationItemActionTrigger.OpenHelp:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Help));
                    break;
                case NotificationItemActionTrigger.OpenAbout:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.About));
                    break;
                case NotificationItemActionTrigger.OpenNotifications:
                    Mediator<MainWindowTabRequestMessage>.Instance.Send(this, new MainWindowTabRequestMessage(MainWindowTab.Notifications));
                    break;
                case NotificationItemActionTrigger.CheckUpdates:
                    Mediator<MainWindowGuidedUpdateRequestMessage>.Instance.Send(this, new MainWindowGuidedUpdateRequestMessage());
                    break;
                case NotificationItemActionTrigger.Acknowledge:
                    // Passes the whole action, which carries the parent's NotificationUuid and
                    // NotificationTitle.
                    UserAcknowledgementService.Instance.AcknowledgeNotification(this);
                    break;
            }
        }

        private IDelegateCommand _actionCommand;
        /// <summary>
        /// The command is created on first read and cached, so every binding gets the same
        /// instance; CanExecute always returns true.
        /// </summary>
        public IDelegateCommand Command => _actionCommand ?? (_actionCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = () =>
            {
                RenriVel.LogWriter.Info($"USER ACTION: {Label} button clicked for notification {NotificationTitle} [{NotificationUuid}]");
                // The comparison is ordinal and case-sensitive, so "Link" takes the error branch,
                // and no trigger runs.
                if (Type == "link")
                {
                    if(!string.IsNullOrEmpty(Value))
                    {
                        if (Uri.TryCreate(Value, UriKind.Absolute, out var uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = uri.AbsoluteUri,
                                UseShellExecute = true
                            });
                        }
                        else
                        {
                            RenriVel.LogWriter.Error($"Unsupported link value for {Label} action of {NotificationTitle} [{NotificationUuid}]");
                        }
                    }
                    // Triggers run even when Value is empty or was rejected, in listed order; for
                    // example, [OpenSettings, Dismiss] switches tabs first and then raises
                    // DismissParent.
                    foreach(var trigger in Triggers)
                    {
                        ExecAppTrigger(trigger);
                    }
                }
                else
                {
                    RenriVel.LogWriter.Error($"Unsupported action type {Type} for {Label} action of {NotificationTitle} [{NotificationUuid}]");
                }
            }
        });
    }
}
