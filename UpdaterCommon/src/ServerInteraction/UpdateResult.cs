/*
 * Outcome of an update: success, failure or cancellation, with Success as zero.
 */
namespace Updater.Common.ServerInteraction
{
    public enum UpdateResult
    {
        Success,
        Failure,
        Cancelled
    }
} // Updater.Common.ServerInteraction
