/*
 * Carries no data; receiving it through Mediator is the whole request.
 */
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator.Messages
{
	public class MainWindowGuidedUpdateRequestMessage : IMediatorMessage
	{
		public MainWindowGuidedUpdateRequestMessage() { }
	}
}
