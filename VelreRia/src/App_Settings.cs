/*
 * Enumerations of setting keys and option values; no member sets an explicit number except where
 * shown, so each value is its position from zero and stored numbers depend on member order.
 */
using ELLEVIOUtils;

namespace VelreRia
{
    /// <summary>
    /// Members number from 0 in declared order; adding one in the middle shifts every later value.
    /// </summary>
    public enum DefaultSettings
    {
        NextSoftwareUpdateCheckDate,
        NextSoftwareUpdateCheckCriticalDate,
        NextFirmwareCheckDate,
        NextDriverCheckDate,
        BackupOption,
        SoftwareUpdateCheckOption,
        FirmwareUpdateCheckOption,
        SoftwareUpdateCheckCriticalOption,
        SoftwareUpdateNextCheckCriticalOption,
        DriverUpdateCheckOption,
        RunOnStartupOption,
        ExceptionCounter,
        ProductVersionType,
        DFUPaths,
        IsShowDFUPrompt,
        InstalledDriverVersions,
        AvailableUpdates,
        ProductName,
        UserHeadsets,
        LastFirmwareVersions,
        MultipleOption,
        ProductVersion,
        IsDisabledItemsAllowed,
        DatabaseCheckTimeout,
        DeleteFirmwaresTimeout,
        LogLevel,
        AppData,
        IsCollectStatistics,
        EFTimerReconfiguringVerifying,
        EFTimerDownloading,
        UserForbidAppUpdate,
        IsShowMessagePromptConnect,
        IsShowMessagePromptAfterUpdate
    }

    /// <summary>
    /// Unknown is 0 and so the default of an unset field.
    /// </summary>
    public enum DisplayUpdatesNotificationsOption { Unknown, DisplayToolTip, DisplayMessageBox, Always }

    /// <summary>
    /// Unknown is 0 and so the default of an unset field.
    /// </summary>
    public enum ApplySettingsOption { Unknown, ApplySettingsImmediately, ApplySettingsLaterUser }

    /// <summary>
    /// Ordered from Fatal 0 to Trace 5, so a higher number means more detail.
    /// </summary>
    public enum LogLevels { Fatal, Error, Warn, Info, Debug, Trace }
}
