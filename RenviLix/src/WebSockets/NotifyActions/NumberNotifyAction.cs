/*
 * Loads a user's numbers when the action is processed and pushes them to each of that user's
 * subscriptions as a change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class NumberNotifyAction : PushbackNotifyAction
    {
        private int userId;
        /// <summary>
        /// Stays null until ProcessAction runs, because the numbers are fetched at processing time,
        /// not at construction.
        /// </summary>
        private ICollection<Number> numberList;

        internal NumberNotifyAction(int userId)
        {
            this.userId = userId;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var dataAdapter = new MobileClientDataAdapter();
            numberList = dataAdapter.GetNumbers(userId);

            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                subscription.SendCallbackMessage(EventName.ChangeNotification, "ICollection<Number>", numberList);
            }
        }

        public override string ToString()
        {
            // Before ProcessAction, ToString reports "to be loaded". Afterwards it lists each
            // InternalNumber, for example "NumberList: userId: 7: Numbers: 201, 202".
            if (numberList != null)
            {
                return String.Format("NumberList: userId: {0}: Numbers: {1}", userId, String.Join(", ", numberList.Select(x => x.InternalNumber)));
            }
            else
            {
                return String.Format("NumberList: userId: {0}: Numbers: to be loaded", userId);
            }
        }

    }
}
