/*
 * Mediator typed for BatteryLevelMessage, with all behavior from the generic base.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class BatteryLevelMediator : Mediator<BatteryLevelMessage>
    {
        public BatteryLevelMediator()
        { }
    }
}
