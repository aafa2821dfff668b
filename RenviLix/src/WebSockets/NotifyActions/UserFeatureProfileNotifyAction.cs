/*
 * Computes a user's feature list and pushes it to each of that user's subscriptions, storing the
 * user's feature profile ID on each subscription as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Profiles;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using RenviLix.Server;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class UserFeatureProfileNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private int featureProfileId;
        private ICollection<IpPbx.Web.Model.Feature> featureList;

        internal UserFeatureProfileNotifyAction(int userId)
        {
            this.userId = userId;
            var dataAdapter = new MobileClientDataAdapter();
            // Only features that LicenseManager marks as licensed are passed in as feature IDs.
            // The adapter returns the profile ID through the out parameter. Both the list and the
            // ID are computed once, at construction.
            featureList = dataAdapter.GetUserFeatureList(userId, out featureProfileId, LicenseManager.LicensedFeatureList
                                                             .Values.Where(x => x.Licensed)
                                                             .Select(x => x.FeatureID).ToList());
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                // FeatureProfileId is set on the subscription before the message is sent. Each
                // subscription then holds the profile ID that matches the list it receives.
                subscription.FeatureProfileId = featureProfileId;
                subscription.SendCallbackMessage(EventName.ChangeNotification, "ICollection<Feature>", featureList);
            }
        }

        public override string ToString()
        {
            return String.Format("UserFeatureProfileNotifyAction: User:{0}", userId);
        }
    }
}
