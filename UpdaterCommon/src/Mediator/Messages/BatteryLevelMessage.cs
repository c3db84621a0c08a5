/*
 * Pairs a device id with a battery level for the mediator; both are set once and never
 * range-checked.
 */
using Updater.Common.Mediator.Base;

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
