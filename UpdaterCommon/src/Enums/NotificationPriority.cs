/*
 * Notification priority where a lower number is more urgent: Critical is 0, Low is 3.
 */
namespace Updater.Common.Enums
{
    public enum NotificationPriority
    {
        Critical = 0,
        High = 1,
        Normal = 2,
        Low = 3
    }
}
