/*
 * Declares one empty mediator subclass per message type, each closing the generic Mediator over
 * its message, so every message gets its own concrete mediator type. All behavior comes from the
 * base class.
 */
using Updater.Common.Mediator.Base;
using Updater.Common.Mediator.Messages;

namespace Updater.Common.Mediator.Implementations
{
    public class MainWindowGuidedUpdateRequestMediator : Mediator<MainWindowGuidedUpdateRequestMessage>
    {
    }

    public class SdkNotificationsUpdateMediator : Mediator<SdkNotificationsUpdateMessage>
    {
    }

    public class ApplicationUpdateMediator : Mediator<ApplicationUpdateMessage>
    {
    }

    public class AssistantInitializedMediator : Mediator<AssistantInitializedMessage>
    {
    }

    public class BatteryLevelMediator : Mediator<BatteryLevelMessage>
    {
    }

    public class MainWindowTabRequestMediator : Mediator<MainWindowTabRequestMessage>
    {
    }

    public class NotificationMediator : Mediator<NotificationMessage>
    {
    }

    public class SdkDeviceEventMediator : Mediator<SdkDeviceEventMessage>
    {
    }

    /// <summary>
    /// Distinct from NotificationMediator even though WindowsNotificationMessage derives from
    /// NotificationMessage, because the generic arguments differ.
    /// </summary>
    public class WindowsNotificationMediator : Mediator<WindowsNotificationMessage>
    {
    }
}
