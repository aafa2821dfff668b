using System.Collections.Generic;
using System.Data;
using System.Linq;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// The sites a PBX syncs with (ConnectedSites, one of them the local site) with the ports that link
    /// them (SyncPorts), the users, groups and numbers other sites sent (External*), the signal relations
    /// across sites, and the local and global lists of names and numbers the sync compares against.
    /// </summary>
    public class DMSyncManager : DMBase
    {
        private const string LocalSite = "(SELECT MIN([ConnectedIpPbxID]) FROM [ConnectedSites] WHERE [IsLocalSite] = 1)";

        public DMSyncManager() { }

        public DMSyncManager(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>All sites with the items other sites sent and the signal relations.</summary>
        public void fillDataSetWithConnectedSites(DataSetSyncManager ds) => fillDataSetWithConnectedSites(ds, 0, true, false, true);

        /// <summary>
        /// The site (all sites for 0) and, when asked, the users, groups, memberships, numbers and e-mail
        /// addresses it sent, its sync ports, and the signal relations with an end at it.
        /// </summary>
        public void fillDataSetWithConnectedSites(DataSetSyncManager ds, int siteID, bool externalItems, bool syncPorts, bool signalRelations)
        {
            string site = siteID == 0 ? null : "[ConnectedIpPbxID] = @p0";
            FillWhere(ds.ConnectedSites, site, siteID);
            if (externalItems)
                foreach (DataTable table in new DataTable[] { ds.ExternalUsers, ds.ExternalGroup, ds.ExternalMembership, ds.ExternalNumbers, ds.ExternalUserEmailAddresses })
                    FillWhere(table, site, siteID);
            if (syncPorts)
                FillWhere(ds.SyncPorts, site, siteID);
            if (signalRelations)
                FillWhere(ds.SignalRelations, siteID == 0 ? null : "[SiteId] = @p0 OR [SignalToSiteId] = @p0", siteID);
        }

        public void fillDataSetWithConnectedSitesAndSyncPorts(DataSetSyncManager ds) => fillDataSetWithConnectedSitesAndSyncPorts(ds, false);

        /// <summary>All sites with their sync ports, after clearing those tables when asked.</summary>
        public void fillDataSetWithConnectedSitesAndSyncPorts(DataSetSyncManager ds, bool clear)
        {
            if (clear)
            {
                ds.SyncPorts.Clear();
                ds.ConnectedSites.Clear();
            }
            fillDataSetWithConnectedSites(ds, 0, false, true, false);
        }

        /// <summary>The sync ports with the link settings of their port (connection type, bundle type, sync data, enabled).</summary>
        public void fillDataSetWithConnectedSitesAndSyncPortsView(DataSetSyncManager ds, bool clear)
        {
            if (clear)
                ds.SyncPortsView.Clear();
            FillWhere(ds.ConnectedSites, null);
            Fill(ds.SyncPortsView, "SELECT s.[PortID], s.[ConnectedIpPbxID], s.[Hops], s.[Timestamp], s.[RoutingIpPbxID], s.[CallbackIpAddress], "
                + "p.[SiteConnectionType], b.[PortBundleType], p.[SyncDataType], p.[Enabled] FROM [SyncPorts] s "
                + "JOIN [Port] p ON p.[PortID] = s.[PortID] JOIN [PortBundle] b ON b.[PortBundleID] = p.[PortBundleID]");
        }

        /// <summary>All sites and the signal relations with an end at the site (all for 0).</summary>
        public void fillDataSetWithSiteAndSignalRelations(DataSetSyncManager ds, int siteID, bool clear)
        {
            if (clear)
                ds.SignalRelations.Clear();
            fillDataSetWithConnectedSites(ds, 0, false, false, false);
            FillWhere(ds.SignalRelations, siteID == 0 ? null : "[SiteId] = @p0 OR [SignalToSiteId] = @p0", siteID);
        }

        public void FillDataSetWithLocalItems(DataSetSyncManager ds) => FillDataSetWithLocalItems(ds, 0, false);

        /// <summary>
        /// The local users and groups with their internal and public numbers, memberships and e-mail
        /// addresses (what a full sync message sends; the port's link decides later which numbers go out).
        /// </summary>
        public void FillDataSetWithLocalItems(DataSetSyncManager ds, int portID, bool clear)
        {
            if (clear)
                ds.Clear();
            Fill(ds.LocalUserList, "SELECT [UserID], [Name], [Comment], [EMailAddr], [DefaultFwd], [DefaultFwdNum], [LoginDeviceType], [ChatUserId] FROM [Users]");
            Fill(ds.LocalGroupList, "SELECT [GroupID], [Name], [Comment] FROM [Groups]");
            foreach (var owner in new[] { ("UserID", ds.LocalUserNumberList as DataTable), ("GroupID", ds.LocalGroupNumberList) })
            {
                Fill(owner.Item2, $"SELECT [{owner.Item1}], [Number], 1 AS [IsInternal], [IsFaxNumber], [Hide] FROM [InternalNumbers] WHERE [{owner.Item1}] IS NOT NULL");
                Fill(owner.Item2, $"SELECT n.[{owner.Item1}], p.[Number], 0 AS [IsInternal], n.[IsFaxNumber], p.[Hide] FROM [PublicNumbers] p "
                    + $"JOIN [InternalNumbers] n ON n.[InternalNumberID] = p.[InternalNumberID] WHERE n.[{owner.Item1}] IS NOT NULL");
            }
            Fill(ds.Membership, "SELECT [UserID], [GroupID] FROM [Membership]");
            Fill(ds.LocalUserEmailAddressList, "SELECT [UserID], [Address], [Type] FROM [UserEmailAddresses]");
        }

        /// <summary>
        /// The names, numbers and e-mail addresses of all sites: the local site's own (Locally) and those
        /// other sites sent, each with the ID of its site.
        /// </summary>
        public void FillDataSetWithGlobalLists(DataSetSyncManager ds, bool clear)
        {
            if (clear)
                foreach (DataTable table in new DataTable[] { ds.GlobalUserList, ds.GlobalGroupList, ds.GlobalNumberList, ds.GlobalUserEmailAddressList })
                    table.Clear();
            Fill(ds.GlobalUserList, $"SELECT {LocalSite} AS [SiteID], [UserID], [Name] FROM [Users] UNION ALL SELECT [ConnectedIpPbxID], [UserID], [Name] FROM [ExternalUsers]");
            Fill(ds.GlobalGroupList, $"SELECT {LocalSite} AS [SiteID], [GroupID], [Name] FROM [Groups] UNION ALL SELECT [ConnectedIpPbxID], [GroupID], [Name] FROM [ExternalGroup]");
            Fill(ds.GlobalNumberList, $"SELECT {LocalSite} AS [SiteID], CASE WHEN [UserID] IS NULL THEN 1 ELSE 0 END AS [OwnerType], COALESCE([UserID], [GroupID]) AS [OwnerID], [Number], 1 AS [Locally] "
                + "FROM [InternalNumbers] UNION ALL "
                + $"SELECT {LocalSite}, CASE WHEN n.[UserID] IS NULL THEN 1 ELSE 0 END, COALESCE(n.[UserID], n.[GroupID]), p.[Number], 1 FROM [PublicNumbers] p JOIN [InternalNumbers] n ON n.[InternalNumberID] = p.[InternalNumberID] UNION ALL "
                + "SELECT [ConnectedIpPbxID], [OwnerType], [OwnerID], [Number], 0 FROM [ExternalNumbers]");
            Fill(ds.GlobalUserEmailAddressList, $"SELECT {LocalSite} AS [SiteID], [UserID] AS [OwnerID], [Address] FROM [UserEmailAddresses] "
                + "UNION ALL SELECT [ConnectedIpPbxID], [OwnerID], [Address] FROM [ExternalUserEmailAddresses]");
        }

        public void FillDataSetWithExternalUser(DataSetSyncManager ds, int siteID, int userID) =>
            FillWhere(ds.ExternalUsers, "[ConnectedIpPbxID] = @p0 AND [UserID] = @p1", siteID, userID);

        public void FillDataSetWithExternalGroup(DataSetSyncManager ds, int siteID, int groupID) =>
            FillWhere(ds.ExternalGroup, "[ConnectedIpPbxID] = @p0 AND [GroupID] = @p1", siteID, groupID);

        /// <summary>The presence of the local users.</summary>
        public void fillDataSetLocalUserPresenceData(DataSetSyncManager ds) => FillWhere(ds.UserPresenceData, null);

        public string GetExternalNumberByID(int ExternalNumberID) => Scalar<string>("SELECT [Number] FROM [ExternalNumbers] WHERE [ExternalNumberID] = @p0", ExternalNumberID);

        /// <summary>The ID of the local site (0 when there is none yet).</summary>
        public int GetLocalSiteID() => Scalar<int>("SELECT " + LocalSite);

        /// <summary>Writes sites, sync ports, external items and signal relations in one transaction.</summary>
        public int UpdateDataSet(DataSetSyncManager ds) => Update(ds, "ConnectedSites", "SyncPorts", "ExternalUsers", "ExternalGroup", "ExternalMembership",
            "ExternalNumbers", "ExternalUserEmailAddresses", "SignalRelations");
    }
}
