/*
 * Lists every outcome the tool can report, and Program.Main casts the chosen member to int as the
 * process exit code. Only Success has an explicit value, so each later member is the previous
 * value plus one: UnknownError is 1, DeviceInfoXmlFileNotFound is 2, and so on. The numbers
 * therefore depend on member order, and inserting or moving a member changes the codes that
 * callers see.
 */
namespace CydaZo
{
    /// <summary>
    /// The process exit code. Success is 0; callers treat any other value as a failed or partial
    /// update.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        UnknownError,
        DeviceInfoXmlFileNotFound,
        DeviceInfoXmlFileSyntaxError,
        CannotOpenFirmwareFile,
        InvalidFirmwareFile,
        InvalidBuildVector,
        FirmwareUpdateNotSupportedForThisDevice,
        FirmwareUpdateNotSupportedByThisVersion,
        RegionNotFoundInBuildVector,
        LanguageNotFoundInBuildVector,
        FirmwareFileDoesNotMatchDevice,
        PreconditionsNotSatisfied,
        FirmwareAlreadyUpToDate,
        DowngradeNotAllowed,
        UnsupportedProtocol,
        ProtocolNotSupportedOverConnection,
        FailedToCreateOtaFwUpdaterConnectUsbCable,
        HeadsetNotConnected,
        HeadsetNotDocked,
        FirmwareUpdateNotSupportedOnArmProcessor,
        FailedToCreateFirmwareUpdater,
        FailedToInitializeDeviceManager,
        FailedToLoadDfuDriver,
        NoMatchingDeviceAttached,
        ConflictingDeviceIds,
        AmbiguousDeviceIds,
        DeviceBusy,
        FailedToStartFwUpdate,
        FirmwareUpdateFailed,
        BatteryLevelTooLowForOtaUpdate,
        ChargingCaseBatteryLevelTooLow,
        ReturnToNormalModeTimeout,
        FailedToDetectUsbMassStorageDevice,
        FailedToCreateLogFile,
        /// <summary>
        /// The last three members report a finished update that still needs follow-up. They are 35,
        /// 36 and 37, not 0.
        /// </summary>
        SuccessButPowerCycleRequired,
        SuccessButSerialNumberUpdateFailed,
        SuccessButEarbudsMustBePlacedInCradle
    }
}
