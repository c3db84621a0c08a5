/*
 * Carries no data; receiving it through Mediator is the whole request.
 */
namespace Updater.Common.Mediator.Messages
{
	public class MainWindowGuidedUpdateRequestMessage : IMediatorMessage
	{
		public MainWindowGuidedUpdateRequestMessage() { }
	}
}
