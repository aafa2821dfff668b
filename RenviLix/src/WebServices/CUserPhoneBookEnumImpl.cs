/*
 * Serves a phone-book web service over WCF. It tells callers who they are and which client
 * versions are accepted, reads and saves personal phone book entries through DMPhoneClient and
 * DataSetPhoneClient, assembles the shared public phonebook and status lists through
 * PhonebookManager, and writes editable phonebook entries through DMEditablePhoneBook. Every
 * public method follows the same path: report the call to SDiagnostics, trace it, assert roles
 * through SWSSecurityManager, do the work, and turn any exception into a
 * FaultException<TException> built by SSoapException. The accessRoles and adminRoles arrays and
 * the isAdmin property decide whether a caller may act on entries whose user ID is not their own,
 * and a current user ID of 0 counts as no user context. Successful writes end with reload
 * notifications through UserNotifyQueue, and editable entries also get PhonebookManager.SetDirty
 * and ChangeManager notifications.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbxCDSSharedServiceLib.CommonModules;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server.AuthorizationManager;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.SyncManager;
using RenviLix.Server.UserSync;
using RenviLix.Transport;
using RenviLix.Transport.UserPhoneBook;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// One instance serves every call, and calls may run at the same time, so methods keep their
    /// working state in locals and never in instance fields. IncludeExceptionDetailInFaults lets
    /// WCF put exception details into returned faults. The raised MaxItemsInObjectGraph lets large
    /// phonebook arrays and data sets serialize without hitting the object count limit.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple,
        InstanceContextMode = System.ServiceModel.InstanceContextMode.Single,
        MaxItemsInObjectGraph = Int32.MaxValue)]
    public class CUserPhoneBookEnumImpl : IUserPhoneBookEnum
    {
        /// <summary>
        /// Tracer shared by all methods and calls, tagged with the web service module and this
        /// type; it is used for info, verbose, error and exception traces.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.WebServiceModule,
            typeof (CUserPhoneBookEnumImpl));

        /// <summary>
        /// Roles passed to the assertion when a caller works on their own personal phone book,
        /// reads the local site ID or requests public phonebook elements for their own ID. The
        /// assertion signals failure by throwing, which HasRole relies on.
        /// </summary>
        private static BuildInRoles[] accessRoles = {
            BuildInRoles.WebServiceUsers, BuildInRoles.UserPhoneBookReadOnly,
            BuildInRoles.UserPhoneBookWriteable
        };

        /// <summary>
        /// Roles asserted by isAdmin, and by GetPBXPhonebookElementsEx when the requested user ID
        /// differs from the caller's.
        /// </summary>
        private static BuildInRoles[] adminRoles = {
            BuildInRoles.UserPhoneBookWriteable, BuildInRoles.UserPhoneBookAdmin
        };

        /// <summary>
        /// Taken from the clock once, when the type is first initialized, so it stays the same for
        /// the life of the process and differs after a restart. It is returned as ServerProcessId
        /// in personal contact results and as lServerProcessRef with public phonebook elements.
        /// </summary>
        internal static long ms_lServerProcessRef = DateTime.Now.Ticks;

        /// <summary>
        /// Dummy for availability testing
        /// </summary>
        public void Ping()
        {
        }


        /// <summary>
        /// Returns the accepted phone client versions as strings. No role is asserted, so any
        /// caller that reaches the service can ask before calling CheckVersion.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // The call is reported before the try block, so a failure here escapes as a plain
            // exception rather than a TException fault.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions",
                SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // The original exception is not rethrown; SSoapException converts it into the
                // TException detail, so callers see one typed fault for every failure kind.
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Requires the WebServiceUsers role and returns the PBX user ID mapped to the calling
        /// principal.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID",
                SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WebServiceUsers);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the caller's ID and passes the caller's name out. The ID is read before the
        /// name, and if either lookup throws, the caller gets a fault instead of a partial result.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName",
                SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WebServiceUsers);
                int id = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return id;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Succeeds silently only when the client version in SServerContext.Current is a key of the
        /// supported phone client versions.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion",
                SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                if (
                    !WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient).ContainsKey(
                        IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current
                        .ClientVersion))
                {
                    // The error message gets both the list of supported versions and the rejected
                    // client version.
                    throw new SConfigDataException(SMessageResources.VersionNotSupportedE,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current
                        .ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Turns the role assertion into a yes or no answer. Only SSecurityAccessException means
        /// "no"; any other failure, including one from the diagnostics call inside the try block,
        /// becomes a fault.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the PBX user names that SWSSecurityManager maps to the current caller. No role
        /// is asserted here.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Hands the lookup of the request timeout to SCommon, passing this class's tracer.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Drops the data set that DataRowStore.Instance keeps under RowId. No role is asserted, so
        /// any caller holding a row ID can release it.
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Builds the full order-by list from the columns of a new, empty PhoneBook table and
        /// converts it to transport objects. No database read takes place.
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                var ds = new DataSetPhoneClient();
                var orderByList = OrderByFactory.generateCompleteOrderByList(ds.PhoneBook);
                return TOrderBy.CreateTransportOrderByList(orderByList);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Works in two modes. With validateAndSave set, it checks ownership, saves the entry's
        /// bound data set and refreshes the entry. Without it, it reloads the entry by m_EntryID
        /// and then checks that the caller may read it. Either way the entry passed by ref is
        /// replaced or refreshed for the caller.
        /// </summary>
        public void updateEntry(ref TUserPhoneBookEnum.TUserPhoneBookEntry entry, bool validateAndSave)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("updateEntry", "({0},{1})", entry.m_EntryID, validateAndSave);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var dm = new DMPhoneClient();
                DataSetPhoneClient ds;
                if (validateAndSave)
                {
                    //Validate DataSet: Only owner can update entry
                    int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                    // A caller with no PBX user ID (0) may save only as an admin. isAdmin runs its
                    // own role assertion each time it is read.
                    if (UserID == 0 && !isAdmin)
                    {
                        throw new SSecurityException("No valid user context");
                    }
                    // Non-admins may save only their own entries. For example, a caller with ID 12
                    // saving an entry whose m_UserID is 15 gets AccessDenied unless isAdmin is
                    // true.
                    if (entry.m_UserID != UserID && !isAdmin)
                    {
                        throw new SArgumentException(SMessageResources.AccessDenied);
                    }

                    // The row and data set come from the entry's binding, and the whole bound data
                    // set, not only this row, is handed to updateDataSetWithUserPhoneBook.
                    var row = entry.GetBoundDataRow();
                    ds = entry.GetBoundDataSet();
                    // For a deleted row, the owner ID is copied before the entry is replaced with
                    // an empty one. After the replacement, entry.m_UserID no longer names the
                    // owner to notify.
                    if (row.RowState == DataRowState.Deleted)
                    {
                        dm.updateDataSetWithUserPhoneBook(ds);
                        int ownerID = entry.m_UserID;
                        entry = new TUserPhoneBookEnum.TUserPhoneBookEntry();
                        UserNotifyQueue.NotifyPersonalPhonebookReload(ownerID);
                    }
                    else
                    {
                        // After the save, the entry is re-initialized from the row, so the caller
                        // gets the row's post-save state through the ref parameter before the
                        // owner's clients are told to reload.
                        dm.updateDataSetWithUserPhoneBook(ds);
                        entry.Init(row);
                        UserNotifyQueue.NotifyPersonalPhonebookReload(entry.m_UserID);
                    }
                }
                else
                {
                    // GetBoundDataSet may fail for an entry that has no binding. Any exception
                    // falls back to a new, empty data set for the reload.
                    try
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        ds = new DataSetPhoneClient();
                    }
                    // The owner is known only after the row is loaded, so the read check must come
                    // after Init. A caller reading someone else's entry fails here unless they
                    // hold a phone book read, write or admin role.
                    var row = dm.fillDataSetWithSinglePhoneBookEntry(ds, entry.m_EntryID);
                    entry.Init(row);
                    AssertPersonalEntriesReadable(new[] { entry });
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves a batch of changed and deleted entries in one data set and replaces tEnum with the
        /// saved state. Every entry's owner is checked before anything is written, so one foreign
        /// entry rejects the whole batch. For example, a caller with ID 12 sending entries owned by
        /// 12 and 15 saves nothing unless isAdmin is true.
        /// </summary>
        public void updateEnum(ref TUserPhoneBookEnum tEnum)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("updateEnum", "()");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var dm = new DMPhoneClient();
                //Validate DataSet: Only owner can update entry
                TUserPhoneBookEnum.TUserPhoneBookEntry refEntry = getFirstEntry(tEnum);
                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                // The same rule as in updateEntry: ID 0 is rejected unless the caller passes the
                // admin role check.
                if (UserID == 0 && !isAdmin)
                {
                    throw new SSecurityException("No valid user context");
                }
                foreach (TUserPhoneBookEnum.TUserPhoneBookEntry e in tEnum.UserPhoneBookEntries)
                {
                    ClassTrace.TraceVerbose("updateEnum", "Entry: {0},{1},{2}", e.m_Name, e.m_Number, e.m_Hide);
                    // isAdmin is read again for each entry that is not the caller's, and each read
                    // repeats the role assertion.
                    if (e.m_UserID != UserID && !isAdmin)
                    {
                        throw new SArgumentException(SMessageResources.AccessDenied);
                    }
                }
                foreach (TUserPhoneBookEnum.TUserPhoneBookEntry e in tEnum.UserPhoneBookDeletedEntries)
                {
                    if (e.m_UserID != UserID && !isAdmin)
                    {
                        throw new SArgumentException(SMessageResources.AccessDenied);
                    }
                }
                //Update entries
                if (refEntry != null)
                {
                    // autoCreate true means entries with no bound data set still get a fresh
                    // DataSetPhoneClient to write into. Entries bound to different data sets make
                    // CheckEnumDataSet throw before anything is saved.
                    DataSetPhoneClient ds = CheckEnumDataSet(tEnum, true);
                    tEnum.UpdateDataSet(ref ds);
                    dm.updateDataSetWithUserPhoneBook(ds);

                    // tEnum is rebuilt from the saved data set so the ref parameter hands the
                    // stored state back to the client.
                    tEnum = new TUserPhoneBookEnum(ds);
                    UserNotifyQueue.NotifyPersonalPhonebookReload(refEntry.m_UserID);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads each listed entry again by m_EntryID into one new data set and returns a new enum
        /// built from it; the ref argument itself is not changed. Entries whose IDs load nothing
        /// are not in the result. The read check runs on the loaded entries, because ownership
        /// comes from the stored rows rather than from what the client sent.
        /// </summary>
        public TUserPhoneBookEnum reloadEnum(ref TUserPhoneBookEnum tEnum)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("reloadEnum", "()");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var dm = new DMPhoneClient();

                //fill in entries (only existing)
                var ds = new DataSetPhoneClient();
                foreach (var e in tEnum.UserPhoneBookEntries)
                {
                    dm.fillDataSetWithSinglePhoneBookEntry(ds, e.m_EntryID);
                }
                var result = new TUserPhoneBookEnum(ds);
                AssertPersonalEntriesReadable(result.UserPhoneBookEntries);
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Returns the caller's own personal phone book. Unlike updateEntry and updateEnum, a user
        /// ID of 0 is rejected here with no admin exception.
        /// </summary>
        public TUserPhoneBookEnum getEnum(TOrderBy[] orderByList)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("getEnum", "()");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (UserID == 0)
                {
                    throw new SSecurityException("No valid user context");
                }
                var dm = new DMPhoneClient();
                var ds = new DataSetPhoneClient();
                dm.fillDataSetWithUserPhonebook(ds, UserID);
                return new TUserPhoneBookEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same lookup as getEnum, but the enum is built with false as its second argument.
        /// getPersonalPhoneBook passes the same value for its read-only variant.
        /// </summary>
        public TUserPhoneBookEnum getEnumNotForUpdate(TOrderBy[] orderByList)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("getEnum", "()");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (UserID == 0)
                {
                    throw new SSecurityException("No valid user context");
                }
                var dm = new DMPhoneClient();
                var ds = new DataSetPhoneClient();
                dm.fillDataSetWithUserPhonebook(ds, UserID);
                return new TUserPhoneBookEnum(ds, false);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Writable variant: the private overload builds the enum with true as its second argument.
        /// </summary>
        public TUserPhoneBookEnum getPersonalPhoneBook(int UserID, TOrderBy[] orderByList)
        {
            return getPersonalPhoneBook(UserID, orderByList, false);
        }


        /// <summary>
        /// Read-only variant: the private overload builds the enum with false as its second
        /// argument.
        /// </summary>
        public TUserPhoneBookEnum getPersonalPhoneBookForReadOnly(int UserID, TOrderBy[] orderByList)
        {
            return getPersonalPhoneBook(UserID, orderByList, true);
        }

        /// <summary>
        /// Reading another user's book requires UserPhoneBookReadOnly or UserPhoneBookWriteable,
        /// and reading one's own requires accessRoles. For example, caller 7 asking for user 9
        /// takes the first branch. No check for user ID 0 is made here.
        /// </summary>
        private TUserPhoneBookEnum getPersonalPhoneBook(int UserID, TOrderBy[] orderByList, bool readOnly)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getPersonalPhoneBook",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("getPersonalPhoneBook", "(UserID:{0}, ..., ReadOnly;: {1})", UserID, readOnly);

                if (SWSSecurityManager.GetCurrentIpPbxUserID() != UserID)
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserPhoneBookReadOnly,
                        BuildInRoles.UserPhoneBookWriteable);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dm = new DMPhoneClient();
                var ds = new DataSetPhoneClient();
                dm.fillDataSetWithUserPhonebook(ds, UserID);
                return new TUserPhoneBookEnum(ds, !readOnly);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getPersonalPhoneBook", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Resolves the target user, checks roles, reads the user's last sync-with-update timestamp
        /// and then either answers with metadata only or queries FederationDataAdapter. Both paths
        /// stamp the result with the timestamp, this process's reference and the federation
        /// endpoint type.
        /// </summary>
        public PersonalContactResult GetPersonalContacts(PersonalContactQuery query)
        {
            string sMethodName = "GetPersonalContacts";
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPersonalContacts",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo(sMethodName, $"UserId: {query.UserId}");
                // The whole query is written to the trace as indented JSON at Info level.
                SWConfigDataSharedLib.Tracing.STrace.WriteBlock(ClassTrace, TraceLevel.Info,
                    JsonConvert.SerializeObject(query, Newtonsoft.Json.Formatting.Indented));
                
                int iCurrentUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                // UserId 0 is replaced by the caller's ID before the role check, so it takes the
                // own-book branch. For example, caller 7 sending 0 becomes UserId 7 and only
                // accessRoles are asserted.
                if (query.UserId == 0)
                    query.UserId = iCurrentUserID;

                if (iCurrentUserID != query.UserId)
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserPhoneBookReadOnly,
                        BuildInRoles.UserPhoneBookWriteable);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The timestamp is read before the branch so that both return paths carry the same
                // value.
                var lastSyncWithUpdate =
                    ContactSync.GetLastSyncWithUpdateTimestamp(
                        FederatedIdentityImporter.GetUserOid(query.UserId));

                // With DisableBackend set, no contact query is made. The result holds only the
                // timestamp, process reference and endpoint type.
                if (query.SearchFlags.HasFlag(PersonalContactSearchFlags.DisableBackend))
                {
                    return new PersonalContactResult()
                    {
                        ServerProcessId = ms_lServerProcessRef,
                        Timestamp = lastSyncWithUpdate,
                        FederationEndpointType = FederatedIdentityImporter.FederationEndpointType,
                    };
                }

                // The adapter returns the contact result, whose metadata fields are then
                // overwritten with this server's values.
                var phoneClientAdapter = new FederationDataAdapter();
                var ret = phoneClientAdapter.GetPersonalContacts(query);
                ret.Timestamp = lastSyncWithUpdate;
                ret.ServerProcessId = ms_lServerProcessRef;
                ret.FederationEndpointType = FederatedIdentityImporter.FederationEndpointType;
                return ret;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(sMethodName, "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns a default-constructed entry without diagnostics, tracing or a role check.
        /// </summary>
        public TPBXPhoneBookEntry GetPBXPhoneEntry()
        {
            return new TPBXPhoneBookEntry();
        }


        /// <summary>
        /// Older signature: forwards to GetPBXPhonebookElementsEx and discards the user e-mail
        /// address list that this signature cannot return.
        /// </summary>
        public void GetPBXPhonebookElements(int iUserID, bool bAllEntries, bool bStatus, bool bRichStatus,
            long lClientTimestamp,
            out TPBXEditablePhonebookEntryData[] aEntryList,
            out TPBXPhonebookExternalNumberData[] aExternalNumberEntryList,
            out TPBXPhonebookInternalNumberData[] aInternalNumberListEntryList,
            out TPBXPhonebookPublicNumberData[] aPublicNumberEntryList,
            out TPBXPhonebookUserData[] aUserEntryList,
            out TPBXPhonebookGroupData[] aGroupEntryList,
            out TPBXPhonebookSiteData[] aSiteList,
            out long[] aDeletedEntries,
            out TPBXPhonebookStatusEntry2[] aStatusEntries,
            out TPBXPhonebookRichStatusEntry[] aRichStatusEntries,
            out long lServerTimeStamp,
            out long lServerProcessRef)
        {
            TPBXPhonebookUserEmailAddressData[] aUserEmailAddressList;
            GetPBXPhonebookElementsEx(iUserID, bAllEntries, bStatus, bRichStatus, lClientTimestamp,
                out aEntryList,
                out aExternalNumberEntryList,
                out aInternalNumberListEntryList,
                out aPublicNumberEntryList,
                out aUserEntryList,
                out aGroupEntryList,
                out aSiteList,
                out aUserEmailAddressList,
                out aDeletedEntries,
                out aStatusEntries,
                out aRichStatusEntries,
                out lServerTimeStamp,
                out lServerProcessRef);
        }

        /// <summary>
        /// Collects the public phonebook, with changes measured against lClientTimestamp, into
        /// temporary lists and copies them into the out arrays. It then adds status and rich status
        /// entries when asked and traces the counts and elapsed time. If anything fails, the method
        /// ends with a fault and the out values never reach the client.
        /// </summary>
        public void GetPBXPhonebookElementsEx(int iUserID, bool bAllEntries, bool bStatus, bool bRichStatus,
            long lClientTimestamp,
            out TPBXEditablePhonebookEntryData[] aEntryList,
            out TPBXPhonebookExternalNumberData[] aExternalNumberEntryList,
            out TPBXPhonebookInternalNumberData[] aInternalNumberListEntryList,
            out TPBXPhonebookPublicNumberData[] aPublicNumberEntryList,
            out TPBXPhonebookUserData[] aUserEntryList,
            out TPBXPhonebookGroupData[] aGroupEntryList,
            out TPBXPhonebookSiteData[] aSiteList,
            out TPBXPhonebookUserEmailAddressData[] aUserEmailAddressList,
            out long[] aDeletedEntries,
            out TPBXPhonebookStatusEntry2[] aStatusEntries,
            out TPBXPhonebookRichStatusEntry[] aRichStatusEntries,
            out long lServerTimeStamp,
            out long lServerProcessRef)
        {
            try
            {
                var stopWatch = Stopwatch.StartNew();
                SDiagnostics.OnCallReceived(ClassTrace, "GetPBXPhonebookElements",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("GetPBXPhonebookElements", "({0},{1},{2},{3},{4})", iUserID, bAllEntries, bStatus,
                    bRichStatus,
                    lClientTimestamp);
                // The process reference is passed out on every successful call, so clients can
                // compare it with the value they got earlier.
                lServerProcessRef = ms_lServerProcessRef;
                // A user ID of 0 or below means the caller. Requesting another user's elements
                // requires adminRoles, which is stricter than the read roles that
                // getPersonalPhoneBook accepts.
                if (iUserID <= 0)
                    iUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (iUserID != SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // These are only starting capacities (200, 20 and 2); the lists grow as
                // PhonebookManager fills them.
                int iInitialListSizes = 200;

                List<TPBXEditablePhonebookEntryData> aEntryTmpList =
                    new List<TPBXEditablePhonebookEntryData>(iInitialListSizes);
                List<TPBXPhonebookExternalNumberData> aExternalNumberEntryTmpList =
                    new List<TPBXPhonebookExternalNumberData>(iInitialListSizes);
                List<TPBXPhonebookInternalNumberData> aInternalNumberListEntryTmpList =
                    new List<TPBXPhonebookInternalNumberData>(iInitialListSizes);
                List<TPBXPhonebookPublicNumberData> aPublicNumberEntryTmpList =
                    new List<TPBXPhonebookPublicNumberData>(iInitialListSizes);
                List<TPBXPhonebookUserData> aUserEntryTmpList = new List<TPBXPhonebookUserData>(iInitialListSizes);
                List<TPBXPhonebookGroupData> aGroupEntryTmpList = new List<TPBXPhonebookGroupData>(20);
                List<TPBXPhonebookSiteData> aSiteTmpList = new List<TPBXPhonebookSiteData>(2);
                List<TPBXPhonebookUserEmailAddressData> aUserEmailAddressEntryTmpList =
                    new List<TPBXPhonebookUserEmailAddressData>(iInitialListSizes);
                // Asking for all entries replaces the client's timestamp with long.MinValue, the
                // lowest possible value. The replaced value also reaches the status and rich
                // status queries further down.
                if (bAllEntries)
                {
                    lClientTimestamp = long.MinValue;
                    PhonebookManager.GetPublicPhonebook(false, lClientTimestamp, out lServerTimeStamp, aEntryTmpList,
                        aInternalNumberListEntryTmpList,
                        aPublicNumberEntryTmpList, aExternalNumberEntryTmpList, aGroupEntryTmpList, aUserEntryTmpList,
                        aSiteTmpList, aUserEmailAddressEntryTmpList, out aDeletedEntries);
                }
                else
                {
                    PhonebookManager.GetPublicPhonebook(false, lClientTimestamp, out lServerTimeStamp, aEntryTmpList,
                        aInternalNumberListEntryTmpList,
                        aPublicNumberEntryTmpList, aExternalNumberEntryTmpList, aGroupEntryTmpList, aUserEntryTmpList,
                        aSiteTmpList, aUserEmailAddressEntryTmpList,
                        out aDeletedEntries);
                }

                aEntryList = aEntryTmpList.ToArray();
                aExternalNumberEntryList = aExternalNumberEntryTmpList.ToArray();
                aInternalNumberListEntryList = aInternalNumberListEntryTmpList.ToArray();
                aPublicNumberEntryList = aPublicNumberEntryTmpList.ToArray();
                aUserEntryList = aUserEntryTmpList.ToArray();
                aGroupEntryList = aGroupEntryTmpList.ToArray();
                aSiteList = aSiteTmpList.ToArray();
                aUserEmailAddressList = aUserEmailAddressEntryTmpList.ToArray();

                // The cleanup flag stays true unless the caller asks for their own ID and holds
                // UserStatusReadAll or UserPhoneBookAdmin. An admin asking for another user's ID
                // therefore still passes true.
                bool bForceCleanUp = true;
                if (iUserID == SWSSecurityManager.GetCurrentIpPbxUserID())
                {
                    if (SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.UserStatusReadAll.ToString()) 
                    || SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.UserPhoneBookAdmin.ToString()))
                    {
                        bForceCleanUp = false; // if some has enough power to read status of other user she has enough for public phonebook
                    }
                }

                // When status is not requested, empty arrays are used rather than null, so the
                // Length reads in the trace below always work.
                if (bStatus)
                {
                    aStatusEntries =
                        PhonebookManager.GetStatusEntriesEx(lClientTimestamp, SyncManager.iSideID, iUserID,
                                bForceCleanUp)
                            .ToArray();
                }
                else
                {
                    aStatusEntries = new TPBXPhonebookStatusEntry2[0];
                }

                if (bRichStatus)
                {
                    // The rich status query gets a new empty list as its last argument.
                    aRichStatusEntries =
                        PhonebookManager.GetRichStatusEntries(lClientTimestamp, SyncManager.iSideID,
                                iUserID,
                                bForceCleanUp, new List<QualilifiedEntityID>())
                            .ToArray();
                }
                else
                {
                    aRichStatusEntries = new TPBXPhonebookRichStatusEntry[0];
                }

                // The total is used only for the completion trace.
                int iEntryCount = aEntryList.Length
                                  + aExternalNumberEntryList.Length
                                  + aInternalNumberListEntryList.Length
                                  + aPublicNumberEntryList.Length
                                  + aUserEntryList.Length
                                  + aGroupEntryList.Length
                                  + aSiteList.Length
                                  + aUserEmailAddressList.Length;
                stopWatch.Stop();
                ClassTrace.TraceInfo("GetPBXPhonebookElements",
                    $"Done in {stopWatch.Elapsed}, PhoneBookEntries {iEntryCount}, StatusEntries: {aStatusEntries.Length}, RichStatus: {aRichStatusEntries.Length} ");
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPBXPhonebookElements", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns SyncManager.iSideID after the accessRoles check.
        /// </summary>
        public int GetLocalSiteID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLocalSiteID",
                SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
            ClassTrace.TraceInfo("GetLocalSiteID", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return SyncManager.iSideID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetLocalSiteID", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Requires ConfigPhoneBookWriteable. The new row is saved first; only then is the public
        /// phonebook marked dirty, the change reported and clients told to reload. The returned
        /// EntryID is read from the row after the save. A failed save throws before any
        /// notification.
        /// </summary>
        public int addEditablePhoneBookEntry(string Name, string Number, string SearchNumber, string Description,
            bool Hide)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "addEditablePhoneBookEntry",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("addEditablePhoneBookEntry", "({0},{1},{2},{3},{4})", Name, Number, SearchNumber,
                    Description, Hide);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigPhoneBookWriteable);
                var dm = new DMEditablePhoneBook();
                var ds = new DataSetEditablePhoneBook();
                // A new data set is used, so the row is the only change updateDataSet receives.
                DataSetEditablePhoneBook.EditablePhonebookRow row =
                    ds.EditablePhonebook.AddEditablePhonebookRow(Name, Number, SearchNumber, Description, Hide);
                dm.updateDataSet(ds);
                PhonebookManager.SetDirty();
                ChangeManager.NotifyEditablePhonebookEntryChanged(row.EntryID, DataModification.Created);
                UserNotifyQueue.NotifyPhonebookReload();
                return row.EntryID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addEditablePhoneBookEntry", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads the entry by ID and requires exactly one row; an unknown ID loads zero rows and
        /// raises InvalidEntry. All five fields are overwritten, so callers must send the values
        /// they want to keep as well.
        /// </summary>
        public void modifyEditablePhoneBookEntry(int EntryID, string Name, string Number, string SearchNumber,
            string Description, bool Hide)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "modifyEditablePhoneBookEntry",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("modifyEditablePhoneBookEntry", "({0},{1},{2},{3},{4},{5})", EntryID, Name, Number,
                    SearchNumber, Description, Hide);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigPhoneBookWriteable);
                var dm = new DMEditablePhoneBook();
                var ds = new DataSetEditablePhoneBook();
                dm.fillDataSet(ref ds, EntryID, true);
                if (ds.EditablePhonebook.Rows.Count != 1)
                {
                    throw new SArgumentException(SMessageResources.InvalidEntry);
                }
                DataSetEditablePhoneBook.EditablePhonebookRow row =
                    (DataSetEditablePhoneBook.EditablePhonebookRow) ds.EditablePhonebook.Rows[0];
                row.Name = Name;
                row.Number = Number;
                row.SearchNumber = SearchNumber;
                row.Description = Description;
                row.Hide = Hide;

                // Notifications follow the save in the same order as in addEditablePhoneBookEntry
                // and report the entry as Modified.
                dm.updateDataSet(ds);
                PhonebookManager.SetDirty();
                ChangeManager.NotifyEditablePhonebookEntryChanged(EntryID, DataModification.Modified);
                UserNotifyQueue.NotifyPhonebookReload();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("modifyEditablePhoneBookEntry", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Uses the same single-row load check as modifyEditablePhoneBookEntry, marks the row
        /// deleted and saves it, then sends the Deleted change and reload notifications.
        /// </summary>
        public void deleteEditablePhoneBookEntry(int EntryID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "deleteEditablePhoneBookEntry",
                    SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberOfWebserviceCalls);
                ClassTrace.TraceInfo("deleteEditablePhoneBookEntry", "({0})", EntryID);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigPhoneBookWriteable);
                var dm = new DMEditablePhoneBook();
                var ds = new DataSetEditablePhoneBook();
                dm.fillDataSet(ref ds, EntryID, true);
                if (ds.EditablePhonebook.Rows.Count != 1)
                {
                    throw new SArgumentException(SMessageResources.InvalidEntry);
                }
                // Marking the row deleted inside the data set is what lets updateDataSet remove
                // the entry from storage.
                DataSetEditablePhoneBook.EditablePhonebookRow row =
                    (DataSetEditablePhoneBook.EditablePhonebookRow) ds.EditablePhonebook.Rows[0];

                ((DataRow) row).Delete();
                dm.updateDataSet(ds);
                PhonebookManager.SetDirty();
                ChangeManager.NotifyEditablePhonebookEntryChanged(EntryID, DataModification.Deleted);
                UserNotifyQueue.NotifyPhonebookReload();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("modifyEditablePhoneBookEntry", "Failed with {0}", ex.Message);
                throw new System.ServiceModel.FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /*
         * private stuff
         */

        private void AssertPersonalEntriesReadable(IEnumerable<TUserPhoneBookEnum.TUserPhoneBookEntry> entries)
        {
            // Needs no extra role when every entry belongs to the caller, and an empty list passes
            // unchecked. At the first entry owned by someone else, it asserts one of the phone
            // book read, write or admin roles once and stops. For example, entries owned by 12, 12
            // and 15 for caller 12 trigger a single assertion at the third entry.
            int currentUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
            foreach (TUserPhoneBookEnum.TUserPhoneBookEntry e in entries)
            {
                if (e.m_UserID != currentUserID)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserPhoneBookReadOnly,
                        BuildInRoles.UserPhoneBookWriteable, BuildInRoles.UserPhoneBookAdmin);
                    return;
                }
            }
        }

        /// <summary>
        /// Picks the live list first and the deleted list second; it returns null only when both
        /// lists are empty.
        /// </summary>
        private TUserPhoneBookEnum.TUserPhoneBookEntry getFirstEntry(TUserPhoneBookEnum tEnum)
        {
            if (tEnum.UserPhoneBookEntries.Length > 0)
            {
                return tEnum.UserPhoneBookEntries[0];
            }
            else if (tEnum.UserPhoneBookDeletedEntries.Length > 0)
            {
                return tEnum.UserPhoneBookDeletedEntries[0];
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Finds the one data set that the enum's bound entries share, checking live entries first
        /// and deleted ones second. When there is none, it returns a new data set if autoCreate is
        /// set and null otherwise.
        /// </summary>
        private DataSetPhoneClient CheckEnumDataSet(TUserPhoneBookEnum tEnum, bool autoCreate)
        {
            DataSetPhoneClient ds = null;
            CheckEnumDataSet(ref ds, tEnum.UserPhoneBookEntries);
            CheckEnumDataSet(ref ds, tEnum.UserPhoneBookDeletedEntries);
            if (ds == null && autoCreate)
            {
                return new DataSetPhoneClient();
            }
            else
            {
                return ds;
            }
        }

        /// <summary>
        /// Entries with an empty m_DataRowId are treated as unbound and skipped. The first bound
        /// entry fixes ds, and any later bound entry whose data set is a different object, compared
        /// by reference, throws.
        /// </summary>
        private void CheckEnumDataSet(ref DataSetPhoneClient ds, TUserPhoneBookEnum.TUserPhoneBookEntry[] entries)
        {
            foreach (TUserPhoneBookEnum.TUserPhoneBookEntry e in entries)
            {
                if (!e.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = e.GetBoundDataSet();
                    }
                    else if (ds != e.GetBoundDataSet())
                    {
                        throw new SSystemCodeException(
                            "Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }

        /// <summary>
        /// Turns the adminRoles assertion into a flag. Every exception counts as "not admin", and
        /// each read asserts again, since the value is never cached.
        /// </summary>
        private bool isAdmin
        {
            get
            {
                try
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
