/*
 * Mediator typed for ApplicationUpdateMessage; it adds nothing beyond the generic Mediator base.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class ApplicationUpdateMediator : Mediator<ApplicationUpdateMessage>
    {
        public ApplicationUpdateMediator() { }
    }
}
