/*
 * NotificationMessage subtype built by handing an existing message to the base constructor.
 */
namespace Updater.Common.Mediator.Messages
{
    public class WindowsNotificationMessage : NotificationMessage
    {
        public WindowsNotificationMessage(NotificationMessage msg):base(msg)
        {
        }
    }
}
