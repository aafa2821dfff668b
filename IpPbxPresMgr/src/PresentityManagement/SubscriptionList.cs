/*
 * Dictionary of subscriptions keyed by their ID, presized to 20, whose Add(Subscription) returns
 * false for a duplicate ID instead of throwing. It adds no locking of its own.
 */
using System.Collections.Generic;

namespace IpPbxPresMgr.PresentityManagement
{
    internal class SubscriptionList : Dictionary<long, Subscription>
    {
        private static object ms_cLock = new object();

        #region Constructor

        public SubscriptionList():
            base(20)
        {
        }

        #endregion

        public bool Add(Subscription cSubs)
        {
            if (!ContainsKey(cSubs.ID))
            {
                this.Add(cSubs.ID, cSubs);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
