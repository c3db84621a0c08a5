/*
 * Mediator typed for WindowsNotificationMessage; a separate type from NotificationMediator because
 * its message type differs.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class WindowsNotificationMediator : Mediator<WindowsNotificationMessage>
    {
        public WindowsNotificationMediator()
        {
        }
    }
}
