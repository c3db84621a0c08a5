/*
 * Error kinds numbered from 0 in declared order, with Unknown as the default.
 */
using System.Web;

namespace VelreRia
{
    /// <summary>
    /// Values follow declared order, so inserting a member renumbers every later one.
    /// </summary>
    public enum ErrorType
    {
        Unknown,
        ErrorFriendlyName,
        ErrorFriendlyNameNotContains,
        ErrorCoreConfiguration,
        ErrorDeviceSetting,
        ErrorCoreConfigurationsForSetting,
        ErrorVersionIntervalsForSetting,
        ErrorADKForDevice,
        ErrorMisaniaButtonsForSetting,
        ErrorDeviceOptionsForSetting,
        ErrorCoreConfigurationForFirmware,
        ErrorVersionIntervalForFirmware,
        ErrorTwoStepIntervalForFirmware,
        ErrorCoreConfigurationForDriver,
        ErrorOSForDriver,
        ErrorVersionIntervalForAppSettings,
        ErrorVersionFormatForAppSettings,
        ErrorOSForAppSettings,
        ErrorOSForAppUpdate,
        ErrorPSKeyToBackup,
        ErrorConfigurationItem,
        ErrorConfiguration,
        ErrorOS,
        ErrorAdk,
        ErrorStatistics, 
        ErrorMisaniaButton,
        ErrorWeeklyReportRecipients,
        ErrorDeviceOption,
        ErrorStateSubOptionForDeviceOption,
        ErrorValueSubOptionForDeviceOption
    }

}
