using System;
using USBClass;
using ObsaRio.ELLEVIOEnums;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Completion callback for configuration writes; resultCode holds a
    /// DeviceServiceOperationResult value as an int, and context is returned unchanged to the
    /// caller.
    /// </summary>
    public delegate void SetHeadsetConfigurationCallback(int resultCode, ulong context);

    /// <summary>
    /// Raised once for each device whose configuration was updated, before the overall completion
    /// callback.
    /// </summary>
    public delegate void SetHeadsetConfigurationByDeviceCallback(int deviceId, string configuration);

    /// <summary>
    /// Action reported for a device; the numeric values differ from RaiseEvent, so the two enums
    /// cannot be cast into each other directly.
    /// </summary>
    public enum ReturnCode
    {
        None = 0,
        Connect = 1,
        Reboot = 2,
        Disconnect = 3,
        ForceDisconnect = 4
    }

    /// <summary>
    /// Kind of device change passed to OnDeviceChanged; Connect is zero here but one in ReturnCode.
    /// </summary>
    public enum RaiseEvent
    {
        Connect = 0,
        Disconnect = 1,
        ForceDisconnect = 2
    }

    /// <summary>
    /// resultCode holds a DeviceServiceOperationResult value as an int; configuration is serialized
    /// configuration text, and context is the value supplied by the caller.
    /// </summary>
    public delegate void QueryHeadsetConfigurationCallback(int resultCode, string configuration, ulong context);

    /// <summary>
    /// Defines prototype for DeviceService component.
    /// </summary>
    public interface IDeviceService : IDisposable
    {
        #region Properties

        /// <summary>
        /// Default Open Test Engine Timeout.
        /// </summary>
        int OpenTestEngineDefaultTimeout { get; }

        /// <summary>
        /// True while at least one device is connected.
        /// </summary>
        bool HasConnectedDevices { get; }

        #endregion

        #region Synchronous methods

        /// <summary>
        /// Gets availabe devices in the format of 'Device' arrays.
        /// </summary>
        /// <param name="devices">List of available devices.</param>
        DeviceServiceOperationResult GetAvailableDevices(out Device[] devices);

        /// <summary>
        /// Gets availabe devices in the format of 'Device' serialized array (in JSON format).
        /// </summary>
        /// <param name="serializedDevices">List of serialized devices.</param>
        DeviceServiceOperationResult GetSerializedAvailableDevices(out string serializedDevices);

        /// <summary>
        /// Gets device configuration data in the format of serialized 'DeviceConfigData' data (in JSON format).
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceDetails">Device configuration.</param>
        DeviceServiceOperationResult GetHeadsetDetails(int deviceId, out string deviceDetails);

        /// <summary>
        /// Gets device name.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceName">Device Name.</param>
        DeviceServiceOperationResult GetDeviceName(int deviceId, out string deviceName);

        /// <summary>
        /// Gets device's currently installed firmware version.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceFWVersion">Current firmware version.</param>
        DeviceServiceOperationResult GetCurrentFirmwareVersion(int deviceId, out string deviceFWVersion);

        /// <summary>
        /// Gets device's last firmware version available for upgrade.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceFWVersion">Latest firmware version.</param>
        DeviceServiceOperationResult GetLatestFirmwareVersion(int deviceId, out string deviceFWVersion);

        /// <summary>
        /// Gets the url string of a headset's Release Notes
        /// </summary>
        /// <param name="releaseNote">Link to PDF file with a release note of a headset</param>
        DeviceServiceOperationResult GetDeviceFirmwareReleaseNoteUrl(int deviceId, out string releaseNote);

        /// <summary>
        /// Gets the url string of a headset's Regulatory Certification
        /// </summary>
        /// <param name="releaseNote">Link to PDF file with a regulatory certificate of a headset</param>
        DeviceServiceOperationResult GetDeviceRegulatoryCertificationUrl(int deviceId, out string releaseNote);

        /// <summary>
        /// Gets the url string of a headset's User Manual
        /// </summary>
        /// <param name="releaseNote">Link to PDF file with a user manual of a headset</param>
        DeviceServiceOperationResult GetDeviceUserManualUrl(int deviceId, out string releaseNote);

        /// <summary>
        /// Gets all firmware versions available for specific device.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceFWVersions">Available firmware versions.</param>
        DeviceServiceOperationResult GetAvailableFirmwareVersions(int deviceId, out string[] deviceFWVersions);

        /// <summary>
        /// Gets headset image in PNG binary format.
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="deviceImage">Device image.</param>
        DeviceServiceOperationResult GetHeadsetImage(int deviceId, out byte[] deviceImage);

        /// <summary>
        /// Installs necessary drivers for communication with the devices.
        /// Synchronous version
        /// </summary>
        DeviceServiceOperationResult InstallDrivers();

        /// <summary>
        /// Starts upgrade of the device with forced device reset.
        /// </summary>
        /// <param name="deviceId">The device id/channel index.</param>
        /// <param name="statusCallBack">A delegate to display the status while upgrading</param>
        /// <param name="callback">A delegate triggered when the upgrade completes or aborts</param>
        /// <param name="context">The context data</param>
        /// <param name="firmwareFilePath">Path to the firmware that should be stored on the local disk.</param>
        /// <param name="externalFlashFirmwareFilePath">Path to the firmware that should be stored on the local disk for external flash.</param>
        /// <param name="externalFlashSettingsJSON">JSON with neccesarry settings for external flash upgrade</param>
        DeviceServiceOperationResult StartUpgrade(int deviceId, UpdateStatusCallback statusCallBack, UpdateDeviceCallback callback,
                                            ulong context, string firmwareFilePath, string externalFlashFirmwareFilePath, string externalFlashSettingsJSON, bool isReportOnly = false);

        /// <summary>
        /// Cancel FW Upgrade in progress.
        /// </summary>
        DeviceServiceOperationResult CancelFWUpgrade();

        /// <summary>
        /// Gets headset configuration data in the format of serialized 'DeviceConfigData' data (in JSON format).
        /// </summary>
        /// <param name="deviceId">Device Id.</param>
        /// <param name="configurationSettings">Device configuration.</param>
        DeviceServiceOperationResult GetConfigurationSettings(int deviceId, out string configurationSettings);

        #endregion

        #region Asynchronous methods
        
        /// <summary>
        /// Gets settings form the device.
        /// </summary>
        /// <param name="deviceId">The device id/channel index.</param>
        /// <param name="callback">A delegate triggered when the device settings have been read.</param>
        /// <param name="context">The context data.</param>
        GeneralOperationResult GetHeadsetConfigurationAsync(int deviceId, QueryHeadsetConfigurationCallback callback,
                                                            ulong context);
        
        /// <summary>
        /// Sets the configuration settings on device.
        /// </summary>
        /// <param name="deviceId">The device id/channel index.</param>
        /// <param name="configuration">The headset configuration.</param>
        /// <param name="deviceCallback">A delegate triggered when specific device has updated configuration settings.</param>
        /// <param name="callback">A delegate triggered when operation complete with all devices.</param>
        /// <param name="context">The context data.</param>
        GeneralOperationResult SetHeadsetConfigurationAsync(int deviceId, string configuration,
                                                            SetHeadsetConfigurationByDeviceCallback deviceCallback,
                                                            SetHeadsetConfigurationCallback callback,
                                                            ulong context, bool isReportOnly = false);

        /// <summary>
        /// Resets configuration settings to factory defaults asynchronously.
        /// </summary>
        /// <param name="deviceId">The device id/channel index.</param>
        /// <param name="deviceCallback">A delegate triggered when specific device has updated configuration settings.</param>
        /// <param name="callback">A delegate triggered when operation complete with all devices.</param>
        /// <param name="context">The context data.</param>
        GeneralOperationResult ResetHeadsetConfigurationAsync(int deviceId,
                                                              SetHeadsetConfigurationByDeviceCallback deviceCallback,
                                                              SetHeadsetConfigurationCallback callback,
                                                              ulong context, bool isReportOnly = false);

        /// <summary>
        /// Install necessary drivers for communication with the devices.
        /// Asynchronous version
        /// </summary>
        GeneralOperationResult InstallDriversAsync(InstallDriversCallback callback, ulong context);

        /// <summary>
        /// Stops any ongoing device service activities, such as device settings reading, writing, firmware upgrading etc.
        /// </summary>
        DeviceServiceOperationResult CeaseActivity();

        /// <summary>
        /// Register for the device events.
        /// </summary>
        DeviceServiceOperationResult SubscribeEvents(AttachedDeviceCallback Attached, DetachedDeviceCallback Detached, DevicePropertiesUpdatedCallback DevicePropertiesUpdated, DeviceBatteryLevelCallback DeviceBatteryLevelChanged);

        /// <summary>
        /// Clear out device event notification subscriptions.
        /// </summary>
        DeviceServiceOperationResult ClearSubscriptions();

        /// <summary>
        /// Cancels execution of any callback associated with the context.
        /// </summary>
        /// <param name="context">Async method context.</param>
        GeneralOperationResult CancelAsyncCallback(ulong context);

        /// <summary>
        /// Dispatches an attach or detach notification for the given device to the subscribed
        /// handlers.
        /// </summary>
        void OnDeviceChanged(RaiseEvent eventType, DeviceProperties deviceProperty);
        /// <summary>
        /// Handlers receive the Device object directly, unlike the callbacks registered through
        /// SubscribeEvents.
        /// </summary>
        DeviceServiceOperationResult SubscribeBaseEvents(Action<Device> Attached, Action<Device> Detached);
        /// <summary>
        /// Pass the same delegate instances that were subscribed, because delegates are removed by
        /// equality.
        /// </summary>
        DeviceServiceOperationResult UnsubscribeBaseEvents(Action<Device> Attached, Action<Device> Detached);

        #endregion
    };
}
