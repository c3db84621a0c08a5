/*
 * Result codes for device operations. Success is zero and every other member is negative, from -1
 * down to -53, so a caller can treat any value below zero as not Success. The int base lets these
 * values be stored in an int result code and cast back from it.
 */
namespace ObsaRio.ELLEVIOEnums
{
    public enum DeviceServiceOperationResult : int
    {
        Success = 0,
        UnknownError = -1,
        DatabaseUnavailable = -2,
        UnknownOperatingSystem = -3,
        DataServerError = -4,
        InvalidData = -5,
        SwitchToDFUModeFailed = -6,
        SerializationFailed = -7,
        DeviceNotFound = -8,
        DeviceModelNotFound = -9,
        DeviceReconfiguringFailed = -10,
        DeviceDownloadingFailed = -11,
        DeviceVerifyingFailed = -12,
        CoreConfigurationNotFound = -13,
        DriverNotFound = -14,
        DriverFileCorrupted = -15,
        DriverInstallerMissing = -16,
        DriverInstallerError = -17,
        DriverInstallationFailed = -18,
        FirmwareNotFound = -19,
        FirmwareFileCorrupted = -20,
        FirmwareFileMissing = -21,
        FirmwareNotValidForMode = -22,
        UpgradeInProgress = -23,
        NoActiveUpgrade = -24,
        DeviceUpgradeNotSupported = -25,
        NotCompatibleDevicesForUpgrade = -26,
        UpgradeAborted = -27,
        BatteryLevelInsufficient = -28,
        /// <summary>
        /// No member has the value -29, and -41 through -49 are unnamed too; casting such an int
        /// gives a value that matches no member, and ToString prints it as the bare number.
        /// </summary>
        DeviceSettingsEmpty = -29,
        DeviceSettingsReadFailed = -30,
        DeviceConfigurationReadFailed = -31,
        DeviceConfigurationWriteFailed = -32,
        DeviceConfigurationReadInProgress = -33,
        DeviceConfigurationWriteInProgress = -34,
        DeviceConfigurationInvalidFormat = -35,
        DeviceConfigurationInvalidData = -36,
        DeviceConfigurationInvalidVersion = -37,
        DeviceConfigurationFailed = -38,
        DeviceConfigurationInterrupted = -39,
        DeviceConfigurationPartialSuccess = -40,
        DeviceServiceOperationCancelled = -50,
        OpenTestEngineFailed = -51,
        FailedToReadDeviceHidData = -52,
        OperationTimeOut = -53,
    }
}
