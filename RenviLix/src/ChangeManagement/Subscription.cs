/*
 * Holds one registration for change notifications. It stores the callback to notify, the
 * subscriber's Guid, the subscription type, an entity ID and an optional user ID qualified with
 * SyncManager.iSideID. Each instance gets a fresh Guid as its own ID. OnNotifySent counts the
 * notifications sent, and each read of NextNotifyId hands out the next sequential notification ID.
 */
using System;
using IpPbxCDSSharedServiceLib.CommonModules;
using RenviLix.ChangeManagement.Interfaces;
using RenviLix.Server.SyncManager;


namespace RenviLix.ChangeManagement
{
    class Subscription
    {
        private ICDSFacadeCallback callback;
        private Guid subscriberID;

        private Guid id;
        private int entityID;
        private QualilifiedEntityID userID;
        private SubscriptionType type;
        internal Subscription(SubscriptionType type, Guid SubscriberID, ICDSFacadeCallback Callback, int EntitiyID)
        {
            this.callback = Callback;
            this.subscriberID = SubscriberID;
            this.id = Guid.NewGuid();
            this.entityID = EntitiyID;
            this.type = type;
            this.userID = null;

            // The count starts at 1, not 0, so after the first OnNotifySent NotifyCount reads 2.
            _notifyCount = 1;
            _nextNotifyId = 1;
        }

        internal Subscription(SubscriptionType type, int userID, Guid SubscriberID, ICDSFacadeCallback Callback, int EntitiyID)
        {
            this.callback = Callback;
            this.subscriberID = SubscriberID;
            this.id = Guid.NewGuid();
            this.entityID = EntitiyID;

            this.type = type;
            // A userID of 0 means no user, and UserID then stays null.
            if (userID != 0)
                this.userID = new QualilifiedEntityID(SyncManager.iSideID, userID);
            else
                this.userID = null;

            _notifyCount = 1;
            // Unlike the other constructor, notification IDs start at 0 here. This assignment
            // overrides the field initializer of 1.
            _nextNotifyId = 0;
        }

        internal ICDSFacadeCallback Callback
        {
            get { return this.callback; }
        }

        internal Guid ID
        {
            get { return this.id; }
        }

        internal Guid SubscriberID
        {
            get { return this.subscriberID; }
        }

        internal int EntityID
        {
            get { return this.entityID; }
        }

        internal QualilifiedEntityID UserID
        {
            get { return this.userID; }
        }

        internal SubscriptionType SubsType
        {
            get { return this.type; }
        }

        internal void OnNotifySent()
        {
            _notifyCount++;
        }

        internal long NotifyCount
        {
            get { return _notifyCount; }
        }

        internal ulong NextNotifyId
        {
            // Reading this property returns the current value and then increments it. Successive
            // reads therefore yield 0, 1, 2 for the user constructor and 1, 2, 3 for the other
            // one.
            get { return _nextNotifyId++; }
        }

        private long _notifyCount;
        private ulong _nextNotifyId = 1;
    }
}
