/*
 * Defines the data-contract items that sites exchange to mirror each other's sites, users, groups,
 * signal relations, user e-mail addresses, avatars and deleted users. Each row constructor copies
 * one row of a DataSetSyncManager table into public serializable fields, mapping null columns to
 * null or 0 and keeping only the numbers the link shares. SyncItem adds the site ID and timestamp.
 * The KnownType and XmlInclude attributes let the DataContract and XML serializers accept the
 * Update and Deleted subtypes where a base type is declared. XmlSerializer needs the parameterless
 * constructors.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using SWConfigDataLib.Datamanager.Sync;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>A PBX site as the sync messages between sites describe it.</summary>
    [DataContract, KnownType(typeof(UpdateSyncServerItem)), XmlInclude(typeof(UpdateSyncServerItem))]
    public class SyncServerItem : SyncItem
    {
        public SyncServerItem() { }

        /// <summary>
        /// Fills only the site fields; m_gSiteID is not set here.
        /// </summary>
        public SyncServerItem(DataSetSyncManager.ConnectedSitesRow site)
        {
            IpPbxSiteID = site.SiteGUID;
            SipRealm = site.SIPRealm;
            MasterServer = site.MasterServer;
            StandbyServer = site.StandbyServer;
            // The optional instance columns are tested first, so their accessors are read only
            // when the column holds a value and a null column becomes a null field.
            InstanceId = site.IsInstanceIdNull() ? null : site.InstanceId;
            InstanceIdSignature = site.IsInstanceIdSignatureNull() ? null : site.InstanceIdSignature;
        }

        [DataMember] public Guid IpPbxSiteID;
        [DataMember] public string SipRealm;
        [DataMember] public string MasterServer;
        [DataMember] public string StandbyServer;
        [DataMember] public string InstanceId;
        [DataMember] public byte[] InstanceIdSignature;
    }

    /// <summary>A local user sent to other sites, with the numbers the link shares.</summary>
    [DataContract, KnownType(typeof(UpdateSyncUserItem)), XmlInclude(typeof(UpdateSyncUserItem))]
    public class SyncUserItem : SyncItem
    {
        public SyncUserItem() { }

        /// <summary>
        /// The flags choose which numbers leave this site: internalNumbers for numbers marked
        /// internal, publicNumbers for all others.
        /// </summary>
        public SyncUserItem(Guid siteID, DataSetSyncManager.LocalUserListRow user, bool internalNumbers, bool publicNumbers)
        {
            m_gSiteID = siteID;
            UserID = user.UserID;
            Name = user.Name;
            Comment = user.IsNull("Comment") ? null : user.Comment;
            EMailAddr = user.IsNull("EMailAddr") ? null : user.EMailAddr;
            // A null login device type becomes 0, which is LoginDeviceType.Default.
            LoginDeviceType = user.IsNull("LoginDeviceType") ? 0 : user.LoginDeviceType;
            ChatUserId = user.IsNull("ChatUserId") ? null : user.ChatUserId;
            // Each number is tested against the flag for its own kind; with internalNumbers true
            // and publicNumbers false, only internal numbers stay.
            var numbers = user.GetLocalUserNumberListRows().Where(n => n.IsInternal ? internalNumbers : publicNumbers).ToList();
            // Each kept number lands in exactly one array: any hidden number goes to HiddenNumbers
            // whatever its fax flag, a visible fax number to FaxNumbers, and the rest to Numbers;
            // a hidden fax number therefore appears only in HiddenNumbers.
            Numbers = numbers.Where(n => !n.Hide && !n.IsFaxNumber).Select(n => n.Number).ToArray();
            HiddenNumbers = numbers.Where(n => n.Hide).Select(n => n.Number).ToArray();
            FaxNumbers = numbers.Where(n => !n.Hide && n.IsFaxNumber).Select(n => n.Number).ToArray();
        }

        [DataMember] public int UserID;
        [DataMember] public string Name;
        [DataMember] public string Comment;
        [DataMember] public string EMailAddr;
        [DataMember] public int LoginDeviceType;
        [DataMember] public string ChatUserId;
        /// <summary>
        /// The empty-array defaults mean an item made with the parameterless constructor has no
        /// null number lists.
        /// </summary>
        [DataMember] public string[] Numbers = new string[0];
        [DataMember] public string[] HiddenNumbers = new string[0];
        [DataMember] public string[] FaxNumbers = new string[0];
    }

    /// <summary>A local group sent to other sites, with its members and the numbers the link shares.</summary>
    [DataContract, KnownType(typeof(UpdateSyncGroupItem)), XmlInclude(typeof(UpdateSyncGroupItem))]
    public class SyncGroupItem : SyncItem
    {
        public SyncGroupItem() { }

        public SyncGroupItem(Guid siteID, DataSetSyncManager.LocalGroupListRow group, bool internalNumbers, bool publicNumbers)
        {
            m_gSiteID = siteID;
            GroupID = group.GroupID;
            Name = group.Name;
            // The group's Comment column is sent as Description.
            Description = group.IsNull("Comment") ? null : group.Comment;
            var numbers = group.GetLocalGroupNumberListRows().Where(n => n.IsInternal ? internalNumbers : publicNumbers).ToList();
            // Groups have no fax split: numbers are only divided into visible and hidden.
            Numbers = numbers.Where(n => !n.Hide).Select(n => n.Number).ToArray();
            HiddenNumbers = numbers.Where(n => n.Hide).Select(n => n.Number).ToArray();
            // Members carries the UserIDs from the group's membership rows, not user items.
            Members = group.GetMembershipRows().Select(m => m.UserID).ToArray();
        }

        [DataMember] public int GroupID;
        [DataMember] public string Name;
        [DataMember] public string Description;
        [DataMember] public string[] Numbers = new string[0];
        [DataMember] public string[] HiddenNumbers = new string[0];
        [DataMember] public int[] Members = new int[0];
    }

    /// <summary>A signal relation between a user or group of one site and one of another, by global site IDs.</summary>
    [DataContract, KnownType(typeof(UpdateSyncRelationItem)), XmlInclude(typeof(UpdateSyncRelationItem))]
    public class SyncRelationItem : SyncItem
    {
        public SyncRelationItem() { }

        /// <summary>
        /// The site IDs are passed in, not read from the relation row, so the caller decides which
        /// sites are sender and receiver.
        /// </summary>
        public SyncRelationItem(DataSetSyncManager.SignalRelationsRow relation, Guid senderSiteID, Guid receiverSiteID)
        {
            gGlobalID = relation.GlobalID;
            gSenderSiteID = senderSiteID;
            gReceiverSiteID = receiverSiteID;
            eType = relation.Type;
            // A relation whose UserId is null is taken as a group relation; with UserId null and
            // GroupId 7 the sender becomes DMOwnerkGroup with ID 7.
            eSenderType = relation.IsUserIdNull() ? OwnerType.DMOwnerkGroup : OwnerType.DMOwnerkUser;
            iSenderID = relation.IsUserIdNull() ? relation.GroupId : relation.UserId;
            // The receiver follows the same rule through the SignalTo columns.
            eReceiverType = relation.IsSignalToUserIdNull() ? OwnerType.DMOwnerkGroup : OwnerType.DMOwnerkUser;
            iReceiverID = relation.IsSignalToUserIdNull() ? relation.SignalToGroupId : relation.SignalToUserId;
        }

        [DataMember] public Guid gGlobalID;
        [DataMember] public Guid gSenderSiteID;
        [DataMember] public Guid gReceiverSiteID;
        /// <summary>
        /// The relation's Type is sent as a plain int.
        /// </summary>
        [DataMember] public int eType;
        [DataMember] public OwnerType eSenderType;
        [DataMember] public int iSenderID;
        [DataMember] public OwnerType eReceiverType;
        [DataMember] public int iReceiverID;
    }

    /// <summary>An e-mail address of a local user sent to other sites.</summary>
    [DataContract]
    public class SyncUserEmailAddress : SyncItem
    {
        public SyncUserEmailAddress() { }

        public SyncUserEmailAddress(Guid siteID, DataSetSyncManager.LocalUserEmailAddressListRow address)
        {
            m_gSiteID = siteID;
            UserID = address.UserID;
            Address = address.Address;
            // The address row's Type column is sent as AddressType.
            AddressType = address.Type;
        }

        [DataMember] public int UserID;
        [DataMember] public string Address;
        [DataMember] public short AddressType;
    }
}

namespace SWConfigDataLib.Datamanager.Sync
{
    /// <summary>The avatar bitmap of a local user sent to other sites.</summary>
    [DataContract]
    public class SyncAvatarBitmap
    {
        public SyncAvatarBitmap() { }

        /// <summary>
        /// Stores the array passed in, not a copy, and carries no site ID because this class does
        /// not derive from SyncItem.
        /// </summary>
        public SyncAvatarBitmap(int userID, byte[] bitmap, DateTime lastModification, string extension, int originalSize)
        {
            m_iUserID = userID;
            m_aBitmap = bitmap;
            m_dLastModification = lastModification;
            m_sExtension = extension;
            m_iOrigSize = originalSize;
        }

        [DataMember] public int m_iUserID;
        [DataMember] public byte[] m_aBitmap;
        [DataMember] public DateTime m_dLastModification;
        [DataMember] public string m_sExtension;
        /// <summary>
        /// The size the caller gives for the original image, kept apart from the length of
        /// m_aBitmap.
        /// </summary>
        [DataMember] public int m_iOrigSize;
    }

    /// <summary>An item of a site in a sync message: the site it belongs to and when it changed.</summary>
    [DataContract]
    [KnownType(typeof(SyncUserItem)), KnownType(typeof(SyncGroupItem)), KnownType(typeof(SyncServerItem)), KnownType(typeof(SyncRelationItem)), KnownType(typeof(SyncUserEmailAddress)), KnownType(typeof(DeletedSyncUserItem))]
    [XmlInclude(typeof(SyncUserItem)), XmlInclude(typeof(SyncGroupItem)), XmlInclude(typeof(SyncServerItem)), XmlInclude(typeof(SyncRelationItem)), XmlInclude(typeof(SyncUserEmailAddress)), XmlInclude(typeof(DeletedSyncUserItem))]
    public class SyncItem
    {
        /// <summary>
        /// The site the item belongs to; the row constructors of users, groups and e-mail addresses
        /// set it from their siteID argument.
        /// </summary>
        [DataMember] public Guid m_gSiteID;
        /// <summary>
        /// None of the constructors here set the timestamp, so it stays 0 unless assigned
        /// afterwards.
        /// </summary>
        [DataMember] public long m_lTimestamp;
    }

    /// <summary>A changed user of a site.</summary>
    [DataContract]
    public class UpdateSyncUserItem : SyncUserItem
    {
    }

    /// <summary>A changed group of a site.</summary>
    [DataContract]
    public class UpdateSyncGroupItem : SyncGroupItem
    {
    }

    /// <summary>A changed site.</summary>
    [DataContract]
    public class UpdateSyncServerItem : SyncServerItem
    {
    }

    /// <summary>A changed signal relation.</summary>
    [DataContract]
    public class UpdateSyncRelationItem : SyncRelationItem
    {
    }

    /// <summary>A user deleted at a site.</summary>
    [DataContract]
    public class DeletedSyncUserItem : SyncItem
    {
        /// <summary>
        /// A deletion carries only the user's ID; the site comes from the inherited m_gSiteID.
        /// </summary>
        [DataMember] public int m_iUserID;
    }
}
