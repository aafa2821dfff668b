/*
 * Looks up a user's location and pushes it to each of that user's subscriptions, updating each
 * subscription's LocationId to match.
 */
using System;
using static RenviLix.WebSockets.PushNotificationSubscription;
using IpPbx.Web.Controller;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class UserLocationNotifyAction : PushbackNotifyAction
    {
        private int userId;

        internal UserLocationNotifyAction(int userId)
        {
            this.userId = userId;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            // The location is read when the action is processed, not when it is created.
            var dataAdapter = new MobileClientDataAdapter();
            var userLocation = dataAdapter.GetUserLocation(userId);
            
            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                // Updates the subscription's stored LocationId before sending the new location to
                // it.
                subscription.LocationId = userLocation.LocationId;
                subscription.SendCallbackMessage(EventName.ChangeNotification, userLocation);
            }
        }

        public override string ToString()
        {
            return String.Format("UserLocation: User:{0}", userId);
        }

    }
}
