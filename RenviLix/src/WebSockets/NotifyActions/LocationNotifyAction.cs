/*
 * Converts a location change record into the web Location model. It pushes the model to every
 * subscription registered under that location ID, not to the subscriptions of a single user.
 */
using System;
using static RenviLix.WebSockets.PushNotificationSubscription;
using IpPbx.Web.Model;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class LocationNotifyAction : PushbackNotifyAction
    {
        private ChangeManagement.TLocation locationConfig;

        public LocationNotifyAction(ChangeManagement.TLocation locationConfig)
        {
            this.locationConfig = locationConfig;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptionList = endpoint.GetSubscriptionListByLocation(locationConfig.LocationID);

            // The model is built only from the record's fields; the record's
            // DefaultPublicAccessPrefix becomes PublicAccessPrefix.
            var newItem = new IpPbx.Web.Model.Location
            {
                AreaCode = locationConfig.AreaCode,
                CountryCode = locationConfig.CountryCode,
                LocationId = locationConfig.LocationID,
                InternationalCallPrefix = locationConfig.InternationalCallPrefix,
                LongDistCallPrefix = locationConfig.LongDistCallPrefix,
                PublicAccessPrefix = locationConfig.DefaultPublicAccessPrefix
            };

            foreach (var subscription in subscriptionList)
            {
                subscription.SendCallbackMessage(EventName.ChangeNotification, newItem);
            }
        }

        public override string ToString()
        {
            // Includes the location name as well as its ID, for example "Location: 3:Main".
            return String.Format("Location: {0}:{1}", locationConfig.LocationID, locationConfig.Name);
        }

    }
}
