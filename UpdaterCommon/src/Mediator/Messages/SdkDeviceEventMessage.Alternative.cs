/*
 * Immutable mediator message pairing an SDK Device with what happened to it, given by the nested
 * SdkDeviceEventType as attached, detached or properties updated; both are fixed at construction.
 */
using ObsaRio;

namespace Updater.Common.Mediator.Messages
{
    public class SdkDeviceEventMessage: IMediatorMessage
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
