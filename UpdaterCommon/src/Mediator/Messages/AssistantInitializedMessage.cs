/*
 * A mediator signal with no data; only its type carries meaning.
 */
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator.Messages
{
    public class AssistantInitializedMessage : IMediatorMessage
    {
        public AssistantInitializedMessage()
        {
        }
    }
}
