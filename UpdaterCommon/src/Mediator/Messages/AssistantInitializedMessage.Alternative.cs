/*
 * Data-free mediator message; receivers learn everything from its type alone.
 */
namespace Updater.Common.Mediator.Messages
{
    public class AssistantInitializedMessage : IMediatorMessage
    {
        public AssistantInitializedMessage() { }
    }
}
