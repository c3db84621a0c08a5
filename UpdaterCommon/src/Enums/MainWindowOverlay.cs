/*
 * Which overlay the main window shows; None is the zero default.
 */
namespace Updater.Common.Enums
{
    public enum MainWindowOverlay
    {
        None,
        DeviceSettings,
        CustomFirmware,
        BetaProgramAgreement,
        LegalNotificationAgreement
    }
}
