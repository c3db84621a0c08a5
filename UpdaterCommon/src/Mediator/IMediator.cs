/*
 * Contract for a message hub bound to one message type: register a handler per client, unregister
 * by client, send to handlers.
 */
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator
{
    public interface IMediator<T> where T : IMediatorMessage
    {
        void Register(object client, System.Action<T> handler);
        void Unregister(object client);
        void Send(object sender, T msg);
    }
}
