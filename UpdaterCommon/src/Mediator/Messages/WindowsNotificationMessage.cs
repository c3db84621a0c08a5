/*
 * A NotificationMessage copy with its own type, so WindowsNotificationMediator can carry it apart
 * from ordinary notifications.
 */
namespace Updater.Common.Mediator.Messages
{
    public class WindowsNotificationMessage : NotificationMessage
    {
        public WindowsNotificationMessage(NotificationMessage msg) : base(msg)
        {
        }
    }
}
