/*
 * Declares callback signatures for status updates, asynchronous request completion, battery levels
 * and notifications. Every delegate in the async request region takes an integer result code and
 * ends with a ulong context parameter.
 */
namespace ObsaRio
{
    /// <summary>
    /// All four status values are plain ints, so their meanings and ranges are set wherever this
    /// callback is raised.
    /// </summary>
    public delegate void UpdateStatusCallback(
        int deviceId, int state, int eventType, int percent, ulong context);

    #region async request callbacks

    /// <summary>
    /// Besides the result code, this passes an ELLEVIOUpdaterApi instance to the receiver.
    /// </summary>
    public delegate void InitializeCallback(
        int resultCode, ELLEVIOUpdaterApi api, ulong context);

    public delegate void RefreshConfigCallback(
        int resultCode, ulong context);
    public delegate void UpdateDeviceCallback(
        int resultCode, string device, ulong context);

    public delegate void QueryHeadsetConfigurationCallback(
        int resultCode, string configuration, ulong context);

    /// <summary>
    /// Reports only aggregate counts; the delegate below takes a deviceId and a result code for
    /// each device instead.
    /// </summary>
    public delegate void SetHeadsetConfigurationCallback(
        int resultCode, int succeededDevicesCount, int attemptedDevicesCount, ulong context);

    public delegate void SetHeadsetConfigurationByDeviceCallback(
        int deviceId, int resultCode, ulong context);

    public delegate void InstallDriversCallback(
        int resultCode, ulong context);

    public delegate void GetSDKVersionCallback(
        int resultCode, string version, ulong context);

    #endregion
}

namespace ObsaRio
{
    /// <summary>Reports a device's battery level (percent).</summary>
    public delegate void DeviceBatteryLevelCallback(int deviceId, int batteryLevel);

    /// <summary>Relays the notifications JSON that the notification service received.</summary>
    public delegate void NotificationsUpdatedCallback(string notificationsJson);
}
