/*
 * Mediator typed for AssistantInitializedMessage, relying entirely on the generic Mediator base
 * class.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class AssistantInitializedMediator : Mediator<AssistantInitializedMessage>
    {
        public AssistantInitializedMediator() { }
    }
}
