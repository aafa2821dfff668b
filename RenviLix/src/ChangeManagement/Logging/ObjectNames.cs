namespace RenviLix.ChangeManagement.Logging
{
	using IpPbx.Configuration.Model.Info;
	using IpPbxCDSSharedServiceLib.CommonModules;
	using System;
	using System.Collections.Concurrent;
	using SWConfigDataLib.Datamanager;
	using SWConfigDataSharedLib.Tracing;
	using RenviLix.Server.SyncManager;

    /// <summary>
    /// Singleton that holds object names for non-old-style (v2.9.x.) servers
    /// Release v3.x. of Administration Server opened up an avenue to increase the capability of CDS
    /// by supporting NW with not one but 'X' number of external servers. That reqires to have some
    /// funcitonality changed, among other functions the change log of the Administration Server.
    /// Up to this point the Administration Server used to let the user know when something changed
    /// in the user, group etc configuration by saying not onlt what was the OLD value and what
    /// is the NEW value but what exactly has CAHANGED i.e. now the user's name has 'DiffName' instead
    /// of 'OldName'. When there are 'X' number of external servers the change log may lack essential
    /// information about the user, group or site and the Administration Server will turn to the Singleton.
    /// The Singleton queries the database only once and caches user, group and site names.
    /// </summary>
    public class ObjectNames
    {
        /// <summary>
        /// Cache to hold the user, group and site names
        /// </summary>
        ConcurrentDictionary<QualilifiedEntityID, string> idMap;

        /// <summary>
        /// This is set before loading starts. A failed load is therefore never retried, and
        /// concurrent callers do not wait for it to finish.
        /// </summary>
        private bool loadAllDone;

        /// <summary>
        /// constructor of the singleton 
        /// </summary>
        private ObjectNames()
        { 
            // The concurrent dictionary lets the static add and get methods run from several
            // threads without a lock.
            this.idMap = new ConcurrentDictionary<QualilifiedEntityID, string>();
        }
        
        /// <summary>
        /// class trace, used because exceptions are not expected to be thrown but support 
        /// posibility to check intrgothy of this process
        /// </summary>
        private static STraceInfo ClassTrace =
            new STraceInfo( TraceModules.SERVICE, typeof(ObjectNames) );

        /// <summary>
        /// Single, static instance (defines Singleton paradigm)
        /// </summary>
        private static ObjectNames singleton =
            new ObjectNames();

        /// <summary>
        /// Trigger an 'old' database query to reduce number of calls to the database
        /// </summary>
        /// <remarks>
        /// Database contains only users and groups that are currently under Admninistration
        /// Server supervision. The users and groups that were previously under supervision but
        /// are not any more will not have their names allready collected in the database when
        /// Administration Server queries it. Singleton provides cached access to that information.
        /// </remarks>
        public static void LoadAllNames()
        {
            // Being set first, this stops another caller on the same path from starting a second
            // full load.
            singleton.loadAllDone = true;

            DMSyncManager dmsm = new DMSyncManager();
            DataSetSyncManager dssm = new DataSetSyncManager();

            // The connected sites must be filled before the global lists, so the site rows below
            // are present.
            dmsm.fillDataSetWithConnectedSites(dssm, 0, false, false, false);
            dmsm.FillDataSetWithGlobalLists(dssm, false);

            foreach (DataSetSyncManager.GlobalUserListRow row in dssm.GlobalUserList)
            {
                QualilifiedEntityID userID =
                    new QualilifiedEntityID(row.SiteID, row.UserID, QualilifiedEntityType.USER_ACCOUNT);

                // The indexer overwrites, so database names replace any name cached earlier
                // through AddUserName.
                singleton.idMap[userID] = row.Name;
            }

            foreach (DataSetSyncManager.GlobalGroupListRow row in dssm.GlobalGroupList)
            {
                QualilifiedEntityID groupID =
                    new QualilifiedEntityID(row.SiteID, row.GroupID, QualilifiedEntityType.GROUP);

                singleton.idMap[groupID] = row.Name;
            }

            foreach (DataSetSyncManager.ConnectedSitesRow row in dssm.ConnectedSites)
            {
                QualilifiedEntityID siteID =
                    new QualilifiedEntityID(SyncManager.iSideID, row.ConnectedIpPbxID, QualilifiedEntityType.SITE);

                singleton.idMap[siteID] = row.MasterServer;
            }

            ClassTrace.Trace("LoadAllNames", "Done");
        }

        /// <summary>
        /// Initialization of the singleton, called when needed (on first 'get' call)
        /// </summary>
        private static void Initialize()
        {
            if (!singleton.loadAllDone)
            {
                LoadAllNames();
            }
        }

        /// <summary>
        /// Called when user is added to a new site. Caches the user name unless it is already known.
        /// </summary>
        /// <param name="userID">ID of the user.</param>
        /// <param name="name">Name of the user.</param>
        public static void AddUserName(int userID, string name)
        {
            // TryAdd keeps an existing name, so a user's first cached name wins. Groups do the
            // opposite.
            QualilifiedEntityID id =
                new QualilifiedEntityID(SyncManager.iSideID, userID, QualilifiedEntityType.USER_ACCOUNT);

            singleton.idMap.TryAdd(id, name);
        }

        /// <summary>
        /// Called for purposes of composing something like a change log, server returns the user name
        /// </summary>
        /// <param name="userID">ID of the user.</param>
        /// <returns>User name.</returns>
        public static string GetUserName(int userID)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(SyncManager.iSideID, userID, QualilifiedEntityType.USER_ACCOUNT);

            string result = string.Empty;
            // A cache miss triggers the full load at most once per process. Later misses fall
            // through without querying.
            if (!singleton.idMap.TryGetValue(id, out result))
            {
                // If not allready loaded we will try the expensive query
                Initialize();

                if (!singleton.idMap.TryGetValue(id, out result))
                {
                    // In the case if it wasn't loaded at the start we will return string for a raw i.e. not precise value
                    return String.Format("Id: {0}",userID);
                }
            }

            return result;
        }

        /// <summary>
        /// Called for purposes of composing something like a change log, server returns the user name
        /// </summary>
        /// <param name="iSiteID"> ID of the NW external site.</param>
        /// <param name="userID">ID of the user.</param>
        /// <returns>User name.</returns>
        public static string GetUserName(int iSiteID, int userID)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(iSiteID,
                userID,
                QualilifiedEntityType.USER_ACCOUNT);

            string result = string.Empty;

            if (!singleton.idMap.TryGetValue(id, out result))
            {
                Initialize();

                if (!singleton.idMap.TryGetValue(id, out result))
                {
                    // Unlike the single-argument overload, an unknown user here returns an empty
                    // string.
                    return string.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Called when group is added to a new site. Caches the group name, replacing a known one.
        /// </summary>
        /// <param name="groupID">ID of the group.</param>
        /// <param name="name">Name of the group.</param>
        public static void AddGroupName(int groupID, string name)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(SyncManager.iSideID, groupID,  QualilifiedEntityType.GROUP);

            // The indexer replaces any name already cached for this group.
            singleton.idMap[id] = name;
        }

        /// <summary>
        /// Called for purposes of composing something like a change log, server returns the group name
        /// </summary>
        /// <param name="groupID">ID of the group.</param>
        /// <returns>Group name.</returns>
        public static string GetGroupName(int groupID)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(SyncManager.iSideID, groupID, QualilifiedEntityType.GROUP);

            string result = string.Empty;
            if (!singleton.idMap.TryGetValue(id, out result))
            {
                // If not allready loaded we will try the expensive query
                Initialize();

                if (!singleton.idMap.TryGetValue(id, out result))
                {
                    return string.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Called for purposes of composing something like a change log, server returns the group name
        /// </summary>
        /// <param name="iSiteID"> ID of the NW external site.</param>
        /// <param name="groupID">ID of the group.</param>
        /// <returns> Group name.</returns>
        public static string GetGroupName(int iSiteID, int groupID)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(iSiteID, groupID, QualilifiedEntityType.GROUP);

            string result = string.Empty;

            if (!singleton.idMap.TryGetValue(id, out result))
            {
                Initialize();

                if (!singleton.idMap.TryGetValue(id, out result))
                {
                    return string.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Called purposes of composing something like a change log, server returns the external server's
        /// web site name and text
        /// </summary>
        /// <param name="iSiteID"> ID of the NW external site.</param>
        /// <returns>Site text, used to identify the external site during NW setup</returns>
        public static string GetSiteName(int iSiteID)
        {
            QualilifiedEntityID id =
                new QualilifiedEntityID(SyncManager.iSideID, iSiteID, QualilifiedEntityType.SITE);
            string result = string.Empty;

            // A cache miss triggers the full load at most once. An unknown site returns null through the out
            // parameter, not an empty string.
            if (!singleton.idMap.TryGetValue(id, out result))
            {
                Initialize();
                singleton.idMap.TryGetValue(id, out result);
            }

            return result;
        }

        /// <summary>
        /// This function probes both the old style database and the Singleton to retrieve the names
        /// of owner (either user or group as one object is always set or the other), signal (reception, alarm, restrict...)
        /// and value of signalization (to whom (user or group) do we (the 'owner') signalize value, or from whom (user or group) do we (the 'owner')
        /// receive the value)
        /// </summary>
        /// <param name="config"></param>
        /// <param name="owner"></param>
        /// <param name="item"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool GetNames(TSignalRelation config, out string owner, out string item, out string value)
        {
            owner = string.Empty;
            item = string.Empty;
            value = string.Empty;

            // If both a user and a group are set, the group name wins because it is assigned
            // second. The same applies to the signal target.
            if (config.UserId.HasValue)
            {
                owner = ObjectNames.GetUserName(config.SiteId, config.UserId.Value);
            }

            if (config.GroupId.HasValue)
            {
                owner = ObjectNames.GetGroupName(config.SiteId, config.GroupId.Value);
            }

            var signalType = (SignalType)config.Type;
            item = signalType.ToString();
            
            if (config.SignalToUserId.HasValue)
            {
                value = ObjectNames.GetUserName(config.SiteId, config.SignalToUserId.Value);
            }

            if (config.SignalToGroupId.HasValue)
            {
                value = ObjectNames.GetGroupName(config.SiteId, config.SignalToGroupId.Value);
            }

            // Returns true only when all three names resolved to non-empty text. The outputs are
            // filled in even when it returns false.
            return ! string.IsNullOrEmpty(owner) && ! string.IsNullOrEmpty(item) && ! string.IsNullOrEmpty(value);
        }
    }
}
