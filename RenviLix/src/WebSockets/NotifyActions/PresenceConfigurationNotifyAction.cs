/*
 * Pushes a user's presence configuration to each of that user's subscriptions as a change
 * notification.
 */
using System;
using IpPbx.Web.Model;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class PresenceConfigurationNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private PresenceConfiguration presenceConfiguration;

        /// <summary>
        /// Loads the configuration from the data adapter at construction time.
        /// </summary>
        internal PresenceConfigurationNotifyAction(int userId)
        {
            this.userId = userId;
            var dataAdapter = new IpPbx.Web.Controller.MobileClientDataAdapter();
            presenceConfiguration = dataAdapter.GetPresenceConfiguration(this.userId);
        }

        /// <summary>
        /// Takes a configuration the caller already holds, so no data adapter lookup is made.
        /// </summary>
        internal PresenceConfigurationNotifyAction(int userId, PresenceConfiguration config)
        {
            this.userId = userId;
            presenceConfiguration = config;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                // Sends the configuration captured at construction; it is not reloaded here.
                subscription.SendCallbackMessage(EventName.ChangeNotification, presenceConfiguration);
            }
        }

        public override string ToString()
        {
            return String.Format("PresenceConfiguration: userId: {0}", userId);
        }

    }
}
