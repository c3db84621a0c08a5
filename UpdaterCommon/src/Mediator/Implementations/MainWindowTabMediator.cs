/*
 * Mediator typed for MainWindowTabMessage; the generic Mediator base supplies all its behavior.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class MainWindowTabMediator : Mediator<MainWindowTabMessage>
    {
        public MainWindowTabMediator()
        {
        }
    }
}
