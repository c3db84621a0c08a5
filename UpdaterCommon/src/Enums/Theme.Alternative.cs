/*
 * Theme choices; ThemeManager resolves System to Dark or Light from OS settings.
 */
namespace Updater.Common.Enums
{
    public enum Theme
    {
        Dark,
        Light,
        System
    }
}
