/*
 * Serves the admin facade's web operations for phone controller configurations, administrator
 * accounts and profiles, the change log, connected sites and gateway boards. Most public
 * operations follow one pattern: record the call with SDiagnostics, check the caller's role, do
 * the work, and turn any exception into a traced FaultException<TException>, so clients see a
 * single fault type. Phone controller configurations have no table of their own.
 * ReadPhoneControllers and ChangePhoneControllers keep them all as one XML document in a global
 * config item, which is read, changed in memory and written back whole. Administrator operations
 * load the security data set, edit its rows and store them with updateAdminRows, while site
 * removal and full sync are handed to SyncManager as actions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Exceptions;
using TConnectedSiteEnum = RenviLix.Transport.IppbxServer.TConnectedSiteEnum;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's phone controller configuration, administrators and their profiles, feature
    /// list, change log, connected sites and gateway boards.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Global config item that holds the phone controller configurations (XML of a TPhoneControllerEnum).</summary>
        private const string PhoneControllerSection = "PhoneController";
        /// <summary>
        /// Key of the configurations item. The same string is passed as both the second and the
        /// third argument of the global config calls, as is done for the state item below.
        /// </summary>
        private const string PhoneControllerKey = "Configurations";
        private const string PhoneControllerStateKey = "State";

        /// <summary>
        /// Built once and shared, because constructing an XmlSerializer is costly, and its
        /// Serialize and Deserialize calls may run on several threads at once.
        /// </summary>
        private static readonly XmlSerializer PhoneControllerSerializer = new XmlSerializer(typeof(TPhoneControllerEnum));
        private static readonly XmlSerializer BoardConfigSerializer = new XmlSerializer(typeof(TGatewayBoardConfig));
        /// <summary>
        /// Static, so it serializes phone controller changes across all instances of this facade
        /// within one process.
        /// </summary>
        private static readonly object PhoneControllerLock = new object();

        #region phone controller

        public int GetPhoneControllerState()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPhoneControllerState");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The state is read with 0 as the fallback argument and converted with
                // Convert.ToInt32, so a value stored as an int or as a numeric string both come
                // back as an int.
                return Convert.ToInt32(new DMGlobalConfig().ReadGlobalConfigItem(PhoneControllerSection, PhoneControllerStateKey, PhoneControllerStateKey, 0));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPhoneControllerState", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void SetPhoneControllerState(int State)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetPhoneControllerState");
                // Reading the state needs only the view roles; writing it requires the write
                // roles.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // The state lives in its own item, apart from the configurations XML, so it is
                // written directly without taking PhoneControllerLock.
                new DMGlobalConfig().WriteGlobalConfigItem(PhoneControllerSection, PhoneControllerStateKey, PhoneControllerStateKey, State);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetPhoneControllerState", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The phone controller configuration with its address ranges (all of them for ID 0).</summary>
        public TPhoneControllerEnum GetPhoneControllerConfiguration(int PhoneControllerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPhoneControllerConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                TPhoneControllerEnum all = ReadPhoneControllers();
                // ID 0 or any negative ID selects every configuration. Any other ID yields only
                // the entries with that ID, and an empty list rather than an error when none
                // matches, unlike FindPhoneController, which throws.
                return new TPhoneControllerEnum
                {
                    PhoneControllerEntries = all.PhoneControllerEntries.Where(p => PhoneControllerID <= 0 || p.m_PhoneControllerID == PhoneControllerID).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPhoneControllerConfiguration", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int AddPhoneControllerConfiguration(int Period, int RescanInterval, DateTime StartTime)
        {
            int id = 0;
            // The new ID is captured by the lambda and returned only after ChangePhoneControllers
            // has stored the list. If reading or storing fails, the fault is thrown and the return
            // is never reached.
            ChangePhoneControllers("AddPhoneControllerConfiguration", all =>
            {
                // The next ID is one above the highest in use. IDs 1, 2 and 5 give 6, and an empty
                // list gives 0 + 1 = 1. After 5 is deleted, the highest left is 2, so the next add
                // gives 3.
                id = all.Select(p => p.m_PhoneControllerID).DefaultIfEmpty(0).Max() + 1;
                // The new entry starts with an empty range array, the same guarantee
                // ReadPhoneControllers gives for stored entries, so the range methods can call
                // ToList and Length on it.
                all.Add(new TPhoneControllerEnum.TPhoneControllerEntry
                {
                    m_PhoneControllerID = id,
                    m_Period = Period,
                    m_RescanInterval = RescanInterval,
                    m_StartTime = StartTime,
                    AddressRanges = new TPhoneControllerEnum.TPhoneControllerAddressRange[0]
                });
            });
            return id;
        }

        public void ModifyPhoneControllerConfiguration(int PhoneControllerID, int Period, int RescanInterval, DateTime StartTime)
        {
            ChangePhoneControllers("ModifyPhoneControllerConfiguration", all =>
            {
                // For an unknown ID, FindPhoneController throws SArgumentException before any
                // field changes, so the stored XML stays as it was.
                var controller = FindPhoneController(all, PhoneControllerID);
                controller.m_Period = Period;
                controller.m_RescanInterval = RescanInterval;
                controller.m_StartTime = StartTime;
            });
        }

        public void DeletePhoneControllerConfiguration(int PhoneControllerID)
        {
            // Remove gets the very instance FindPhoneController returned, so an unknown ID throws
            // instead of silently removing nothing; the configuration's address ranges go with it.
            ChangePhoneControllers("DeletePhoneControllerConfiguration", all => all.Remove(FindPhoneController(all, PhoneControllerID)));
        }

        public void AddPhoneControllerAddressRange(int PhoneControllerID, string BeginAddress, string EndAddress, string FallBackPhoneMgr, int Id, string PhoneMgr)
        {
            ChangePhoneControllers("AddPhoneControllerAddressRange", all =>
            {
                var controller = FindPhoneController(all, PhoneControllerID);
                // The array is copied into a list, extended and assigned back at the end, because
                // an array cannot grow in place.
                var ranges = controller.AddressRanges.ToList();
                // The range ID is one above the highest over all configurations, not just this
                // one, so range IDs stay unique across the whole document. For example, ranges 1
                // and 4 on one controller and 2 on another give 5.
                ranges.Add(new TPhoneControllerEnum.TPhoneControllerAddressRange
                {
                    m_PhoneControllerAddressRangeID = all.SelectMany(p => p.AddressRanges).Select(r => r.m_PhoneControllerAddressRangeID).DefaultIfEmpty(0).Max() + 1,
                    m_PhoneControllerID = PhoneControllerID,
                    m_BeginAddress = BeginAddress,
                    m_EndAddress = EndAddress,
                    m_FallBackPhoneMgr = FallBackPhoneMgr,
                    m_Id = Id,
                    m_PhoneMgr = PhoneMgr
                });
                controller.AddressRanges = ranges.ToArray();
            });
        }

        public void ModifyPhoneControllerAddressRange(int phoneControllerAddressRangeID, int phoneControllerID, string beginAddress, string endAddress, string fallBackPhoneMgr, int id, string phoneMgr)
        {
            ChangePhoneControllers("ModifyPhoneControllerAddressRange", all =>
            {
                // The range is looked up only within the given controller, so a range ID that
                // belongs to another controller gives Not Found. m_PhoneControllerID is never
                // assigned here, so a range cannot be moved to another controller this way.
                var range = FindPhoneController(all, phoneControllerID).AddressRanges.FirstOrDefault(r => r.m_PhoneControllerAddressRangeID == phoneControllerAddressRangeID)
                            ?? throw new SArgumentException("Not Found");
                range.m_BeginAddress = beginAddress;
                range.m_EndAddress = endAddress;
                range.m_FallBackPhoneMgr = fallBackPhoneMgr;
                range.m_Id = id;
                range.m_PhoneMgr = phoneMgr;
            });
        }

        public void DeletePhoneControllerAddressRange(int PhoneControllerID, int AddressRangeId)
        {
            ChangePhoneControllers("DeletePhoneControllerAddressRange", all =>
            {
                var controller = FindPhoneController(all, PhoneControllerID);
                // Not found is detected by count: if filtering out the ID removed nothing, the
                // lengths are equal. If several ranges share the ID, all of them are removed.
                var ranges = controller.AddressRanges.Where(r => r.m_PhoneControllerAddressRangeID != AddressRangeId).ToArray();
                if (ranges.Length == controller.AddressRanges.Length)
                {
                    throw new SArgumentException("Not Found");
                }
                controller.AddressRanges = ranges;
            });
        }

        public void DeletePhoneControllerAddressRanges(int PhoneControllerID)
        {
            // Clears all ranges of the configuration but keeps the configuration itself; an
            // unknown controller ID still throws.
            ChangePhoneControllers("DeletePhoneControllerAddressRanges", all =>
                FindPhoneController(all, PhoneControllerID).AddressRanges = new TPhoneControllerEnum.TPhoneControllerAddressRange[0]);
        }

        /// <summary>
        /// Shared lookup for the change lambdas. Because it throws from inside the change,
        /// ChangePhoneControllers stops before serializing, and a failed lookup writes nothing.
        /// </summary>
        private static TPhoneControllerEnum.TPhoneControllerEntry FindPhoneController(List<TPhoneControllerEnum.TPhoneControllerEntry> all, int id) =>
            all.FirstOrDefault(p => p.m_PhoneControllerID == id) ?? throw new SArgumentException("Not Found");

        /// <summary>Reads the stored configurations, lets the change work on them and stores them again, one change at a time.</summary>
        private static void ChangePhoneControllers(string operation, Action<List<TPhoneControllerEnum.TPhoneControllerEntry>> change)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, operation);
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // Read, change and write happen inside one lock, so two concurrent changes cannot
                // both read the same XML and overwrite each other's edit.
                lock (PhoneControllerLock)
                {
                    // The entries are copied into a list that the change can add to or remove
                    // from; fields of existing entries are edited in place on the same objects.
                    var all = ReadPhoneControllers().PhoneControllerEntries.ToList();
                    change(all);
                    var writer = new StringWriter();
                    // The whole list is serialized again and replaces the stored item, so every
                    // change rewrites all configurations.
                    PhoneControllerSerializer.Serialize(writer, new TPhoneControllerEnum { PhoneControllerEntries = all.ToArray() });
                    new DMGlobalConfig().WriteGlobalConfigItem(PhoneControllerSection, PhoneControllerKey, PhoneControllerKey, writer.ToString());
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        private static TPhoneControllerEnum ReadPhoneControllers()
        {
            // The as-cast gives null for a non-string value, and that null is then treated like an
            // empty item.
            string xml = new DMGlobalConfig().ReadGlobalConfigItem(PhoneControllerSection, PhoneControllerKey, PhoneControllerKey, string.Empty) as string;
            // When no XML is stored, an empty enum is returned rather than an error.
            var result = string.IsNullOrEmpty(xml) ? new TPhoneControllerEnum() : (TPhoneControllerEnum)PhoneControllerSerializer.Deserialize(new StringReader(xml));
            // Arrays the XML leaves out deserialize as null. They are replaced with empty arrays
            // so callers can use Where, ToList, SelectMany and Length without null checks.
            result.PhoneControllerEntries = result.PhoneControllerEntries ?? new TPhoneControllerEnum.TPhoneControllerEntry[0];
            foreach (var controller in result.PhoneControllerEntries)
            {
                controller.AddressRanges = controller.AddressRanges ?? new TPhoneControllerEnum.TPhoneControllerAddressRange[0];
            }
            return result;
        }

        #endregion

        #region administrators and admin profiles

        /// <summary>The admin profiles with the API roles each grants.</summary>
        public TAdminProfileEnum GetAdminProfilesView()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAdminProfilesView");
                // Reading profiles and administrators needs Admin_Users_Role_Read rather than the
                // general admin view roles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                // Each profile's m_Roles are the APIRoleName values of its AdminProfileEntries;
                // GetAdministratorProfiles is called with true.
                return new TAdminProfileEnum
                {
                    AdminProfileEntries = new UserDataAdapter().GetAdministratorProfiles(true).Select(p => new TAdminProfileEnum.TAdminProfileEntry
                    {
                        m_AdminProfileID = p.AdminProfileID,
                        m_Name = p.Name,
                        m_DisplayName = p.DisplayName,
                        m_Description = p.Description,
                        m_Hidden = p.Hidden,
                        m_SystemProfile = p.SystemProfile,
                        m_Roles = p.AdminProfileEntries.Select(e => e.APIRoleName).ToArray()
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAdminProfilesView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The Windows accounts that administer the server, with their admin profile.</summary>
        public TAdminUserEnum GetAdminUsersView()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAdminUsersView");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                var ds = new DataSetSecurity();
                // The same fill also supplies the AdminProfiles rows that the profile name lookup
                // below reads.
                new DMSecurity().fillDataSetWithAdminUsers(ref ds);
                // A user whose AdminProfileID matches no loaded profile gets a null
                // m_AdminProfileName, since FirstOrDefault over strings yields null.
                return new TAdminUserEnum
                {
                    AdminUserEntries = ds.AdminUsers.Select(u => new TAdminUserEnum.TAdminUserEntry
                    {
                        m_AdminUserID = u.AdminUserID,
                        m_WindowsIdentity = Col<string>(u, "WindowsIdentitiy"),
                        m_SID = Col<string>(u, "SID"),
                        m_AdminProfileID = u.AdminProfileID,
                        m_AdminProfileName = ds.AdminProfiles.Where(p => p.AdminProfileID == u.AdminProfileID).Select(p => p.Name).FirstOrDefault()
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAdminUsersView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int AddAdminUser(string WindowsIdentitiy, int ProfileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddAdminUser");
                // Adding, deleting or reassigning administrators requires SuperAdmin, unlike the
                // read-only views.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);
                // Picks the profile by ID, while AddAdminUserWitProfileName picks it by name; both
                // then share StoreAdminUser.
                return StoreAdminUser(WindowsIdentitiy, p => p.AdminProfileID == ProfileID);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AddAdminUser", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int AddAdminUserWitProfileName(string WindowsIdentitiy, string adminProfileName)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddAdminUserWitProfileName");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);
                // Profile names are compared ignoring case; if several profiles match, the first
                // one loaded wins.
                return StoreAdminUser(WindowsIdentitiy, p => string.Equals(p.Name, adminProfileName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AddAdminUserWitProfileName", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Gives the Windows account the admin profile and returns its admin user ID; an account that
        /// already administers the server keeps its ID and gets the profile.
        /// </summary>
        private static int StoreAdminUser(string windowsIdentity, Func<DataSetSecurity.AdminProfilesRow, bool> profile)
        {
            // A null or empty account is rejected before any database access.
            if (string.IsNullOrEmpty(windowsIdentity))
            {
                throw new SArgumentException("No Windows account given.");
            }
            var dm = new DMSecurity();
            var ds = new DataSetSecurity();
            dm.fillDataSetWithAdminUsers(ref ds);
            // The profile must be among the loaded profiles; otherwise SArgumentException is
            // thrown and nothing is stored.
            var profileRow = ds.AdminProfiles.FirstOrDefault(profile) ?? throw new SArgumentException("Admin profile not found");

            // Existing administrators are matched by account name ignoring case, so adding the
            // same account in different casing updates its profile instead of adding a second row.
            var user = ds.AdminUsers.FirstOrDefault(u => string.Equals(Col<string>(u, "WindowsIdentitiy"), windowsIdentity, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                // A new row stores the account as given, the result of TranslateAccount for it,
                // and a reference to the chosen profile row.
                user = ds.AdminUsers.AddAdminUsersRow(windowsIdentity, TranslateAccount(windowsIdentity, false), profileRow);
            }
            else
            {
                user.AdminProfileID = profileRow.AdminProfileID;
            }
            // New and changed rows go to the store in one updateAdminRows call, and the ID is read
            // from the row only after that call.
            dm.updateAdminRows(ds);
            return user.AdminUserID;
        }

        public bool DeleteAdminUser(int AdminUserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteAdminUser");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);

                var dm = new DMSecurity();
                var ds = new DataSetSecurity();
                dm.fillDataSetWithAdminUsers(ref ds);
                var user = ds.AdminUsers.FirstOrDefault(u => u.AdminUserID == AdminUserID);
                // An unknown ID returns false without writing anything. Otherwise the row is
                // marked deleted, and updateAdminRows stores the deletion.
                if (user == null)
                {
                    return false;
                }
                user.Delete();
                dm.updateAdminRows(ds);
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteAdminUser", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public bool SetAdminUserProfile(int AdminUserID, int ProfileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetAdminUserProfile");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);

                var dm = new DMSecurity();
                var ds = new DataSetSecurity();
                dm.fillDataSetWithAdminUsers(ref ds);
                var user = ds.AdminUsers.FirstOrDefault(u => u.AdminUserID == AdminUserID);
                // Returns false when either the user or the target profile is unknown, and nothing
                // is written in either case.
                if (user == null || !ds.AdminProfiles.Any(p => p.AdminProfileID == ProfileID))
                {
                    return false;
                }
                user.AdminProfileID = ProfileID;
                dm.updateAdminRows(ds);
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetAdminUserProfile", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Sets, for the user, whether each feature is enabled and licensed, as the server facade does for the PBX.</summary>
        public string FillFeatureList(int UserID, ref TFeature[] Features)
        {
            // AssertAdminCall with the view roles guards the call. The work and the returned
            // string come from a new CIppbxServerFacadeImpl, and Features is passed by ref so its
            // changes reach the caller. There is no try/catch here, so errors surface as the
            // delegated facade raises them.
            AssertAdminCall("FillFeatureList", AdminViewRoles);
            return new CIppbxServerFacadeImpl().FillFeatureList(UserID, ref Features);
        }

        #endregion

        #region change log

        public TReportingPeriod[] GetChangeLogPeriods()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetChangeLogPeriods");
                // All change log operations require ReportingAdmin; the periods themselves come
                // from LicenseManager.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);
                return LicenseManager.GetReportingPeriods();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetChangeLogPeriods", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The changes logged from start to end (both included), newest first.</summary>
        public TChangeLogEnum GetChangeLog(DateTime start, DateTime end)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetChangeLog");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);
                // The two null arguments and the out count are not used by this method, and the
                // entries are only mapped by ToChangeLogEnum.
                return ToChangeLogEnum(new PlatformDataAdatper().GetChangeLog(start, end, null, null, out int _));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetChangeLog", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>As GetChangeLog, then deletes the returned entries (entries logged meanwhile stay).</summary>
        public TChangeLogEnum GetAndDeleteChangeLog(DateTime start, DateTime end)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAndDeleteChangeLog");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                var entries = new PlatformDataAdatper().GetChangeLog(start, end, null, null, out int _);
                // With no entries in the period, DeleteLogEntries is not called at all.
                if (entries.Count > 0)
                {
                    // The highest ChangeLogId among the returned entries is passed with the
                    // period. If entries 10 to 14 were read, 14 is passed, so an entry logged as
                    // 15 during this call lies above the bound.
                    new DMChangeLog().DeleteLogEntries(start, end, entries.Max(e => e.ChangeLogId));
                }
                // The entries returned are those read before the deletion.
                return ToChangeLogEnum(entries);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAndDeleteChangeLog", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Copies each change log entry field by field into the transport type, keeping the order
        /// of the input.
        /// </summary>
        private static TChangeLogEnum ToChangeLogEnum(IEnumerable<IpPbx.Configuration.Model.Entities.ChangeLogEntry> entries) =>
            new TChangeLogEnum
            {
                ChangeLogEntries = entries.Select(e => new TChangeLogEnum.TChangeLogEntry
                {
                    m_ChangeLogId = e.ChangeLogId,
                    m_User = e.User,
                    m_ItemName = e.ItemName,
                    m_OwnerName = e.OwnerName,
                    m_AttributeName = e.AttributeName,
                    m_OriginalValue = e.OriginalValue,
                    m_ModifiedValue = e.ModifiedValue,
                    m_HostName = e.HostName,
                    m_Date = e.Date,
                    m_BillingRelevant = e.BillingRelevant,
                    m_Kind = e.Kind
                }).ToArray()
            };

        #endregion

        #region connected sites

        public int GetLocalSiteID()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLocalSiteID");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                return new DMSyncManager().GetLocalSiteID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetLocalSiteID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TConnectedSiteEnum GetConnectedSites()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetConnectedSites");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetSyncManager();
                // Fills all connected sites for the view; DeleteConnectedSite uses the same fill
                // with a site ID to load just one site.
                new DMSyncManager().fillDataSetWithConnectedSites(ds, 0, false, true, false);
                return new TConnectedSiteEnum(ds, false);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetConnectedSites", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Sends this site's full data to the connected sites; with bRequestReply they answer with theirs.</summary>
        public void StartFullSync(bool bRequestReply)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "StartFullSync");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // Returns after handing the sync action to SyncManager.AddAction; the sync itself
                // is carried out by that action.
                SyncManager.AddAction(new SyncManager.BroadcastSyncMessageAction(bRequestReply));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("StartFullSync", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Removes a connected site with all it synchronized; false for the local site or an unknown one.</summary>
        public bool DeleteConnectedSite(int iSiteID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteConnectedSite");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var ds = new DataSetSyncManager();
                new DMSyncManager().fillDataSetWithConnectedSites(ds, iSiteID, false, false, false);
                // Exactly one row must come back for the ID. None means the site is unknown, and
                // the local site may not be removed; both cases return false without adding an
                // action.
                if (ds.ConnectedSites.Count != 1 || ds.ConnectedSites[0].IsLocalSite)
                {
                    return false;
                }
                // A true result means the removal action was handed over; the removal itself is
                // done by that action.
                SyncManager.AddAction(new SyncManager.RemoveSiteAction(iSiteID));
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteConnectedSite", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The connected sites (not the local one) that no sync link leads to any more.</summary>
        public int[] GetLooseConnectedSiteIDs()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLooseConnectedSiteIDs");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetSyncManager();
                new DMSyncManager().fillDataSetWithConnectedSitesAndSyncPorts(ds, true);
                // A site counts as loose when it is not the local site and has no SyncPorts child
                // rows, which GetSyncPortsRows reads through the relation filled above.
                return ds.ConnectedSites.Where(s => !s.IsLocalSite && s.GetSyncPortsRows().Length == 0).Select(s => s.ConnectedIpPbxID).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetLooseConnectedSiteIDs", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region gateway boards

        /// <summary>
        /// The board configuration the port manager stored for the gateway, and the card ports its
        /// trunks use (port parameters CardID and CardPortID).
        /// </summary>
        public void GetBoardConfig(string strHostname, out TGatewayBoardConfig tBoardConfig, out TCardPortID[] aTUsedPorts)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetBoardConfig");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The board configuration is a global config item keyed by the gateway host name.
                // If none is stored, tBoardConfig is null, but the used ports are still collected.
                string xml = new DMGlobalConfig().ReadGlobalConfigItem("Gateway", strHostname, "BoardConfig", string.Empty) as string;
                tBoardConfig = string.IsNullOrEmpty(xml) ? null : (TGatewayBoardConfig)BoardConfigSerializer.Deserialize(XmlReader.Create(new StringReader(xml)));

                var ports = new DataSetIppbxServer();
                new DMIppbxServer().fillDataSetWithPorts(ref ports);
                var dm = new DMPortManager();
                var used = new List<TCardPortID>();
                // All ports are loaded, and only those whose Host equals the gateway name ignoring
                // case are examined.
                foreach (DataRow port in ports.Ports.Rows.Cast<DataRow>().Where(p => string.Equals(Col<string>(p, "Host"), strHostname, StringComparison.OrdinalIgnoreCase)))
                {
                    var parameters = new DataSetPortManager();
                    // Each matching port loads its own parameters, so this makes one query per
                    // port.
                    dm.fillDataSetWithPortsByPortID(ref parameters, Col<int>(port, "PortID"));
                    int? card = PortParameterValue(parameters, "CardID");
                    int? cardPort = PortParameterValue(parameters, "CardPortID");
                    // A port counts as used only when both CardID and CardPortID yield a number. A
                    // port with either one missing or unparseable is left out.
                    if (card.HasValue && cardPort.HasValue)
                    {
                        used.Add(new TCardPortID { m_CardID = card.Value, m_CardPortID = cardPort.Value });
                    }
                }
                aTUsedPorts = used.ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetBoardConfig", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The number a port parameter holds, as int or as string; null where it has none.</summary>
        private static int? PortParameterValue(DataSetPortManager ds, string name)
        {
            // The first parameter row with exactly this name is used, compared case-sensitively.
            DataRow parameter = ds.PortParameters.Rows.Cast<DataRow>().FirstOrDefault(p => Col<string>(p, "Name") == name);
            if (parameter == null)
            {
                return null;
            }
            if (!parameter.IsNull("ValueInt"))
            {
                // When ValueInt is set, it takes precedence over ValueString.
                return Col<int>(parameter, "ValueInt");
            }
            // ValueString is parsed as a fallback: "12" gives 12, while an empty or non-numeric
            // string gives null.
            return int.TryParse(Col<string>(parameter, "ValueString"), out int value) ? value : (int?)null;
        }

        /// <summary>Asks the gateway's port manager (subscribed for LED notifications) to light the card port's LED.</summary>
        public void ActivatePortLED(string strHostname, int iCardID, int iCardPortID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ActivatePortLED");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // The request goes out through ChangeManager to the gateway named by strHostname,
                // with no check here that the card or port exists.
                ChangeManager.NotifyActivatePortLed(strHostname, iCardID, iCardPortID);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ActivatePortLED", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion
    }
}
