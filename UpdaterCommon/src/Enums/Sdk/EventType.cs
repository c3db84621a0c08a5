/*
 * SDK event kinds; StartedType is pinned at 0, the rest follow as 1 to 3.
 */
namespace Updater.Common.Enums.Sdk
{
    public enum EventType
    {
        StartedType = 0,
        ProgressType,
        CompletedType,
        ErrorType
    }
}
