/*
 * Converts notices between three shapes: the feed item read from JSON, the bindable
 * NotificationItem, and the stored NotificationDtoItem record. Each single-item conversion runs
 * inside Application.Current.Dispatcher.Invoke, because NotificationItem and
 * NotificationItemAction are dependency objects, which belong to the thread that creates them. The
 * collection methods treat a null input as empty and call ToList, so every conversion happens
 * before they return. Stored dates are Unix milliseconds, with 0 or null meaning absent. Feed
 * items carry no dismissed, vote or received-at state, and stored records add those plus image
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Updater.Common.Enums;

namespace Updater.Common.NotificationCenter
{
    public static class NotificationItemMappingExtensions
    {
        /// <summary>
        /// Null gives null. A missing lifecycle makes the notice not dismissable, and missing
        /// feedback leaves it disabled. Each action gets the parent's title and uuid. Each
        /// DateTime? converts implicitly to DateTimeOffset?: a Utc value keeps a zero offset, and
        /// other kinds take the local offset.
        /// </summary>
        public static NotificationItem ToNotificationItem(this NotificationJsonItem jsonDto)
        {
            if (jsonDto == null)
                return null;

            // Invoke blocks until the UI thread has run the lambda; when it is already called on
            // that thread, it runs directly.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return new NotificationItem
                {
                    NotificationUuid = jsonDto.NotificationUuid,
                    Type = jsonDto.Type,
                    Priority = NotificationItem.ParseNotificationPriority(jsonDto.Priority),
                    LifecycleStartDate = jsonDto.Lifecycle?.StartDate,
                    LifecycleEndDate = jsonDto.Lifecycle?.EndDate,
                    EnforcementStartDate = jsonDto.Lifecycle?.EnforcementStartDate,
                    Dismissable = jsonDto.Lifecycle?.Dismissible ?? false,
                    Title = jsonDto.Content?.Title,
                    Body = jsonDto.Content?.Body,
                    ImageUrl = jsonDto.Content?.ImageUrl,
                    Actions = new ObservableCollection<NotificationItemAction>((jsonDto.Actions ?? new List<NotificationJsonAction>()).Select(a => new NotificationItemAction
                    {
                        NotificationTitle = jsonDto.Content?.Title,
                        NotificationUuid = jsonDto.NotificationUuid,
                        Label = a.Label,
                        Type = a.ActionType,
                        DisplayStyle = NotificationItemAction.ParseDisplayStyle(a.DisplayStyle),
                        Value = a.Value,
                        Triggers = NotificationItemAction.ParseTriggers(a.Triggers)
                    })),
                    FeedbackEnabled = jsonDto.Feedback?.Enabled ?? false,
                    FeedbackUrl = jsonDto.Feedback?.Endpoint?.Url,
                    FeedbackUrlMethod = jsonDto.Feedback?.Endpoint?.Method,
                    FeedbackType = jsonDto.Feedback?.Type,
                };
            });
        }

        /// <summary>
        /// Restores a stored record, including Dismissed, votes and ImageBytes, and calls
        /// BuildImageForCurrentTheme once the item is fully populated.
        /// </summary>
        public static NotificationItem ToNotificationItem(this NotificationDtoItem dto)
        {
            if (dto == null)
                return null;

            return Application.Current.Dispatcher.Invoke(() =>
            {
                var priority = NotificationItem.ParseNotificationPriority(dto.Priority);

                var notificationItem = new NotificationItem
                {
                    NotificationUuid = dto.NotificationUuid,
                    Type = dto.Type,
                    Priority = priority,
                    LifecycleStartDate = FromUnixTimeMilliseconds(dto.LifecycleStartDate),
                    LifecycleEndDate = FromUnixTimeMilliseconds(dto.LifecycleEndDate),
                    Dismissable = dto.Dismissable,
                    Dismissed = dto.Dismissed,
                    Title = dto.Title,
                    Body = dto.Body,
                    ImageUrl = dto.ImageUrl,
                    ImageBytes = dto.ImageBytes,
                    EnforcementStartDate = FromUnixTimeMilliseconds(dto.EnforcementStartDate),
                    Actions = new ObservableCollection<NotificationItemAction>((dto.Actions ?? new List<NotificationDtoItemAction>()).Select(a => new NotificationItemAction
                    {
                        NotificationTitle = dto.Title,
                        NotificationUuid = dto.NotificationUuid,
                        Label = a.Label,
                        Type = a.Type,
                        DisplayStyle = NotificationItemAction.ParseDisplayStyle(a.DisplayStyle),
                        Value = a.Value,
                        Triggers = NotificationItemAction.ParseTriggers(a.Triggers)
                    })),
                    FeedbackEnabled = dto.FeedbackEnabled,
                    FeedbackUrl = dto.FeedbackUrl,
                    FeedbackUrlMethod = dto.FeedbackUrlMethod,
                    FeedbackType = dto.FeedbackType,
                    Upvoted = dto.Upvoted,
                    Downvoted = dto.Downvoted,
                    ReceivedAt = FromUnixTimeMilliseconds(dto.ReceivedAt)
                };
                notificationItem.BuildImageForCurrentTheme();
                return notificationItem;
            });
        }

        /// <summary>
        /// Priority and DisplayStyle are stored as enum names, which the Parse methods read back.
        /// An action's NotificationTitle and NotificationUuid are not stored; loading copies them
        /// again from the parent. A null ReceivedAt is stored as 0.
        /// </summary>
        public static NotificationDtoItem ToNotificationDtoItem(this NotificationItem item)
        {
            if (item == null)
                return null;
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return new NotificationDtoItem
                {
                    NotificationUuid = item.NotificationUuid,
                    Type = item.Type,
                    Priority = item.Priority.ToString(),
                    LifecycleStartDate = item.LifecycleStartDate?.ToUnixTimeMilliseconds(),
                    LifecycleEndDate = item.LifecycleEndDate?.ToUnixTimeMilliseconds(),
                    EnforcementStartDate = item.EnforcementStartDate?.ToUnixTimeMilliseconds(),
                    Dismissable = item.Dismissable,
                    Dismissed = item.Dismissed,
                    Title = item.Title,
                    Body = item.Body,
                    ImageUrl = item.ImageUrl,
                    ImageBytes = item.ImageBytes,
                    Actions = new List<NotificationDtoItemAction>((item.Actions ?? new ObservableCollection<NotificationItemAction>()).Select(a => new NotificationDtoItemAction
                    {
                        Label = a.Label,
                        Type = a.Type,
                        DisplayStyle = a.DisplayStyle.ToString(),
                        Value = a.Value,
                        Triggers = a.TriggersToStrings().ToList()
                    })),
                    FeedbackEnabled = item.FeedbackEnabled, 
                    FeedbackUrl = item.FeedbackUrl,
                    FeedbackUrlMethod = item.FeedbackUrlMethod,
                    FeedbackType = item.FeedbackType,
                    Upvoted = item.Upvoted,
                    Downvoted = item.Downvoted,
                    ReceivedAt = item.ReceivedAt?.ToUnixTimeMilliseconds() ?? 0
                };
            });
        }

        /// <summary>
        /// ToList forces every conversion at once. A null element yields a null item rather than
        /// being skipped.
        /// </summary>
        public static IEnumerable<NotificationItem> ToNotificationItems(this IEnumerable<NotificationJsonItem> dtos)
        {
            return (dtos ?? Enumerable.Empty<NotificationJsonItem>()).Select(d => d.ToNotificationItem()).ToList();
        }

        public static IEnumerable<NotificationItem> ToNotificationItems(this IEnumerable<NotificationDtoItem> dtos)
        {
            return (dtos ?? Enumerable.Empty<NotificationDtoItem>()).Select(d => d.ToNotificationItem()).ToList();
        }

        public static IEnumerable<NotificationDtoItem> ToNotificationDtoItems(this IEnumerable<NotificationItem> items)
        {
            return (items ?? Enumerable.Empty<NotificationItem>()).Select(d => d.ToNotificationDtoItem()).ToList();
        }

        /// <summary>
        /// Both null and 0 mean no date. Any other value counts from the Unix epoch in UTC; for
        /// example, 86400000 gives midnight UTC one day after it.
        /// </summary>
        private static DateTimeOffset? FromUnixTimeMilliseconds(long? value)
        {
            if(!value.HasValue || value.Value == 0)
                return null;
            return DateTimeOffset.FromUnixTimeMilliseconds(value.Value);
        }
    }
}
