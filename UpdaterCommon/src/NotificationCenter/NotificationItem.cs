using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RenriVel;
using Updater.Common.Enums;
using Updater.Common.ServerInteraction.WebProxy;
using ObsaRio;
using ELLEVIOUtils;

namespace Updater.Common.NotificationCenter {
    /// <summary>
    ///    Represents a notification item for the Notification Center.
    /// </summary>
    public class NotificationItem : DependencyObject, IDismissableNotification {
        public static readonly DependencyProperty NotificationUuidProperty = DependencyProperty.Register("NotificationUuid", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty PriorityProperty = DependencyProperty.Register("Priority", typeof(NotificationPriority), typeof(NotificationItem));
        public static readonly DependencyProperty LifecycleStartDateProperty = DependencyProperty.Register("LifecycleStartDate", typeof(DateTimeOffset?), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty LifecycleEndDateProperty = DependencyProperty.Register("LifecycleEndDate", typeof(DateTimeOffset?), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty EnforcementStartDateProperty = DependencyProperty.Register("EnforcementStartDate", typeof(DateTimeOffset?), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty DismissableProperty = DependencyProperty.Register("Dismissable", typeof(bool), typeof(NotificationItem));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register("ImageUrl", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(NotificationItem));
        public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register("Actions", typeof(ObservableCollection<NotificationItemAction>), typeof(NotificationItem), new PropertyMetadata(new ObservableCollection<NotificationItemAction>()));
        public static readonly DependencyProperty FeedbackEnabledProperty = DependencyProperty.Register("FeedbackEnabled", typeof(bool), typeof(NotificationItem));
        public static readonly DependencyProperty FeedbackUrlProperty = DependencyProperty.Register("FeedbackUrl", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty FeedbackUrlMethodProperty = DependencyProperty.Register("FeedbackUrlMethod", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty FeedbackTypeProperty = DependencyProperty.Register("FeedbackType", typeof(string), typeof(NotificationItem));
        public static readonly DependencyProperty DismissedProperty = DependencyProperty.Register("Dismissed", typeof(bool), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty UpvotedProperty = DependencyProperty.Register("Upvoted", typeof(bool), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty DownvotedProperty = DependencyProperty.Register("Downvoted", typeof(bool), typeof(NotificationItem), new PropertyMetadata(HandleLifecyclePropertyChanged));
        public static readonly DependencyProperty ReceivedAtProperty = DependencyProperty.Register("ReceivedAt", typeof(DateTimeOffset?), typeof(NotificationItem));

        byte[] imageBytes;
        bool? isDynamicImage;

        IDelegateCommand dismissCommand;
        IDelegateCommand upvoteCommand;
        IDelegateCommand downvoteCommand;

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationItem"/> class.
        /// </summary>
        public NotificationItem() {
            ThemeManager.ThemeUpdated += HandleThemeUpdated;
            SetValue(ActionsProperty, new ObservableCollection<NotificationItemAction>());
        }

        /// <summary>
        ///     Gets or sets the unique identifier for the notification.
        /// </summary>
        public string NotificationUuid {
            get => (string)GetValue(NotificationUuidProperty);
            set => SetValue(NotificationUuidProperty, value);
        }

        /// <summary>
        ///     Gets or sets the type of the notification.
        /// </summary>
        public string Type {
            get => (string)GetValue(TypeProperty);
            set => SetValue(TypeProperty, value);
        }

        /// <summary>
        ///     Gets or sets the priority of the notification.
        /// </summary>
        public NotificationPriority Priority {
            get => (NotificationPriority)GetValue(PriorityProperty);
            set => SetValue(PriorityProperty, value);
        }

        /// <summary>
        ///     Gets or sets the lifecycle start date of the notification.
        /// </summary>
        public DateTimeOffset? LifecycleStartDate {
            get => (DateTimeOffset?)GetValue(LifecycleStartDateProperty);
            set => SetValue(LifecycleStartDateProperty, value);
        }

        /// <summary>
        ///     Gets or sets the lifecycle end date of the notification.
        /// </summary>
        public DateTimeOffset? LifecycleEndDate {
            get => (DateTimeOffset?)GetValue(LifecycleEndDateProperty);
            set => SetValue(LifecycleEndDateProperty, value);
        }

        /// <summary>
        ///     Gets or sets the enforcement start date of the notification.
        /// </summary>
        public DateTimeOffset? EnforcementStartDate {
            get => (DateTimeOffset?)GetValue(EnforcementStartDateProperty);
            set => SetValue(EnforcementStartDateProperty, value);
        }

        /// <summary>
        ///     Gets or sets whether the notification is dismissable.
        /// </summary>
        public bool Dismissable {
            get => (bool)GetValue(DismissableProperty);
            set => SetValue(DismissableProperty, value);
        }

        /// <summary>
        ///     Gets or sets the title of the notification.
        /// </summary>
        public string Title {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        ///     Gets or sets the body of the notification.
        /// </summary>
        public string Body {
            get => (string)GetValue(BodyProperty);
            set => SetValue(BodyProperty, value);
        }

        /// <summary>
        ///     Gets or sets the URL of the image for the notification.
        /// </summary>
        public string ImageUrl {
            get => (string)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        /// <summary>
        ///     Gets or sets the image source for the notification.
        /// </summary>
        public ImageSource Image {
            get => (ImageSource)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        /// <summary>
        ///     Gets or sets the image bytes for the notification.
        /// </summary>
        public byte[] ImageBytes {
            get => imageBytes;
            set {
                imageBytes = value;
                isDynamicImage = null;
            }
        }

        /// <summary>
        ///     Gets or sets the collection of actions associated with the notification.
        /// </summary>
        public ObservableCollection<NotificationItemAction> Actions {
            get => (ObservableCollection<NotificationItemAction>)GetValue(ActionsProperty);
            set {
                foreach (NotificationItemAction action in value) {
                    action.DismissParent += Dismiss;
                }
                SetValue(ActionsProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets whether feedback is enabled for the notification.
        /// </summary>
        public bool FeedbackEnabled {
            get => (bool)GetValue(FeedbackEnabledProperty);
            set => SetValue(FeedbackEnabledProperty, value);
        }

        /// <summary>
        ///     Gets or sets the URL for feedback submission.
        /// </summary>
        public string FeedbackUrl {
            get => (string)GetValue(FeedbackUrlProperty);
            set => SetValue(FeedbackUrlProperty, value);
        }

        /// <summary>
        ///     Gets or sets the HTTP method for feedback submission.
        /// </summary>
        public string FeedbackUrlMethod {
            get => (string)GetValue(FeedbackUrlMethodProperty);
            set => SetValue(FeedbackUrlMethodProperty, value);
        }

        /// <summary>
        ///     Gets or sets the type of feedback.
        /// </summary>
        public string FeedbackType {
            get => (string)GetValue(FeedbackTypeProperty);
            set => SetValue(FeedbackTypeProperty, value);
        }

        /// <summary>
        ///     Gets or sets whether the notification has been dismissed.
        /// </summary>
        public bool Dismissed {
            get => (bool)GetValue(DismissedProperty);
            set => SetValue(DismissedProperty, value);
        }

        /// <summary>
        ///     Gets or sets whether the notification has been upvoted.
        /// </summary>
        public bool Upvoted {
            get => (bool)GetValue(UpvotedProperty);
            set => SetValue(UpvotedProperty, value);
        }

        /// <summary>
        ///     Gets or sets whether the notification has been downvoted.
        /// </summary>
        public bool Downvoted {
            get => (bool)GetValue(DownvotedProperty);
            set => SetValue(DownvotedProperty, value);
        }

        /// <summary>
        ///     Gets or sets the timestamp when the notification was received.
        /// </summary>
        public DateTimeOffset? ReceivedAt {
            get => (DateTimeOffset?)GetValue(ReceivedAtProperty);
            set => SetValue(ReceivedAtProperty, value);
        }

        /// <summary>
        ///     Event raised when lifecycle-related properties change.
        /// </summary>
        public event Action LifecyclePropertyChanged;

        /// <summary>
        ///     Parses a notification priority from a string.
        /// </summary>
        /// <param name="priorityString">The priority string to parse.</param>
        /// <returns>The parsed notification priority, or <see cref="NotificationPriority.Normal"/> if parsing fails.</returns>
        public static NotificationPriority ParseNotificationPriority(string priorityString) {
            if (string.IsNullOrEmpty(priorityString)) {
                return NotificationPriority.Normal;
            }

            return Enum.TryParse(priorityString, ignoreCase: true, out NotificationPriority priority)
                ? priority
                : NotificationPriority.Normal;
        }

        /// <summary>
        ///     Checks if the notification type is a legal notification.
        /// </summary>
        /// <param name="type">The notification type to check.</param>
        /// <returns><c>true</c> if the type is a legal notification type; otherwise, <c>false</c>.</returns>
        public static bool IsLegalNotificationType(string type) {
            return string.Equals(type, "Legal", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(GetLegalNotificationSubtype(type));
        }

        /// <summary>
        ///     Gets an optional subtype from a legal notification type string.
        /// </summary>
        /// <param name="type">The notification type in the format <c>Legal:Subtype</c>.</param>
        /// <returns>The normalized subtype, or <c>null</c> when the type is not a subtype-based legal notification.</returns>
        public static string GetLegalNotificationSubtype(string type) {
            if (type == null || !type.StartsWith("Legal:", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            string subtype = type.Substring("Legal:".Length).Trim();
            return string.IsNullOrEmpty(subtype) ? null : subtype;
        }

        /// <summary>
        ///     Determines whether two legal notification types belong to the same subtype bucket.
        /// </summary>
        /// <param name="firstType">The first type to compare.</param>
        /// <param name="secondType">The second type to compare.</param>
        /// <returns><c>true</c> when both types are legal notifications with the same subtype semantics; otherwise, <c>false</c>.</returns>
        public static bool HasSameLegalNotificationType(string firstType, string secondType) {
            if (!IsLegalNotificationType(firstType) || !IsLegalNotificationType(secondType)) {
                return false;
            }

            string firstSubtype = GetLegalNotificationSubtype(firstType);
            string secondSubtype = GetLegalNotificationSubtype(secondType);

            if (firstSubtype == null || secondSubtype == null) {
                return firstSubtype == null && secondSubtype == null && string.Equals(firstType, secondType, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(firstSubtype, secondSubtype, StringComparison.OrdinalIgnoreCase);
        }

        static void HandleLifecyclePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as NotificationItem)?.LifecyclePropertyChanged?.Invoke();
        }

        /// <summary>
        ///     Dismisses the notification.
        /// </summary>
        public void Dismiss() {
            LogWriter.Info("USER ACTION: Notification " + Title + " [" + NotificationUuid + "] is dismissed.");
            Dismissed = true;
            ThemeManager.ThemeUpdated -= HandleThemeUpdated;
        }

        /// <summary>
        ///     Upvotes the notification.
        /// </summary>
        public void Upvote() {
            Upvoted = true;
            Downvoted = false;
            LogWriter.Info("USER ACTION: Upvote button clicked for notification " + Title + " [" + NotificationUuid + "]");
            SendFeedback(NotificationUuid, FeedbackUrl, FeedbackUrlMethod, FeedbackType);
        }

        /// <summary>
        ///     Downvotes the notification.
        /// </summary>
        public void Downvote() {
            Upvoted = false;
            Downvoted = true;
            LogWriter.Info("USER ACTION: Downvote button clicked for notification " + Title + " [" + NotificationUuid + "]");
            SendFeedback(NotificationUuid, FeedbackUrl, FeedbackUrlMethod, FeedbackType);
        }

        void SendFeedback(string notificationId, string url, string method, string type) {
            switch (type) {
                case "binary":
                    string requestBody = JsonHelper.SerializeObject(new { notification_uuid = notificationId, client_uuid = ELLEVIOUpdaterApi.Instance.ClientId, vote = Upvoted });
                    WebProxyService.Instance.ProxyRequest(url, method, requestBody);
                    break;
                default:
                    LogWriter.Error("Unsupported feedback type " + type + " for " + notificationId);
                    break;
            }
        }

        /// <summary>
        ///     Determines whether the notification is in its lifecycle bounds based on the current time.
        /// </summary>
        /// <param name="offset">The current date and time offset.</param>
        /// <returns><c>true</c> if the notification is in its lifecycle bounds; otherwise, <c>false</c>.</returns>
        public bool IsInLifecycleBounds(DateTimeOffset offset) {
            if (LifecycleStartDate != null && LifecycleStartDate >= offset) {
                return false;
            }

            if (LifecycleEndDate != null && LifecycleEndDate <= offset) {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Rebuilds the image for the current theme when the image is a vector image.
        /// </summary>
        private void HandleThemeUpdated(KeyValuePair<Theme, Uri> theme) {
            if (!isDynamicImage.HasValue) {
                isDynamicImage = NotificationImageSourceFactory.IsSvgImage(ImageBytes, ImageUrl) || NotificationImageSourceFactory.IsXamlImage(ImageBytes, ImageUrl);
            }

            if (isDynamicImage.Value) {
                BuildImageForCurrentTheme();
            }
        }

        /// <summary>
        ///     Rebuilds the image for the currently active theme.
        /// </summary>
        /// <returns>A task representing the async operation.</returns>
        public async Task BuildImageForCurrentTheme() {
            if (ImageBytes == null || ImageBytes.Length == 0) {
                return;
            }

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) {
                return;
            }

            if (!dispatcher.CheckAccess()) {
                await dispatcher.InvokeAsync(() => BuildImageForCurrentTheme()).Task.Unwrap();
                return;
            }

            Image = await NotificationImageSourceFactory.Create(ImageBytes, ImageUrl, Priority);
        }

        /// <summary>
        ///     Gets the command to dismiss the notification.
        /// </summary>
        public IDelegateCommand DismissCommand => dismissCommand ??= new DelegateCommand { CanExecuteFunc = () => true, CommandAction = () => Dismiss() };

        /// <summary>
        ///     Gets the command to upvote the notification.
        /// </summary>
        public IDelegateCommand UpvoteCommand => upvoteCommand ??= new DelegateCommand { CanExecuteFunc = () => true, CommandAction = () => Upvote() };

        /// <summary>
        ///     Gets the command to downvote the notification.
        /// </summary>
        public IDelegateCommand DownvoteCommand => downvoteCommand ??= new DelegateCommand { CanExecuteFunc = () => true, CommandAction = () => Downvote() };
    }
}
