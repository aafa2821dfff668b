using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

using SWConfigDataLib.Datamanager.Sync;

namespace RenviLix.Server.SyncManager
{
    /// <summary>
    /// Collects sync items per home site for one destination site, keeping only the newest version
    /// of each group, user and server item.
    /// </summary>
    public class SyncUpdateSiteManager
    {
        private int m_iDestinationSiteID;
        // Dictionary of collections with updated users based on the Site they belong. The dictionary key is the site ID of the home site of the user.
        private Dictionary<Guid, Dictionary<int, UpdateSyncUserItem>> m_UpdatedUsers;
        // Dictionary of collections with deleted users based on the Site they belong. The dictionary key is the site ID of the home site of the user.
        private Dictionary<Guid, Dictionary<int, DeletedSyncUserItem>> m_DeletedUsers;
        // Dictionary of collections with updated groups based on the Site they belong. The dictionary key is the site ID of the home site of the group.
        private Dictionary<Guid, Dictionary<int, UpdateSyncGroupItem>> m_UpdatedGroups;
        // Dictionary of collections with updated relations (number and call handlings) based on the Site they belong. 
        // The dictionary key is the site ID of the home site of the user the relation belongs to.
        private Dictionary<Guid, Dictionary<int, UpdateSyncRelationItem>> m_UpdatedRelations;
        // Dictionary of updated IP-PBX Server configurations based on their site IDs.
        private Dictionary<Guid, UpdateSyncServerItem> m_UpdatedServerItems;

        public SyncUpdateSiteManager(int iSiteID)
        {
            // Only stored here. None of the methods shown read it.
            m_iDestinationSiteID = iSiteID;
            // Initial capacities are only sizing hints. The per-site inner dictionaries are
            // created lazily when the first item for that site arrives.
            m_UpdatedGroups = new Dictionary<Guid, Dictionary<int, UpdateSyncGroupItem>>(10);
            m_UpdatedUsers = new Dictionary<Guid, Dictionary<int, UpdateSyncUserItem>>(10);
            m_DeletedUsers = new Dictionary<Guid, Dictionary<int, DeletedSyncUserItem>>(10);
            m_UpdatedRelations = new Dictionary<Guid, Dictionary<int, UpdateSyncRelationItem>>(10);
            m_UpdatedServerItems = new Dictionary<Guid, UpdateSyncServerItem>(10);
        }

        #region Private functions

        /// <summary>
        /// Adds a new or Extracts the latest version of an updated group.
        /// </summary>
        /// <param name="item">The updated group</param>
        private void _AddUpdateItem(UpdateSyncGroupItem item)
        {
            // Check if a cluster site already contained in the dictionary, otherwise create a new entry.
            if (!m_UpdatedGroups.ContainsKey(item.m_gSiteID))
                m_UpdatedGroups.Add(item.m_gSiteID, new Dictionary<int, UpdateSyncGroupItem>(100));

            // Check if collection for the cluster already contains an updated version of the item.
            if (m_UpdatedGroups[item.m_gSiteID].ContainsKey(item.GroupID))
            {
                // Update new version if it is newer than the currently stored version.
                if (m_UpdatedGroups[item.m_gSiteID][item.GroupID].m_lTimestamp < item.m_lTimestamp)
                    m_UpdatedGroups[item.m_gSiteID][item.GroupID] = item;
            }
            else
            {
                // Add new updated item.
                m_UpdatedGroups[item.m_gSiteID].Add(item.GroupID, item);
            }
        }

        /// <summary>
        /// Adds a new or updates an existing user item.
        /// </summary>
        /// <param name="item">The updated user</param>
        private void _AddUpdateItem(UpdateSyncUserItem item)
        {
            // Creates the per-site collection the first time a user from that home site is added.
            if (!m_UpdatedUsers.ContainsKey(item.m_gSiteID))
                m_UpdatedUsers.Add(item.m_gSiteID, new Dictionary<int, UpdateSyncUserItem>(100));

            // Users are keyed by UserID within their home site. The same UserID under two
            // different site GUIDs is kept as two entries.
            if (m_UpdatedUsers[item.m_gSiteID].ContainsKey(item.UserID))
            {
                // A strictly newer timestamp replaces the stored item. With an equal or older
                // timestamp the item already stored is kept, so the first one added wins ties.
                if (m_UpdatedUsers[item.m_gSiteID][item.UserID].m_lTimestamp < item.m_lTimestamp)
                    m_UpdatedUsers[item.m_gSiteID][item.UserID] = item;
            }
            else
            {
                // This is the first version of this user for this site.
                m_UpdatedUsers[item.m_gSiteID].Add(item.UserID, item);
            }
        }

        /// <summary>
        /// Adds a new or Extracts the latest version of a deleted user.
        /// </summary>
        /// <param name="item">The deleted user</param>
        private void _AddUpdateItem(DeletedSyncUserItem item)
        {
            // Check if a cluster site already contained in the dictionary, otherwise create a new entry.
            if (!m_DeletedUsers.ContainsKey(item.m_gSiteID))
            {
                // The initial capacity of 20 is smaller than the 100 used for updates, since fewer
                // deletions per batch are expected.
                m_DeletedUsers.Add(item.m_gSiteID, new Dictionary<int, DeletedSyncUserItem>(20));
            }

            // As with the update collections, a strictly newer timestamp replaces the stored item.
            if (m_DeletedUsers[item.m_gSiteID].ContainsKey(item.m_iUserID))
            {
                if (m_DeletedUsers[item.m_gSiteID][item.m_iUserID].m_lTimestamp < item.m_lTimestamp)
                    m_DeletedUsers[item.m_gSiteID][item.m_iUserID] = item;
            }
            else
            {
                m_DeletedUsers[item.m_gSiteID].Add(item.m_iUserID, item);
            }
        }

        /// <summary>
        /// Adds a new or Extracts the latest version of updated IP-PBX Server item.
        /// </summary>
        /// <param name="item">The IP-PBX Server item</param>
        private void _AddUpdateItem(UpdateSyncServerItem item)
        {
            // Server items are keyed only by site, so each site holds at most one server
            // configuration.
            if (m_UpdatedServerItems.ContainsKey(item.IpPbxSiteID))
            {
                // The newer timestamp wins, and on equal timestamps the stored item stays,
                // matching the user and group rules.
                if (m_UpdatedServerItems[item.IpPbxSiteID].m_lTimestamp < item.m_lTimestamp)
                    m_UpdatedServerItems[item.IpPbxSiteID] = item;
            }
            else
            {
                m_UpdatedServerItems.Add(item.IpPbxSiteID, item);
            }
        }
        #endregion

        #region Internal

        /// <summary>
        /// Dispatches a sync item to the matching typed store. Any other type throws
        /// ArgumentException.
        /// </summary>
        internal void AddUpdateItem(SyncItem item)
        {
            if (item is UpdateSyncGroupItem)
            {
                _AddUpdateItem((UpdateSyncGroupItem)item);
            }
            else if (item is DeletedSyncUserItem)
            {
                // This is tested before UpdateSyncUserItem, so an item that is both types is
                // treated as a deletion.
                _AddUpdateItem((DeletedSyncUserItem)item);
            }
            else if (item is UpdateSyncUserItem)
            {
                _AddUpdateItem((UpdateSyncUserItem)item);
            }
            else if (item is UpdateSyncServerItem)
            {
                _AddUpdateItem((UpdateSyncServerItem)item);
            }
            else
            {
                // A null item also reaches this branch, because "is" is false for null.
                throw new ArgumentException("Type of sync item not one of the supported update items");
            }
        }

        /// <summary>
        /// Returns deleted users, then updated users, then updated groups, grouped site by site.
        /// Every site with deleted users, updated users or updated groups is visited. Server items
        /// are never returned here.
        /// </summary>
        internal List<SyncItem> GetAllItems(bool bClear)
        {
            // This is only a capacity estimate. For example, 2 sites with deletions and 3 with
            // group updates gives (2 + 3) * 20 = 100 slots. The list grows past that if needed.
            List<SyncItem> items = new List<SyncItem>((m_DeletedUsers.Count + m_UpdatedGroups.Count) * 20);

            foreach (Guid key in m_DeletedUsers.Keys.Union(m_UpdatedUsers.Keys).Union(m_UpdatedGroups.Keys).ToList())
            {
                if (m_DeletedUsers.ContainsKey(key))
                {
                    foreach (DeletedSyncUserItem delItem in m_DeletedUsers[key].Values)
                    {
                        items.Add(delItem);
                    }
                }
                if (m_UpdatedUsers.ContainsKey(key))
                {
                    foreach (UpdateSyncUserItem updUserItem in m_UpdatedUsers[key].Values)
                    {
                        items.Add(updUserItem);
                    }
                }
                if (m_UpdatedGroups.ContainsKey(key))
                {
                    foreach (UpdateSyncGroupItem updGroupItem in m_UpdatedGroups[key].Values)
                    {
                        items.Add(updGroupItem);
                    }
                }

                // Clearing empties the inner collections but keeps the site keys. A visited site
                // therefore stays in the loop on later calls even when it is empty.
                if (bClear)
                {
                    // Clearing here is safe because only the inner dictionaries change, not the
                    // key collection being enumerated.
                    if (m_DeletedUsers.ContainsKey(key))
                        m_DeletedUsers[key].Clear();
                    if (m_UpdatedUsers.ContainsKey(key))
                        m_UpdatedUsers[key].Clear();
                    if (m_UpdatedGroups.ContainsKey(key))
                        m_UpdatedGroups[key].Clear();
                }
            }
            return items;
        }
        #endregion
    }
}
