/*
 * Actions a notification item can trigger: dismiss, acknowledge, check for updates, or open any of
 * the seven main window tabs; None is 0.
 */
namespace Updater.Common.NotificationCenter
{
    public enum NotificationItemActionTrigger
    {
        None = 0,
        Dismiss,
        OpenDevices,
        OpenSettings,
        OpenAssistant,
        OpenFeedback,
        OpenHelp,
        OpenAbout,
        OpenNotifications,
        Acknowledge,
        CheckUpdates
    }
}
