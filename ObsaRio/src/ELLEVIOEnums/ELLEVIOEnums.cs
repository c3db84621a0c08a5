using System;

namespace ObsaRio.ELLEVIOEnums
{
    // Enumerator for all general operation results.
    public enum GeneralOperationResult
    {
        /// <summary>
        /// Nest operation succeeded.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Unknown error has occurred.
        /// </summary>
        UnknownError = -1,
        /// <summary>
        /// SDK is not initialized.
        /// </summary>
        NotInitialized = -2,
        /// <summary>
        /// Async method execution failed.
        /// </summary>
        AsyncInvocationFailed = -3,
        /// <summary>
        /// Execution was interrupted by user (ex.: notified from client application by canceling token source).
        /// </summary>
        UserInterrupted = -4,
        /// <summary>
        /// Operation is not allowed in offline SDK mode.
        /// </summary>
        ForbiddenInOfflineMode = -5,
        /// <summary>
        /// Some DLL dependency is missing.
        /// </summary>
        DLLDependencyMissing = -10,
        /// <summary>
        /// Cannot detect connected devices.
        /// </summary>
        ConnectedDevicesDetectionFailed = -12,
        /// <summary>
        /// Cannot install TLS certificate.
        /// </summary>
        CertificateInstallationFailed = -13,
        /// <summary>
        /// Server access failure (connection cannot be established).
        /// </summary>
        ServerConnectionFailed = -14,
        /// <summary>
        /// Server returns unsuccessfull status.
        /// </summary>
        ServerOperationFailed = -15,
        /// <summary>
        /// Read DB failed.
        /// </summary>
        ReadDBFailed = -16,
        /// <summary>
        /// Load Devices failed.
        /// </summary>
        LoadDevicesFailed = -20,
        /// <summary>
        /// Caller has no permissions to perform the requested operation.
        /// </summary>
        AccessViolation = -21,
        /// <summary>
        /// Read from HID PS key failed.
        /// </summary>
        ReadPSKeyFailed = -22,
        /// <summary>
        /// Write to HID PS key failed.
        /// </summary>
        WritePSKeyFailed = -23,
        /// <summary>
        /// Reading HID Data failed.
        /// </summary>
        ReadHIDDataFailed = -24,
        /// <summary>
        /// Get device name failed.
        /// </summary>
        GetDeviceNameFailed = -25,
        /// <summary>
        /// Get device firmware version failed.
        /// </summary>
        GetFirmwareVersionFailed = -26,
        /// <summary>
        /// Get device interface numbers failed.
        /// </summary>
        GetDeviceHIDInterfaceNumbersFailed = -27,
        /// <summary>
        /// Get device usb info failed.
        /// </summary>
        GetDeviceUSBInfoFailed = -28,
        /// <summary>
        /// Get device arrival processing failed.
        /// </summary>
        GetDeviceArrivalProcessingFailed = -29,
        /// <summary>
        /// Get device removal processing failed.
        /// </summary>
        GetDeviceRemoveProcessingFailed = -30,
        /// <summary>
        /// Get device path failed.
        /// </summary>
        GetDevicePathFailed = -31,
    };

    // Enumerator for all data server operation results.
    public enum DataServerOperationResult
    {
        /// <summary>
        /// Operation succeeded.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Unknown error has occurred.
        /// </summary>
        UnknownError = -1,
        /// <summary>
        /// Certificate is not installed.
        /// </summary>
        CertificateNotInstalled = -2,
        /// <summary>
        /// Invalid server response.
        /// </summary>
        InvalidServerResponse = -3,
        /// <summary>
        /// Server not available.
        /// </summary>
        ServerNotAvailable = -4,
    };

    // Enumerator for all device service operation results.
    public enum DeviceServiceOperationResult
    {
        /// <summary>
        /// Nest operation succeeded.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Unknown error has occurred.
        /// </summary>
        UnknownError = -1,
        /// <summary>
        /// Database is not available.
        /// </summary>
        DatabaseUnavailable = -2,
        /// <summary>
        /// Unknown operating system.
        /// </summary>
        UnknownOperatingSystem = -3,
        /// <summary>
        /// Data server connection error has occurred.
        /// </summary>
        DataServerError = -4,
        /// <summary>
        /// Invalid data.
        /// </summary>
        InvalidData = -5,
        /// <summary>
        /// Switch to DFU mode failed.
        /// </summary>
        SwitchToDFUModeFailed = -6,
        /// <summary>
        /// Serialization failed.
        /// </summary>
        SerializationFailed = -7,
        /// <summary>
        /// Device not found.
        /// </summary>
        DeviceNotFound = -8,
        /// <summary>
        /// Device model not found.
        /// </summary>
        DeviceModelNotFound = -9,
        /// <summary>
        /// Device reconfiguring failed.
        /// </summary>
        DeviceReconfiguringFailed = -10,
        /// <summary>
        /// Device downloading failed.
        /// </summary>
        DeviceDownloadingFailed = -11,
        /// <summary>
        /// Device verifying failed.
        /// </summary>
        DeviceVerifyingFailed = -12,
        /// <summary>
        /// Core configuration not found.
        /// </summary>
        CoreConfigurationNotFound = -13,
        /// <summary>
        /// Driver not found.
        /// </summary>
        DriverNotFound = -14,
        /// <summary>
        /// Driver file corrupted.
        /// </summary>
        DriverFileCorrupted = -15,
        /// <summary>
        /// Driver installer missing.
        /// </summary>
        DriverInstallerMissing = -16,
        /// <summary>
        /// Driver installer error.
        /// </summary>
        DriverInstallerError = -17,
        /// <summary>
        /// Driver installation failed.
        /// </summary>
        DriverInstallationFailed = -18,
        /// <summary>
        /// Firmware not found.
        /// </summary>
        FirmwareNotFound = -19,
        /// <summary>
        /// Firmware file corrupted.
        /// </summary>
        FirmwareFileCorrupted = -20,
        /// <summary>
        /// Firmware file missing.
        /// </summary>
        FirmwareFileMissing = -21,
        /// <summary>
        /// Firmware not valid for mode.
        /// </summary>
        FirmwareNotValidForMode = -22,
        /// <summary>
        /// Another upgrade is in progress.
        /// </summary>
        UpgradeInProgress = -23,
        /// <summary>
        /// There is no active upgrade.
        /// </summary>
        NoActiveUpgrade = -24,
        /// <summary>
        /// Device upgrade not supported.
        /// </summary>
        DeviceUpgradeNotSupported = -25,
        /// <summary>
        /// Not compatible devices for upgrade.
        /// </summary>
        NotCompatibleDevicesForUpgrade = -26,
        /// <summary>
        /// Upgrade aborted.
        /// </summary>
        UpgradeAborted = -27,
        /// <summary>
        /// Battery level insufficient.
        /// </summary>
        BatteryLevelInsufficient = -28,

        // Specific operation for getting/setting device configuration.

        /// <summary>
        /// Reading device settings failed.
        /// </summary>
        DeviceSettingsReadFailed = -30,
        /// <summary>
        /// Reading device configuration failed.
        /// </summary>
        DeviceConfigurationReadFailed = -31,
        /// <summary>
        /// Writing device configuration failed.
        /// </summary>
        DeviceConfigurationWriteFailed = -32,
        /// <summary>
        /// Device configuraton reading is currently in progress. User should wait until is finished.
        /// </summary>
        DeviceConfigurationReadInProgress = -33,
        /// <summary>
        /// Device configuraton writing is currently in progress. User should wait until is finished.
        /// </summary>
        DeviceConfigurationWriteInProgress = -34,
        /// <summary>
        /// Device configuration format is invalid.
        /// </summary>
        DeviceConfigurationInvalidFormat = -35,
        /// <summary>
        /// Device configuration data is invalid.
        /// </summary>
        DeviceConfigurationInvalidData = -36,
        /// <summary>
        /// Device configuration version doesn't match the current version.
        /// </summary>
        DeviceConfigurationInvalidVersion = -37,
        /// <summary>
        /// Device configuration failed.
        /// </summary>
        DeviceConfigurationFailed = -38,
        /// <summary>
        /// Device configuration interrupted.
        /// </summary>
        DeviceConfigurationInterrupted = -39,
        /// <summary>
        /// Device configuration partial success.
        /// </summary>
        DeviceConfigurationPartialSuccess = -40,
        /// <summary>
        /// Firmware upgrade cancelled.
        /// </summary>
        DeviceServiceOperationCancelled = -50,

        /// <summary>
        /// Error opening the engine, the handle does not point to a valid object.
        /// </summary>
        OpenTestEngineFailed = -51,

        /// <summary>
        /// Error reading the data from the HID device.
        /// </summary>
        FailedToReadDeviceHidData = -52,

        /// <summary>
        /// Error no response within the time-out duration, occurs when the headset version doesn't support the protocol.
        /// </summary>
        OperationTimeOut = -53
    };

    /// <summary>
    /// SDK data source mode.
    /// </summary>
    public enum SdkDataSourceMode
    {
        /// <summary>
        /// Default mode.
        /// In this mode SDK will try to create DB service with online mode and if fail, will try with offline mode (using config file).
        /// It means that in this mode SDK will try to use DB file on the server and if it fails it will look for local DB file.
        /// </summary>
        ConfigFile,
        /// <summary>
        /// SDK will try to create DB service only with online mode. If the operation fails the error will be returned. 
        /// It means that in this mode SDK will try to use only DB file on the server.
        /// </summary>
        Online,
        /// <summary>
        /// SDK will try to create DB service only with offline mode (using config file). 
        /// If the given database file is missing the error will be returned. 
        /// In this mode DB file availability will be tested without starting the timer i.e. it will not search for any new DB in defined time frame.
        /// It means that in this mode SDK will try to use only local DB file.
        /// </summary>
        Offline,
    };

    /// <summary>
    /// SDK state.
    /// </summary>
    internal enum SdkState
    {
        /// <summary>
        /// SDK is closed.
        /// </summary>
        Closed,
        /// <summary>
        /// SDK is idle.
        /// </summary>
        Idle,
        /// <summary>
        /// SDK is active.
        /// </summary>
        Active,
    };
    
    /// <summary>
    /// Server Type.
    /// </summary>
    public enum ServerType
    {
        /// <summary>
        /// Production server.
        /// </summary>
        Production,
        /// <summary>
        /// Beta server.
        /// </summary>
        Beta
    };
}
