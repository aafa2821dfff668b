/*
 * Collects a user's functional permissions and pushes them to each of that user's subscriptions as
 * a change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Profiles;
using IpPbx.Web.Controller;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class PermissionsNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private ICollection<IpPbx.Web.Model.Permission> permissionList;

        internal PermissionsNotifyAction(int userId)
        {
            this.userId = userId;
            // Permissions are gathered once at construction. The functional permissions come from
            // the user profile adapter. Use3pcc is appended only when the mobile client adapter
            // reports GetUse3pccAllowed as true for this user.
            var dataAdapter = new MobileClientDataAdapter();
            var adapter = new UserProfileDataAdapter();
            permissionList = adapter.GetFunctionalPermissions(userId);
            if (dataAdapter.GetUse3pccAllowed(userId))
            {
                permissionList.Add(IpPbx.Web.Model.Permission.Use3pcc);
            }
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            // Sends the list built at construction; it is not reloaded here.
            foreach (var subscription in endpoint.GetSubscriptionListByUser(userId))
            {
                subscription.SendCallbackMessage(EventName.ChangeNotification, "ICollection<Permission>", permissionList);
            }
        }

        public override string ToString()
        {
            // Lists every permission after the user ID, including an appended Use3pcc.
            return String.Format("PermissionsNotifyAction: User:{0}:{1}", userId,String.Join(", ", permissionList));
        }
    }
}
