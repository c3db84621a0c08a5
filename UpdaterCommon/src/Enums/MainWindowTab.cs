/*
 * Main window tabs; values are implicit, so reordering members renumbers them.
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
        About,
        Notifications
    }
}
