namespace Updater.Common.Mediator.Messages
{
    public class ApplicationUpdateMessage: IMediatorMessage
    {
        /// <summary>
        /// Optional message sent with the update.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// True is a critical update.
        /// </summary>
        public bool IsCritical { get; private set; }

        /// <summary>
        /// The version offered by the update.
        /// </summary>
        public ELLEVIOUtils.Version Version { get; private set; }
        /// <summary>
        /// Defaults to true; pass false to deliver the update without a notification.
        /// </summary>
        public bool ShowNotification { get; private set; }

        public ApplicationUpdateMessage(ELLEVIOUtils.Version version, string message, bool isCritical, bool showNotification = true)
        {
            Version = version;
            Message = message;
            IsCritical = isCritical;
            ShowNotification = showNotification;
        }
    }
}
