/*
 * Mediator typed for NotificationMessage, adding no members beyond the generic Mediator base.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class NotificationMediator : Mediator<NotificationMessage>
    {
        public NotificationMediator()
        {
        }
    }
}
