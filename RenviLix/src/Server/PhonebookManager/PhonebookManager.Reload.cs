/*
 * Rebuilds the in-memory global phonebook from a freshly filled sync data set.
 * ReloadPublicPhonebook turns sites, local and external users and groups, and their numbers into
 * one flat list of typed entries. It stamps every entry, merges the list into m_EntryListEx, and
 * files the reference ids that MergeList reports as removed in m_dDeletedRefIDMap. While users are
 * added, AddUser also fills a DataSetPBXPhoneBook user table. RebuildWebPhonebook joins that table
 * with the merged entries to refill the two web phonebook lists. The static helpers only append to
 * the collections passed in, so all shared state changes inside the two instance methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IpPbx.Web.Model;
using IpPbxCDSSharedServiceLib.CommonModules;
using SWConfigDataLib.Datamanager;
using RenviLix.PresMgr.Transport;

namespace RenviLix.Server.PhonebookManager
{
    public partial class PhonebookManager
    {
        /// <summary>
        /// Reads the global phonebook from the database (the sites, the users and groups of this site and
        /// of the connected sites with their numbers) and merges it into the entry list: unchanged entries
        /// keep their reference id and timestamp, new ones get new ones, vanished ones are recorded as
        /// deleted. The signal relations that decide who may see whose status are read again, and the web
        /// phonebook lists are rebuilt. Callers hold the write lock.
        /// </summary>
        private void ReloadPublicPhonebook()
        {
            ClassTrace.TraceInfo("ReloadPublicPhonebook", "()");

            var configuration = new TPresenceConfigurationServerImpl();
            // The signal-relation manager is replaced as a whole on each reload, built from a new
            // configuration object's relation list, group list and user count.
            m_cSigRelAuthManager = new SigRelAuthManager(configuration.colSignalRelationList.ToArray(), configuration.colGroupList.ToArray(), configuration.colUserList.Count);

            var ds = new DataSetSyncManager();
            var dm = new DMSyncManager();
            // Local items go in first and connected-site data second. Every table name read below
            // must match what these two calls create: DataTableCollection returns null for an
            // unknown name, and the following foreach would then throw.
            dm.FillDataSetWithLocalItems(ds);
            dm.fillDataSetWithConnectedSites(ds);
            // The local site id is the site part of every local user, group and number id built
            // below.
            int localSite = SyncManager.SyncManager.iSideID;

            var entries = new List<TPBXPhonebookDataEntryBase>();
            var users = new DataSetPBXPhoneBook();

            foreach (DataRow site in ds.Tables["ConnectedSites"].Rows)
            {
                // A site entry uses the site id for both parts of its entity id; for example, site
                // 7 gives (7, 7, SITE).
                int siteId = (int)site["ConnectedIpPbxID"];
                entries.Add(new TPBXPhonebookSiteData
                {
                    m_EntityID = new QualilifiedEntityID(siteId, siteId, QualilifiedEntityType.SITE),
                    m_gSiteID = (Guid)site["SiteGUID"],
                    m_iSiteID = siteId,
                    m_strSipRealm = Text(site["SIPRealm"]),
                    m_MasterServer = Text(site["MasterServer"]),
                    m_StandbyServer = Text(site["StandbyServer"])
                });
            }

            foreach (DataRow user in ds.Tables["LocalUserList"].Rows)
            {
                // Local users get the local site id, and external users below get their
                // ConnectedIpPbxID. The same UserID at two sites therefore yields two distinct
                // entity ids.
                AddUser(entries, users, localSite, (int)user["UserID"], user);
            }
            foreach (DataRow user in ds.Tables["ExternalUsers"].Rows)
            {
                AddUser(entries, users, (int)user["ConnectedIpPbxID"], (int)user["UserID"], user);
            }
            foreach (DataRow group in ds.Tables["LocalGroupList"].Rows)
            {
                AddGroup(entries, localSite, (int)group["GroupID"], group);
            }
            foreach (DataRow group in ds.Tables["ExternalGroup"].Rows)
            {
                AddGroup(entries, (int)group["ConnectedIpPbxID"], (int)group["GroupID"], group);
            }

            foreach (DataRow number in ds.Tables["LocalUserNumberList"].Rows)
            {
                // The local number tables carry no owner-type column. The table itself decides
                // whether the owner id is a user or a group.
                AddLocalNumber(entries, new QualilifiedEntityID(localSite, (int)number["UserID"], QualilifiedEntityType.User), number);
            }
            foreach (DataRow number in ds.Tables["LocalGroupNumberList"].Rows)
            {
                AddLocalNumber(entries, new QualilifiedEntityID(localSite, (int)number["GroupID"], QualilifiedEntityType.GROUP), number);
            }
            foreach (DataRow number in ds.Tables["ExternalNumbers"].Rows)
            {
                // An OwnerType of 0 makes the owner a user; any other value makes it a group.
                bool isUser = Convert.ToInt16(number["OwnerType"]) == 0;
                entries.Add(new TPBXPhonebookExternalNumberData
                {
                    m_EntityID = new QualilifiedEntityID((int)number["ConnectedIpPbxID"], (int)number["OwnerID"], isUser ? QualilifiedEntityType.User : QualilifiedEntityType.GROUP),
                    m_strNumber = Text(number["Number"]),
                    m_bHide = (bool)number["Hide"],
                    m_bIsInternalNumber = (bool)number["IsInternal"],
                    m_iExternalNumberID = (int)number["ExternalNumberID"]
                });
            }

            foreach (TPBXPhonebookDataEntryBase entry in entries)
            {
                // Every entry is stamped before the merge, so MergeList always receives entries
                // with a reference id and timestamp already set.
                entry.m_lRefID = NextRefID();
                entry.m_lTimeStamp = NextTimestamp();
            }
            // MergeList reports the reference ids it dropped through deletedRefIDs.
            m_EntryListEx.MergeList(entries.ToArray(), out List<long> deletedRefIDs);
            if (deletedRefIDs.Count > 0)
            {
                // A deletion set is recorded only when it is non-empty. Its timestamp is drawn
                // after all the entry timestamps of this reload.
                m_dDeletedRefIDMap[NextTimestamp()] = deletedRefIDs;
            }

            // This call must follow the merge, because RebuildWebPhonebook reads numbers from
            // m_EntryListEx and not from the local list.
            RebuildWebPhonebook(users);
            ClassTrace.TraceInfo("ReloadPublicPhonebook", "{0} entries, {1} deleted", m_EntryListEx.Count, deletedRefIDs.Count);
        }

        private static void AddUser(List<TPBXPhonebookDataEntryBase> entries, DataSetPBXPhoneBook users, int siteId, int userId, DataRow user)
        {
            entries.Add(new TPBXPhonebookUserData
            {
                m_EntityID = new QualilifiedEntityID(siteId, userId, QualilifiedEntityType.User),
                m_strName = Text(user["Name"]),
                m_strDescription = Text(user["Comment"]),
                m_strEmail = Text(user["EMailAddr"]),
                m_strChatUserId = Text(user["ChatUserId"])
            });
            // Each user is also copied into the web user table, which is later joined with the
            // merged entries by site and user id.
            DataRow row = users.ixtenex_getPBXPhoneBookElementUsers.NewRow();
            row["iSiteID"] = siteId;
            row["UserID"] = userId;
            row["Name"] = Text(user["Name"]);
            // ChatUserId is copied raw, so a DBNull stays DBNull here, while the entry above gets
            // an empty string through Text.
            row["ChatUserId"] = user["ChatUserId"];
            users.ixtenex_getPBXPhoneBookElementUsers.Rows.Add(row);
        }

        private static void AddGroup(List<TPBXPhonebookDataEntryBase> entries, int siteId, int groupId, DataRow group)
        {
            entries.Add(new TPBXPhonebookGroupData
            {
                m_EntityID = new QualilifiedEntityID(siteId, groupId, QualilifiedEntityType.GROUP),
                m_strName = Text(group["Name"]),
                m_strDescription = Text(group["Comment"])
            });
        }

        private static void AddLocalNumber(List<TPBXPhonebookDataEntryBase> entries, QualilifiedEntityID owner, DataRow number)
        {
            // IsInternal selects the entry type; both branches share the same owner id, number and
            // hide flag.
            if ((bool)number["IsInternal"])
            {
                entries.Add(new TPBXPhonebookInternalNumberData { m_EntityID = owner, m_strNumber = Text(number["Number"]), m_bHide = (bool)number["Hide"] });
            }
            else
            {
                entries.Add(new TPBXPhonebookPublicNumberData { m_EntityID = owner, m_strNumber = Text(number["Number"]), m_bHide = (bool)number["Hide"] });
            }
        }

        /// <summary>
        /// One web entry per user with its dialable numbers, by name: the visible list leaves out hidden
        /// numbers and users without a dialable number, the other list keeps them.
        /// </summary>
        private void RebuildWebPhonebook(DataSetPBXPhoneBook users)
        {
            // The two dictionaries hold separate entry objects for each user, so numbers added to
            // the visible one never show up in the other.
            var visible = new Dictionary<QualilifiedEntityID, WebPhonebookEntry>();
            var all = new Dictionary<QualilifiedEntityID, WebPhonebookEntry>();
            foreach (DataSetPBXPhoneBook.ixtenex_getPBXPhoneBookElementUsersRow row in users.ixtenex_getPBXPhoneBookElementUsers.Rows)
            {
                var id = new QualilifiedEntityID(row.iSiteID, row.UserID, QualilifiedEntityType.User);
                visible[id] = CreateWebPhonebookEntry(row, id);
                // A repeated site and user id overwrites the earlier entry, leaving one web entry
                // per user id.
                all[id] = CreateWebPhonebookEntry(row, id);
            }

            // The merged list holds entries of every type. Only number entries and users with an
            // e-mail address contribute here.
            foreach (TPBXPhonebookDataEntryBase entry in m_EntryListEx.Values)
            {
                string number;
                bool hide;
                switch (entry)
                {
                    case TPBXPhonebookInternalNumberData internalNumber:
                        number = internalNumber.m_strNumber;
                        hide = internalNumber.m_bHide;
                        break;
                    case TPBXPhonebookPublicNumberData publicNumber:
                        number = publicNumber.m_strNumber;
                        hide = publicNumber.m_bHide;
                        break;
                    case TPBXPhonebookExternalNumberData externalNumber:
                        number = externalNumber.m_strNumber;
                        hide = externalNumber.m_bHide;
                        break;
                    case TPBXPhonebookUserData user when !string.IsNullOrEmpty(user.m_strEmail):
                        // The e-mail address goes with the numbers (not dialable, so it alone leaves an entry empty).
                        AddEmployeeNumber(all, entry.m_EntityID, user.m_strEmail, EmployeeNumberType.EMailAddress);
                        AddEmployeeNumber(visible, entry.m_EntityID, user.m_strEmail, EmployeeNumberType.EMailAddress);
                        continue;
                    // Sites, groups and users without an e-mail address add nothing.
                    default:
                        continue;
                }
                // Every number goes into the complete list. A number with m_bHide set stays out of
                // the visible list.
                AddEmployeeNumber(all, entry.m_EntityID, number, EmployeeNumberType.Phone);
                if (!hide)
                {
                    AddEmployeeNumber(visible, entry.m_EntityID, number, EmployeeNumberType.Phone);
                }
            }

            webPhonebookEntries.Clear();
            // The visible list drops entries that IsEmpty reports empty and sorts by name,
            // ignoring case with the invariant culture, so "anna" comes before "Bernd".
            webPhonebookEntries.AddRange(visible.Values.Where(x => !x.IsEmpty()).OrderBy(x => x.Employee.Name, StringComparer.InvariantCultureIgnoreCase));
            webPhonebookEntriesIncludeHidden.Clear();
            // The complete list keeps empty entries and uses the same ordering.
            webPhonebookEntriesIncludeHidden.AddRange(all.Values.OrderBy(x => x.Employee.Name, StringComparer.InvariantCultureIgnoreCase));
        }

        private static string Text(object value)
        {
            // Null and DBNull both become an empty string. Any other value must already be a
            // string, or the cast throws InvalidCastException.
            return value == null || value == DBNull.Value ? string.Empty : (string)value;
        }
    }
}
