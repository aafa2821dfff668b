/*
 * Builds a named-pipe WCF client to a local facade and defines the serializable payloads that
 * carry directory data between sites: users, groups, e-mail addresses, signal relations and avatar
 * bitmaps. The full-sync payload is filled from a DataSetSyncManager snapshot. It tags each user,
 * group and address with SyncManager.gSideID and maps relation site IDs through
 * SyncManager.GetGlobalSiteID, so it reads static SyncManager state during construction. The
 * update payload only wraps an already prepared list of SyncItem changes in an array.
 */
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.Sync;
using SWConfigDataLib.Server.CSV;
using SWConfigDataLib.Server.Sync;
using RenviLix.WCFPresMgrCDSFacade;
using RenviLix.WCFPresMgrCDSFacade.IpPbxSrvService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using static SWConfigDataLib.Datamanager.DataSetSyncManager;

namespace RenviLix.Server.SyncManager
{
    class ConnectionFactory
    {
        /// <summary>
        /// Returns a new client on every call, bound to a fixed local pipe address. The receive
        /// limit is 134217728 bytes (128 MiB), and the string quota is raised to Int32.MaxValue so
        /// large string fields in sync payloads are not rejected by the reader.
        /// </summary>
        public static WCFCDSFacadeClient GetPresencePresMgrFacadeFromCDS()
        {
            var netOtherBiding = new NetNamedPipeBinding();
            netOtherBiding.MaxReceivedMessageSize = 134217728;
            netOtherBiding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;

            // string.Format with no arguments returns the text unchanged, so this is a constant
            // address.
            string hostOther = string.Format("net.pipe://localhost/IpPbxSrv/WCFCDSFacadeImpl");
            var factoryOther = new WCFCDSFacadeClient(netOtherBiding, new System.ServiceModel.EndpointAddress(hostOther));

            // Adjusts the operation behaviors on the returned client's endpoint, before any call
            // is made through it.
            ConfigureClientEndPoint(factoryOther.Endpoint);
            return factoryOther;
        }

        /// <summary>
        /// Raises MaxItemsInObjectGraph on every operation that uses the DataContractSerializer, so
        /// payloads holding many array elements can be serialized. Operations without that behavior
        /// are left as they are.
        /// </summary>
        private static void ConfigureClientEndPoint(ServiceEndpoint endPoint)
        {
            foreach (OperationDescription op in endPoint.Contract.Operations)
            {
                var dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                }
            }
        }
    }

    /// <summary>
    /// DataContract type whose public fields are all serialized; both payload classes travel over
    /// the WCF facade.
    /// </summary>
    [DataContract]
    public class FullSyncMessagePayLoad
    {
        [DataMember]
        public SyncUserItem[] UserItems;
        [DataMember]
        public SyncGroupItem[] GroupItems;
        [DataMember]
        public SyncRelationItem[] RelationItems;
        [DataMember]
        public Guid[] RemovedRelationItems;
        [DataMember]
        public SyncAvatarBitmap[] AvatarBitmaps;
        /// <summary>
        /// Tells the receiver whether AvatarBitmaps was filled. When false, AvatarBitmaps is null.
        /// </summary>
        [DataMember]
        public bool m_bIncludeBitmaps;
        [DataMember]
        public SyncUserEmailAddress[] UserEmailAddresses;

        /// <summary>
        /// Leaves every array empty rather than null, except AvatarBitmaps, which stays null.
        /// </summary>
        public FullSyncMessagePayLoad()
        {
            UserItems = new SyncUserItem[0];
            GroupItems = new SyncGroupItem[0];
            RelationItems = new SyncRelationItem[0];
            UserEmailAddresses = new SyncUserEmailAddress[0];
            RemovedRelationItems = new Guid[0];
            m_bIncludeBitmaps = false;
        }

        /// <summary>
        /// Snapshot constructor. bInternalNumbers and bPublicNumbers are passed to each user and
        /// group item. The lists are pre-sized from the table row counts; the relation list can end
        /// up smaller because of the site filter below.
        /// </summary>
        internal FullSyncMessagePayLoad(DataSetSyncManager ds, bool bInternalNumbers, bool bPublicNumbers, bool bIncludeBitmaps)
        {
            List<SyncGroupItem> groupItems = new List<SyncGroupItem>(ds.LocalGroupList.Count);
            List<SyncUserItem> userItems = new List<SyncUserItem>(ds.LocalUserList.Count);
            List<SyncRelationItem> relationItems = new List<SyncRelationItem>(ds.SignalRelations.Count);
            List<SyncUserEmailAddress> userEmailAddresses = new List<SyncUserEmailAddress>(ds.LocalUserEmailAddressList.Count);

            RemovedRelationItems = SyncManager.GetRemovedSignalRelationEntries();
            foreach (LocalUserListRow entry in ds.LocalUserList)
            {
                SyncUserItem item = new SyncUserItem(SyncManager.gSideID, entry, bInternalNumbers, bPublicNumbers);
                userItems.Add(item);
            }
            foreach (LocalGroupListRow entry in ds.LocalGroupList)
            {
                SyncGroupItem item = new SyncGroupItem(SyncManager.gSideID, entry, bInternalNumbers, bPublicNumbers);
                groupItems.Add(item);
            }
            foreach (LocalUserEmailAddressListRow entry in ds.LocalUserEmailAddressList)
            {
                SyncUserEmailAddress item = new SyncUserEmailAddress(SyncManager.gSideID, entry);
                userEmailAddresses.Add(item);
            }
            foreach (SignalRelationsRow entry in ds.SignalRelations)
            {
                // Relations without a GlobalID are skipped.
                if (entry.IsGlobalIDNull() == false)
                {
                    // Keeps a relation only if at least one end lies on another site. For example,
                    // SiteId = iSideID and SignalToSiteId = iSideID is dropped, but SignalToSiteId
                    // set to any other site is kept.
                    if (entry.SiteId != SyncManager.iSideID || entry.SignalToSiteId != SyncManager.iSideID)
                    {
                        // Local site IDs are converted to global site IDs so the receiving site
                        // can resolve both ends.
                        SyncRelationItem item = new SyncRelationItem(entry, SyncManager.GetGlobalSiteID(entry.SiteId), SyncManager.GetGlobalSiteID(entry.SignalToSiteId));
                        relationItems.Add(item);
                    }
                }
            }
            UserItems = userItems.ToArray();
            GroupItems = groupItems.ToArray();
            RelationItems = relationItems.ToArray();
            UserEmailAddresses = userEmailAddresses.ToArray();

            if (bIncludeBitmaps)
            {
                // Bitmaps are fetched from AvatarBitmapManager, not from the data set, and are
                // sent only when requested.
                AvatarBitmaps = AvatarBitmapManager.GetAvatarBitmaps().ToArray();
            }
            else
            {
                AvatarBitmaps = null;
            }
            m_bIncludeBitmaps = bIncludeBitmaps;
            RemovedRelationItems = SyncManager.GetRemovedSignalRelationEntries();
        }

        /// <summary>
        /// Puts the given update items first, then appends a full snapshot of the data set, with
        /// both number flags set to true for every user and group.
        /// </summary>
        internal FullSyncMessagePayLoad(DataSetSyncManager ds, List<SyncItem> updatedItems, bool bIncludeBitmaps)
        {
            List<SyncGroupItem> groupItems = new List<SyncGroupItem>(ds.LocalGroupList.Count);
            List<SyncUserItem> userItems = new List<SyncUserItem>(ds.LocalUserList.Count);
            List<SyncRelationItem> relationItems = new List<SyncRelationItem>(ds.SignalRelations.Count);
            List<SyncUserEmailAddress> userEmailAddresses = new List<SyncUserEmailAddress>(ds.LocalUserEmailAddressList.Count);

            foreach (SyncItem itr in updatedItems)
            {
                // UpdateSyncUserItem is added to the SyncUserItem list, so it is a SyncUserItem
                // subtype. SyncItem types other than the two user and group updates are ignored
                // here.
                if (itr is UpdateSyncUserItem)
                {
                    UpdateSyncUserItem item = (UpdateSyncUserItem)itr;
                    userItems.Add(item);
                }
                if (itr is UpdateSyncGroupItem)
                {
                    UpdateSyncGroupItem item = (UpdateSyncGroupItem)itr;
                    groupItems.Add(item);
                }
                // A deleted user has no place in UserItems; the snapshot below leaves it out.
            }

            foreach (LocalUserListRow entry in ds.LocalUserList)
            {
                SyncUserItem item = new SyncUserItem(SyncManager.gSideID, entry, true, true);
                userItems.Add(item);
            }
            foreach (LocalGroupListRow entry in ds.LocalGroupList)
            {
                SyncGroupItem item = new SyncGroupItem(SyncManager.gSideID, entry, true, true);
                groupItems.Add(item);
            }
            foreach (LocalUserEmailAddressListRow entry in ds.LocalUserEmailAddressList)
            {
                SyncUserEmailAddress item = new SyncUserEmailAddress(SyncManager.gSideID, entry);
                userEmailAddresses.Add(item);
            }
            foreach (SignalRelationsRow entry in ds.SignalRelations)
            {
                // Unlike the snapshot constructor, this one keeps every relation that has a
                // GlobalID, including those whose ends are both on this site.
                if (entry.IsGlobalIDNull() == false)
                {
                    SyncRelationItem item = new SyncRelationItem(entry, SyncManager.GetGlobalSiteID(entry.SiteId), SyncManager.GetGlobalSiteID(entry.SignalToSiteId));
                    relationItems.Add(item);
                }
            }
            UserItems = userItems.ToArray();
            GroupItems = groupItems.ToArray();
            RelationItems = relationItems.ToArray();
            UserEmailAddresses = userEmailAddresses.ToArray();
            if (bIncludeBitmaps)
            {
                AvatarBitmaps = AvatarBitmapManager.GetAvatarBitmaps().ToArray();
            }
            else
            {
                AvatarBitmaps = null;
            }
            m_bIncludeBitmaps = bIncludeBitmaps;
        }
    }

    /// <summary>
    /// Carries only incremental changes, as a polymorphic SyncItem array.
    /// </summary>
    [DataContract]
    public class UpdateSyncMessagePayLoad
    {
        [DataMember]
        public SyncItem[] UpdateItems;

        /// <summary>
        /// Leaves UpdateItems null.
        /// </summary>
        public UpdateSyncMessagePayLoad()
        {
        }

        internal UpdateSyncMessagePayLoad(List<SyncItem> UpdateList)
        {
            // ToArray copies the list, so later changes to the caller's list do not alter this
            // payload.
            UpdateItems = UpdateList.ToArray();
        }
    }
}
