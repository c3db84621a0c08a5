/*
 * Device service contract. GetAvailableDevices lists the connected devices, and many other calls
 * pick one of them by an int deviceId. Most reads return a DeviceServiceOperationResult with out
 * values. Getting, setting and resetting the headset configuration are Async calls that take
 * callbacks and a UInt64 context and return a GeneralOperationResult, and that context is the same
 * type CancelAsyncCallback takes.
 */
using System;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;
using static ObsaRio.USBClass;

namespace ObsaRio.ELLEVIOInterfaces
{
    public interface IDeviceService : IDisposable
    {
        int OpenTestEngineDefaultTimeout { get; }

        bool HasConnectedDevices { get; }

        DeviceServiceOperationResult GetAvailableDevices(out Device[] devices);

        /// <summary>
        /// Serves the same purpose as GetAvailableDevices, but returns one string rather than a
        /// Device array.
        /// </summary>
        DeviceServiceOperationResult GetSerializedAvailableDevices(out string serializedDevices);

        DeviceServiceOperationResult GetHeadsetDetails(int deviceId, out string deviceDetails);

        DeviceServiceOperationResult GetDeviceName(int deviceId, out string deviceName);

        DeviceServiceOperationResult GetCurrentFirmwareVersion(int deviceId, out string deviceFWVersion);

        DeviceServiceOperationResult GetLatestFirmwareVersion(int deviceId, out string deviceFWVersion);

        DeviceServiceOperationResult GetDeviceFirmwareReleaseNoteUrl(int deviceId, out string releaseNote);

        DeviceServiceOperationResult GetDeviceRegulatoryCertificationUrl(int deviceId, out string releaseNote);
        
        DeviceServiceOperationResult GetDeviceUserManualUrl(int deviceId, out string releaseNote);

        DeviceServiceOperationResult GetAvailableFirmwareVersions(int deviceId, out string[] deviceFWVersions);

        DeviceServiceOperationResult GetHeadsetImage(int deviceId, out byte[] deviceImage);

        DeviceServiceOperationResult InstallDrivers();

        GeneralOperationResult InstallDriversAsync(InstallDriversCallback callback, UInt64 context);

        /// <summary>
        /// Takes a status callback and an update callback sharing one context, a firmware file
        /// path, an external-flash firmware path and external-flash settings JSON; isReportOnly is
        /// false unless it is passed.
        /// </summary>
        DeviceServiceOperationResult StartUpgrade(
            int deviceId,
            UpdateStatusCallback statusCallBack,
            UpdateDeviceCallback callback,
            UInt64 context,
            string firmwareFilePath,
            string externalFlashFirmwareFilePath,
            string externalFlashSettingsJSON,
            Boolean isReportOnly = false);

        DeviceServiceOperationResult CancelFWUpgrade();

        DeviceServiceOperationResult GetConfigurationSettings(int deviceId, out string configurationSettings);

        GeneralOperationResult GetHeadsetConfigurationAsync(int deviceId, QueryHeadsetConfigurationCallback callback, UInt64 context);

        /// <summary>
        /// Set and Reset take the same by-device and overall callback pair; Reset takes no
        /// configuration string.
        /// </summary>
        GeneralOperationResult SetHeadsetConfigurationAsync(
            int deviceId,
            string configuration,
            SetHeadsetConfigurationByDeviceCallback deviceCallback,
            SetHeadsetConfigurationCallback callback,
            UInt64 context,
            Boolean isReportOnly = false);

        GeneralOperationResult ResetHeadsetConfigurationAsync(
            int deviceId,
            SetHeadsetConfigurationByDeviceCallback deviceCallback,
            SetHeadsetConfigurationCallback callback,
            UInt64 context,
            Boolean isReportOnly = false);

        DeviceServiceOperationResult CeaseActivity();

        /// <summary>
        /// Registers four callbacks in one call; ClearSubscriptions takes no arguments, so it
        /// cannot pick out a single handler.
        /// </summary>
        DeviceServiceOperationResult SubscribeEvents(
            AttachedDeviceCallback Attached,
            DetachedDeviceCallback Detached,
            DevicePropertiesUpdatedCallback DevicePropertiesUpdated,
            DeviceBatteryLevelCallback DeviceBatteryLevelChanged);

        DeviceServiceOperationResult ClearSubscriptions();
        GeneralOperationResult CancelAsyncCallback(ulong context);
        /// <summary>
        /// The RaiseEvent value gives Connect, Disconnect or ForceDisconnect for the device
        /// described by deviceProperty.
        /// </summary>
        void OnDeviceChanged(RaiseEvent eventType, DeviceProperties deviceProperty);
        /// <summary>
        /// Unlike SubscribeEvents, these take a pair of Action&lt;Device&gt; handlers and have a
        /// matching unsubscribe call that takes the same pair.
        /// </summary>
        DeviceServiceOperationResult SubscribeBaseEvents(Action<Device> Attached, Action<Device> Detached);
        DeviceServiceOperationResult UnsubscribeBaseEvents(Action<Device> Attached, Action<Device> Detached);
    }
}
