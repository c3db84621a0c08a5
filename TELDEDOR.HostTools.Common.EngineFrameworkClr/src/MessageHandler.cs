using System;
using System.Collections.Generic;

namespace TELDEDOR.HostTools.Common.EngineFrameworkClr
{
	/// <summary>
	/// The parts of MessageHandler that EngineFrameworkClr.cs calls: its native handler and the
	/// static helpers' delivery, which raise Status and Debug on every live handler.
	/// </summary>
	public partial class MessageHandler
	{
		private static readonly List<WeakReference> mHandlers = new List<WeakReference>();

		public unsafe MessageHandler()
		{
			this.mUnmanaged = CUnmanagedMessageHandler.Create();
			lock (mHandlers)
			{
				mHandlers.Add(new WeakReference(this));
			}
		}

		private static List<MessageHandler> LiveHandlers()
		{
			List<MessageHandler> handlers = new List<MessageHandler>();
			lock (mHandlers)
			{
				mHandlers.RemoveAll(reference => !reference.IsAlive);
				foreach (WeakReference reference in mHandlers)
				{
					if (reference.Target is MessageHandler handler)
					{
						handlers.Add(handler);
					}
				}
			}
			return handlers;
		}

		private static void NotifyStatus(StatusLevel level, string message)
		{
			foreach (MessageHandler handler in LiveHandlers())
			{
				handler.raise_Status(handler, new StatusEventArgs(level, message));
			}
		}

		/// <summary>The text, followed by the value when there is one.</summary>
		private static void EmitDebugMessage(DebugLevel level, bool isEntry, bool isExit, string text, object value)
		{
			string message = value == null ? text : text + " " + value;
			foreach (MessageHandler handler in LiveHandlers())
			{
				handler.raise_Debug(handler, new DebugEventArgs(level, message));
			}
		}
	}
}
