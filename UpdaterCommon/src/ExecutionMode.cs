/*
 * Bit flags for execution mode; Silent is bit 1 and None (0) means no flag set.
 */
namespace Updater.Common
{
    [System.Flags]
    public enum ExecutionMode
    {
        None = 0,
        Silent = 1
    }
} // Updater.Common
