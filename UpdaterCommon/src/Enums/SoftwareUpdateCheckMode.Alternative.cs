/*
 * Update check frequency: weekly, monthly, manual only, or disabled.
 */
namespace Updater.Common.Enums
{
    public enum SoftwareUpdateCheckMode
    {
        Weekly,
        Monthly,
        Manual,
        Disabled
    }
}
