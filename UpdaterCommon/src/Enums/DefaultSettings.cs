/*
 * Names the setting keys that GlobalInfo.SaveOption passes, with their values, to the
 * SaveDefaultSettingEvent handler for saving.
 */
namespace Updater.Common.Enums
{
    public enum DefaultSettings
    {
        NextSoftwareUpdateCheckDate = 0,
        BackupOption = 1,
        RunOnStartupOption = 2,
        ExceptionCounter = 3,
        ProductName = 4,
        ProductVersion = 5,
        ProductVersionType = 6,
        Culture = 7,
        SoftwareUpdateCheckOption = 8,
        LogLevel = 9,
        SdkLogLevel = 10
    }
}
