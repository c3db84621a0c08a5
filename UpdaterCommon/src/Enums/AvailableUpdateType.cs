/*
 * Kinds of available update, numbered explicitly, with Unknown as the zero default.
 */
namespace Updater.Common.Enums
{
    public enum AvailableUpdateType
    {
        Unknown = 0,
        ApplicationUpdate = 1,
        ApplicationUpdateCritical = 2,
        DriverUpdate = 3
    }
}
