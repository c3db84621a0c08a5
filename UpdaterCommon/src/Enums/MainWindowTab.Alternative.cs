/*
 * Declares the six main window tabs, from Devices through About.
 */
namespace Updater.Common.Enums
{
    public enum MainWindowTab
    {
        Devices,
        Settings,
        Assistant,
        Feedback,
        Help,
        About
    }
}
