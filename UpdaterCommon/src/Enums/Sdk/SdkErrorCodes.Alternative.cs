/*
 * Defines the numeric result codes returned by SDK and updater operations. Zero means success and
 * every failure is negative, grouped by source: -1 to -5 general, -10 to -31 SDK, -101 to -152
 * device service, and -201 to -204 server. Every member has an explicit value, so reordering
 * members does not change the number a code carries. Some numbers inside the ranges are never
 * assigned.
 */
namespace Updater.Common.Enums.Sdk
{
    public enum SdkErrorCodes
    {
        /// <summary>
        /// Success is the only non-negative member, so a sign check alone separates success from
        /// failure.
        /// </summary>
        Success = 0,

        // General
        UnknownError = -1,
        NotInitialized = -2,
        AsyncInvocationFailed = -3,
        UserInterrupted = -4,
        ForbiddenInOfflineMode = -5,

        //SDK
        DLLDependencyMissing = -10,
        /// <summary>
        /// -11 is not assigned, so this block jumps from -10 to -12.
        /// </summary>
        ConnectedDevicesDetectionFailed = -12,
        CertificateInstallationFailed = -13,
        ServerConnectionFailed = -14,
        ServerOperationFailed = -15,
        ReadDBFailed = -16,
        /// <summary>
        /// Values -17 to -19 are unassigned; the SDK block resumes at -20.
        /// </summary>
        LoadDevicesFailed = -20,
        AccessViolation = -21,
        ReadPSKeyFailed = -22,
        WritePSKeyFailed = -23,
        ReadHIDDataFailed = -24,
        GetDeviceNameFailed = -25,
        GetFirmwareVersionFailed = -26,
        GetDeviceHIDInterfaceNumbersFailed = -27,
        GetDeviceUSBInfoFailed = -28,
        GetDeviceArrivalProcessingFailed = -29,
        GetDeviceRemoveProcessingFailed = -30,
        GetDevicePathFailed = -31,
  
        //Device Service
        UnknownErrorDevice = -101,
        DatabaseUnavailable = -102,
        UnknownOperatingSystem = -103,
        DataServerError = -104,
        InvalidData = -105,
        SwitchToDFUModeFailed = -106,
        SerializationFailed = -107,
        DeviceNotFound = -108,
        DeviceModelNotFound = -109,
        DeviceReconfiguringFailed = -110,
        DeviceDownloadingFailed = -111,
        DeviceVerifyingFailed = -112,
        CoreConfigurationNotFound = -113,
        DriverNotFound = -114,
        DriverFileCorrupted = -115,
        DriverInstallerMissing = -116,
        DriverInstallerError = -117,
        DriverInstallationFailed = -118,
        FirmwareNotFound = -119,
        FirmwareFileCorrupted = -120,
        FirmwareFileMissing = -121,
        FirmwareNotValidForMode = -122,
        UpgradeInProgress = -123,
        NoActiveUpgrade = -124,
        DeviceUpgradeNotSupported = -125,
        NotCompatibleDevicesForUpgrade = -126,
        UpgradeAborted = -127,
        BatteryLevelInsufficient = -128,

        /// <summary>
        /// -129 is skipped, so the device configuration codes begin at -130.
        /// </summary>
        DeviceSettingsReadFailed = -130,
        DeviceConfigurationReadFailed = -131,
        DeviceConfigurationWriteFailed = -132,
        DeviceConfigurationReadInProgress = -133,
        DeviceConfigurationWriteInProgress = -134,
        DeviceConfigurationInvalidFormat = -135,
        DeviceConfigurationInvalidData = -136,
        DeviceConfigurationInvalidVersion = -137,
        DeviceConfigurationFailed = -138,
        DeviceConfigurationInterrupted = -139,
        DeviceConfigurationPartialSuccess = -140,
        /// <summary>
        /// -141 to -149 are unassigned, so cancellation jumps to -150.
        /// </summary>
        DeviceServiceOperationCancelled = -150,
        OpenTestEngineFailed = -151,
        FailedToReadDeviceHidData = -152,

        //Server
        UnknownErrorServer = -201,
        CertificateNotInstalled = -202,
        InvalidServerResponse = -203,
        ServerNotAvailable = -204
    }
}
