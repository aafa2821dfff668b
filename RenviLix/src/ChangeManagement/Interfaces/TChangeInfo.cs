namespace RenviLix.ChangeManagement.Interfaces
{
    using System;
    using System.Runtime.Serialization;
    using IpPbx.Configuration.Model.Info;

    /// <summary>
    /// Header of every change notification: the subscription, the running number of the notification and
    /// the count of notifications sent on it, the changed entity, the time of the change and whether the
    /// entity was deleted or created (or, for newer notifications, the kind of modification).
    /// </summary>
    [DataContract]
    public class TChangeInfo
    {
        public TChangeInfo(Guid subscriptionID, ulong notifyID, long notifyCount, int entityID, DateTime changed, bool deleted, bool created)
        {
            SubscriptionID = subscriptionID;
            NotifyID = notifyID;
            NotifyCount = notifyCount;
            EntityID = entityID;
            Changed = changed;
            Deleted = deleted;
            Created = created;
        }

        public TChangeInfo(Guid subscriptionID, ulong notifyID, long notifyCount, int entityID, DateTime changed, DataModification dataModification)
            : this(subscriptionID, notifyID, notifyCount, entityID, changed, dataModification == DataModification.Deleted, dataModification == DataModification.Created)
        {
            DataModification = dataModification;
        }

        [DataMember] public Guid SubscriptionID { get; set; }
        [DataMember] public ulong NotifyID { get; set; }
        [DataMember] public long NotifyCount { get; set; }
        [DataMember] public int EntityID { get; set; }
        [DataMember] public DateTime Changed { get; set; }
        [DataMember] public bool Deleted { get; set; }
        [DataMember] public bool Created { get; set; }
        [DataMember] public DataModification DataModification { get; set; }
    }
}
