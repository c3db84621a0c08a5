using System.Windows;

namespace ELLEVIOUtils
{
    /// <summary>
    /// Size helpers for the borderless windows, which draw their own title bar.
    /// </summary>
    public static class WindowHelper
    {
        public static void ToggleMaximizeRestore(Window window)
        {
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// A maximized window without a frame reaches past the screen by its resize border; this
        /// is the margin that keeps its content on the screen.
        /// </summary>
        public static Thickness GetWindowOffscreenThickness(Window window)
        {
            return SystemParameters.WindowResizeBorderThickness;
        }
    }
}
