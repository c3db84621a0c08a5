// Stand-in for the balloon icon kind of the WPF tray icon library (Hardcodet.NotifyIcon.Wpf, not
// served here); only the value the UI passes.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }
}
