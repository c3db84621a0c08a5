/*
 * Announces an available application update through the mediator, carrying its Version, message
 * text and critical flag, all fixed at construction. ShowNotification defaults to true, so a
 * caller must pass false explicitly to suppress the notification.
 */
using Updater.Common.Mediator.Base;
using ELLEVIOUtils;

namespace Updater.Common.Mediator.Messages
{
    public class ApplicationUpdateMessage : IMediatorMessage
    {
        public string Message { get; private set; }

        public bool IsCritical { get; private set; }

        public Version Version { get; private set; }

        public bool ShowNotification { get; private set; }

        public ApplicationUpdateMessage(Version version, string message, bool isCritical, bool showNotification = true)
        {
            Version = version;
            Message = message;
            IsCritical = isCritical;
            ShowNotification = showNotification;
        }
    }
}
