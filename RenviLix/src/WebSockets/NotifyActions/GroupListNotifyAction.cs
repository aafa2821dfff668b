/*
 * Pushes a user's group list to each of that user's subscriptions as a change notification.
 */
using System;
using System.Collections.Generic;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class GroupListNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private ICollection<Group> groupList;

        /// <summary>
        /// The groups are loaded from the data adapter when the action is constructed, so
        /// ProcessAction sends that snapshot without querying again.
        /// </summary>
        internal GroupListNotifyAction(int userId)
        {
            this.userId = userId;
            var dataAdapter = new MobileClientDataAdapter();
            groupList = dataAdapter.GetGroups(this.userId);
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                // The type name string is sent along with the collection in the callback message.
                subscription.SendCallbackMessage(EventName.ChangeNotification, "ICollection<Group>", groupList);
            }
        }

        public override string ToString()
        {
            return String.Format("GroupList: userId: {0}", userId);
        }
    }
}
