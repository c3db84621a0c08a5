/*
 * Per-message-type hub: each T has one shared instance, clients register one handler keyed by the
 * client object, and Send calls every handler synchronously.
 */
using System;
using System.Collections.Generic;
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator
{
	public class Mediator<T> : IDisposable, IMediator<T> where T : IMediatorMessage
	{
		bool _Disposed = false;
		protected static Mediator<T> _Instance = null;
		public static IMediator<T> Instance
		{
			get
			{
				if (_Instance == null)
				{
					_Instance = new Mediator<T>();
				}
				return _Instance;
			}
		}

		protected Dictionary<object, Action<T>> clients;
		protected Mediator()
		{
			clients = new Dictionary<object, Action<T>>();
		}

		public void Register(object client, Action<T> handler)
		{
			// Dictionary.Add throws ArgumentException if the same client registers twice for this
			// T.
			clients.Add(client, handler);
		}

		public void Unregister(object client)
		{
			clients.Remove(client);
		}

		public void Send(object sender, T msg)
		{
			foreach (var kvp in new List<KeyValuePair<object, Action<T>>>(clients))
			{
				kvp.Value?.Invoke(msg);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_Disposed)
			{
				clients.Clear();
				_Disposed = true;
			}
		}
	}
}
