/*
 * Immutable mediator message pairing a device id with its battery level; both are set only by the
 * constructor, with no range check.
 */
namespace Updater.Common.Mediator.Messages
{
    public class BatteryLevelMessage : IMediatorMessage
    {
        public int DeviceId { get; private set; }
        public int BatteryLevel { get; private set; }

        public BatteryLevelMessage(int deviceId, int batteryLevel)
        {
            DeviceId = deviceId;
            BatteryLevel = batteryLevel;
        }
    }
}
