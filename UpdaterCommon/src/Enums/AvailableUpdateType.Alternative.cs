/*
 * Kinds of available update: unknown, application, critical application, or driver.
 */
namespace Updater.Common.Enums
{
    public enum AvailableUpdateType
    {
        Unknown,
        ApplicationUpdate,
        ApplicationUpdateCritical,
        DriverUpdate
    }
}
