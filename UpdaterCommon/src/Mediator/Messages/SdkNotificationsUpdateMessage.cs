/*
 * Carries a list of notification items through the mediator; the constructor stores the given list
 * reference as is, including null.
 */
using System.Collections.Generic;
using Updater.Common.Mediator.Base;
using Updater.Common.NotificationCenter;

namespace Updater.Common.Mediator.Messages
{
    public class SdkNotificationsUpdateMessage : IMediatorMessage
    {
        public List<NotificationJsonItem> Notifications { get; private set; }

        public SdkNotificationsUpdateMessage(List<NotificationJsonItem> notificaitons)
        {
            Notifications = notificaitons;
        }
    }
}
