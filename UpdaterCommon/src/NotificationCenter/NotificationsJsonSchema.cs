/*
 * Newtonsoft.Json contract for the notice feed. The root holds a schema version, a generation time
 * and the items; each item nests target, lifecycle, content, actions and feedback objects.
 * JsonProperty fixes each key: "notification_uuid" is snake case, and the other keys are camel
 * case. List properties start empty, so a missing array leaves an empty list, while an explicit
 * JSON null sets null. Triggers has no initialiser and is null when absent, which ParseTriggers
 * turns into an empty list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Updater.Common.NotificationCenter
{
    public class NotificationsJsonSchema
    {
        [JsonProperty("schemaVersion")]
        public string SchemaVersion { get; set; }
        [JsonProperty("generatedAt")]
        public DateTime? GeneratedAt { get; set; }
        [JsonProperty("items")]
        public List<NotificationJsonItem> Items { get; set; } = new List<NotificationJsonItem>();
    }

    public class NotificationJsonItem
    {
        // Unique ID for notification
        [JsonProperty("notification_uuid")]
        public string NotificationUuid { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// Free text, turned into an enum later by NotificationItem.ParseNotificationPriority.
        /// </summary>
        [JsonProperty("priority")]
        public string Priority { get; set; }

        [JsonProperty("target")]
        public NotificationJsonTarget Target { get; set; }

        [JsonProperty("lifecycle")]
        public NotificationJsonLifecycle Lifecycle { get; set; }
        [JsonProperty("content")]
        public NotificationJsonContent Content { get; set; }

        [JsonProperty("actions")]
        public List<NotificationJsonAction> Actions { get; set; } = new List<NotificationJsonAction>();

        [JsonProperty("feedback")]
        public NotificationJsonFeedback Feedback { get; set; }
    }
    public class NotificationJsonTarget
    {
        [JsonProperty("platforms")]
        public List<string> Platforms { get; set; } = new List<string>();

        [JsonProperty("regions")]
        public List<string> Regions { get; set; } = new List<string>();

        [JsonProperty("userSegments")]
        public List<string> UserSegments { get; set; } = new List<string>();
    }

    public class NotificationJsonLifecycle
    {
        /// <summary>
        /// Parsed with Newtonsoft's default date handling: an ISO string ending in Z becomes a Utc
        /// DateTime, and the mapping turns it into a DateTimeOffset.
        /// </summary>
        [JsonProperty("startDate")]
        public DateTime? StartDate { get; set; }
        [JsonProperty("endDate")]
        public DateTime? EndDate { get; set; }
        [JsonProperty("enforcementStartDate")]
        public DateTime? EnforcementStartDate { get; set; }
        /// <summary>
        /// The key is spelled "dismissible" and maps to NotificationItem.Dismissable; a missing key
        /// gives false.
        /// </summary>
        [JsonProperty("dismissible")]
        public bool Dismissible { get; set; }
        [JsonProperty("maxDisplayCount")]
        public int? MaxDisplayCount { get; set; }

    }

    public class NotificationJsonContent
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("body")]
        public string Body { get; set; }
        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }
    }

    public class NotificationJsonAction
    {
        [JsonProperty("label")]
        public string Label { get; set; }
        /// <summary>
        /// The JSON key "type" lands in ActionType, which becomes NotificationItemAction.Type; only
        /// "link", exactly in that case, is executed.
        /// </summary>
        [JsonProperty("type")]
        public string ActionType { get; set; }
        [JsonProperty("displayStyle")]
        public string DisplayStyle { get; set; }
        /// <summary>
        /// For link actions, this must be an absolute http or https URL to be opened.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
        /// <summary>
        /// Trigger enum names, matched ignoring case; unknown names become None.
        /// </summary>
        [JsonProperty("triggers")]
        public List<string> Triggers { get; set; }
    }

    public class NotificationJsonFeedback
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("endpoint")]
        public NotificationJsonEndpoint Endpoint { get; set; }
    }

    public class NotificationJsonEndpoint
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Passed through unchanged as FeedbackUrlMethod.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }
    }
}
