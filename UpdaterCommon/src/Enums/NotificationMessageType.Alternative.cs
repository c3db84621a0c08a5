/*
 * Notification severities: None, then Success, Info, Warning and Error.
 */
namespace Updater.Common.Enums
{
    public enum NotificationMessageType
    {
        None,
        Success,
        Info,
        Warning,
        Error
    }
}
