/*
 * Clients register a handler for messages of type T, unregister by client object, and send
 * messages along with their sender.
 */
using System;
using System.Windows;

namespace Updater.Common.Mediator
{
    public interface IMediator<T> 
        where T: IMediatorMessage
    {
        void Register(Object client, Action<T> handler);
        void Unregister(Object client);
        void Send(Object sender, T msg);
    }
}
