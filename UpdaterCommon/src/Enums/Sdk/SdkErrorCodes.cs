/*
 * Enums for an SDK's update work: event kinds, device operation states and result codes. Result
 * codes are zero on success and negative on failure, grouped by range: -1 to -5 for general and
 * offline problems, -10 to -31 for common API failures, -101 to -152 for device update and
 * configuration failures, and -201 to -204 for server failures. Explicit values let a raw integer
 * be cast straight to a named code.
 */
namespace Updater.Common.Enums.Sdk
{
    /// <summary>
    /// Implicit values: StartedType is 0 and each later member adds one, so ErrorType is 3.
    /// </summary>
    public enum EventType
    {
        StartedType = 0,
        ProgressType,
        CompletedType,
        ErrorType
    }
    /// <summary>
    /// Every state has an explicit number, so adding a member does not shift the others.
    /// </summary>
    public enum State : int
    {
        Inactive = 0,
        Idle = 1,
        Reconfiguring = 2,
        Uploading = 3,
        Downloading = 4,
        Verifying = 5,
        ReconfiguringExternalFlash = 6,
        DownloadingExternalFlash = 7,
        VerifyingExternalFlash = 8,
        Aborting = 9,
        Starting = 10
    }

    /// <summary>
    /// Success is the only non-negative code, so any value below zero means failure.
    /// </summary>
    public enum SdkErrorCodes : int
    {
        Success = 0,
        UnknownError = -1,
        NotInitialized = -2,
        AsyncInvocationFailed = -3,

        UserInterrupted = -4,

        //operation can't be executed offline or no data present
        ForbiddenInOfflineMode = -5,

        //Common API errors
        DLLDependencyMissing = -10,
        /// <summary>
        /// -11 has no member, so casting -11 gives an unnamed value.
        /// </summary>
        ConnectedDevicesDetectionFailed = -12,
        CertificateInstallationFailed = -13,
        ServerConnectionFailed = -14,
        ServerOperationFailed = -15,
        ReadDBFailed = -16,
        /// <summary>
        /// -17 to -19 are skipped; numbering resumes here at -20.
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

        //Update device error codes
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
        /// -129 is skipped between BatteryLevelInsufficient and this code.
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
        /// Numbering jumps from -140 to -150 here.
        /// </summary>
        DeviceServiceOperationCancelled = -150,
        OpenTestEngineFailed = -151,
        FailedToReadDeviceHidData = -152,

        /// <summary>
        /// Server-side failures take -201 to -204.
        /// </summary>
        UnknownErrorServer = -201,
        CertificateNotInstalled = -202,
        InvalidServerResponse = -203,
        ServerNotAvailable = -204
    }
}
