/*
 * Reports that an SDK device was attached, detached or had its properties updated. It pairs the
 * Device object with that event type for mediator subscribers, and both are fixed at construction.
 */
using ObsaRio;
using Updater.Common.Mediator.Base;

namespace Updater.Common.Mediator.Messages
{
    public class SdkDeviceEventMessage : IMediatorMessage
    {
        public enum SdkDeviceEventType
        {
            Attached,
            Detached,
            PropertiesUpdated
        }

        public Device Device { get; private set; }
        public SdkDeviceEventType Type { get; private set; }

        public SdkDeviceEventMessage(Device device, SdkDeviceEventType type)
        {
            Device = device;
            Type = type;
        }
    }
}
