/*
 * Mediator typed for SdkDeviceEventMessage, inheriting everything from the generic Mediator base.
 */
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class SdkDeviceEventMediator : Mediator<SdkDeviceEventMessage>
    {
        public SdkDeviceEventMediator() { }
    }
}
