/*
 * Main window overlay choices: none, device settings, or custom firmware.
 */
namespace Updater.Common.Enums
{
    public enum MainWindowOverlay
    {
        None,
        DeviceSettings,
        CustomFirmware
    }
}
