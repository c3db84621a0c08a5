/*
 * Theme choices Dark, Light and System, with Dark as the zero default.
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
