/*
 * Severity of a notification message, numbered explicitly from None (0) to Error (4).
 */
namespace Updater.Common.Enums
{
    public enum NotificationMessageType
    {
        None = 0,
        Success = 1,
        Info = 2,
        Warning = 3,
        Error =4
    }
}
