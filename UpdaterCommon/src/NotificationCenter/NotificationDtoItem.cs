/*
 * Plain data classes for one notification and its actions. NotificationBinFileCodec serialises
 * each NotificationDtoItem to JSON as a whole, actions included.
 */
using System;
using System.Collections.Generic;

namespace Updater.Common.NotificationCenter
{
    public class NotificationDtoItem
    {
        public string NotificationUuid { get; set; }
        public string Type { get; set; }
        public string Priority { get; set; }
        /// <summary>
        /// Nullable, so an absent date is kept apart from zero when the item goes through JSON.
        /// </summary>
        public long? LifecycleStartDate { get; set; }
        public long? LifecycleEndDate { get; set; }
        public long? EnforcementStartDate { get; set; }
        public bool Dismissable { get; set; }
        public bool Dismissed { get; set; }

        public string Title { get; set; }
        public string Body { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// Newtonsoft.Json writes a byte array as a single Base64 string inside the item's JSON.
        /// </summary>
        public byte[] ImageBytes { get; set; }

        public bool FeedbackEnabled { get; set; }
        public string FeedbackUrl { get; set; }
        public string FeedbackUrlMethod { get; set; }
        public string FeedbackType { get; set; }
        public bool Upvoted { get; set; }
        public bool Downvoted { get; set; }

        public long ReceivedAt { get; set; }

        /// <summary>
        /// New items start with an empty list. Deserialised JSON that explicitly contains null for
        /// this property still leaves it null.
        /// </summary>
        public List<NotificationDtoItemAction> Actions { get; set; } = new List<NotificationDtoItemAction>();
    }

    public class NotificationDtoItemAction
    {
        public string Label { get; set; }
        public string Type { get; set; }
        public string DisplayStyle { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Has no initialiser, so it is null unless set.
        /// </summary>
        public List<string> Triggers { get; set; }
    }
}
