/*
 * Serves group configuration over WCF: it checks the caller's role, loads group rows from the
 * database into a DataSetGroups through DMGroup, and hands them to clients wrapped as TGroupEnum
 * and TGroupEntry transport objects. Data sets can outlive a single request: DataRowStore.Instance
 * keeps them under a Guid, so later calls can page through the same rows, add groups to them, or
 * save edits made to them, and Clear releases them. A save writes the data set back through
 * DMGroup. It then marks the phonebook dirty and queues a sync update when rows changed, runs
 * change detection that may trigger a phonebook reload, and resets the group list of every
 * federated principal. Most public methods turn any exception into a FaultException<TException>
 * built by SSoapException, after tracing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.Server.PhonebookManager;
using RenviLix.Security;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.Groups;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SWConfigDataSharedLib.Config;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Factories;
using RenviLix.Utils;
using RenviLix.Extensions;
using System.Data;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller;
using Membership = IpPbx.Configuration.Controller.Model.Membership;
using RenviLix.Server.Licensing;
using GroupEntry = IpPbx.Configuration.Controller.Model.GroupEntry;

namespace RenviLix.WebServices
{
    /// <summary>
    /// One instance serves every client, and with ConcurrencyMode.Multiple calls run on it in
    /// parallel, so anything held in fields is shared by all concurrent requests; the unlimited
    /// object-graph size lets large group enums serialize in one message.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CGroupEnumImpl : IGroupEnum
    {
        /// <summary>
        /// Static and shared by all calls; reloadEnum, getValueLists and addGroupToDataSet set its
        /// Function property before tracing, and that property is shared too.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.TMGroups, typeof(CGroupEnumImpl));

        /// <summary>
        /// Roles accepted for read operations; the whole array is passed to
        /// AssertCallingPrincipalRole. These are public instance fields on the single service
        /// object, so changing them changes the checks for every caller.
        /// </summary>
        public BuildInRoles[] accessRoles = new BuildInRoles[2]
        {
            BuildInRoles.Administrators,
            BuildInRoles.Users
        };

        /// <summary>
        /// Roles required for operations that write to the database or change flags; only
        /// Administrators.
        /// </summary>
        public BuildInRoles[] writeRoles = new BuildInRoles[1]
        {
            BuildInRoles.Administrators
        };

        /// <summary>
        /// Does nothing and checks no role, so a successful return shows only that the service
        /// answered.
        /// </summary>
        public void Ping()
        {
        }

        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.Call);
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                // The list is the one for the AdminClient client type.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // Failures are traced and rethrown as a typed SOAP fault, so a WCF client receives
                // a FaultException<TException> rather than a generic fault.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.Call);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Users);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The ID is returned and the name comes back through the out parameter; both are read only
        /// after the Users role check has passed.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.Call);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Users);
                int currentIpPbxUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return currentIpPbxUserID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.Call);
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // The caller's version comes from SServerContext.Current; a version that is not a
                // key of the supported AdminClient versions dictionary raises
                // SConfigDataException, which reaches the client as a fault.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(SServerContext.Current.ClientVersion))
                {
                    throw new SConfigDataException(SMessageResources.E_PHONE_CLIENT_VERSION, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient), SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Turns the role assertion into a boolean: the SSecurityAccessException that
        /// AssertCallingPrincipalRole throws for a missing role becomes false, and any other error
        /// becomes a fault.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.Call);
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
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// No role is asserted before the lookup.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.Call);
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.Call);
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Drops the data set kept in DataRowStore under RowId, ending the server-side state that
        /// paging and editing calls reuse by that id.
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear", SPerformanceCounterManager.CounterName.Call);
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// A newly built, empty DataSetGroups supplies the Groups table, so the order-by list comes
        /// from the table's definition and not from loaded rows.
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return TOrderBy.CreateTransportOrderByList(OrderByFactory.generateCompleteOrderByList(new DataSetGroups().Groups));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Works in two modes: with validateAndSave it checks the license, fills default IDs, saves
        /// the entry's bound data set and runs the follow-up notifications; without it, it only
        /// reloads the entry's group from the database into the entry. The caller's entry is
        /// replaced or refreshed through ref.
        /// </summary>
        public void updateEntry(ref TGroupEnum.TGroupEntry entry, bool validateAndSave)
        {
            DataSetGroups dataSetGroups = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry", SPerformanceCounterManager.CounterName.Call);
                // Saving needs writeRoles; a reload only needs accessRoles.
                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }
                DMGroup dMGroup = new DMGroup();
                if (validateAndSave)
                {
                    // The license check runs before anything is written, so a rejected entry
                    // leaves the data set unchanged and dataSetGroups still null.
                    ValidateVoiceTranscriptionLicense(entry);
                    
                    // Defaults go into the entry before it is bound to its row, so the saved row
                    // carries them.
                    AddMissingIds(entry);
                    DataSetGroups.GroupsRow boundDataRow = entry.GetBoundDataRow();
                    // The detector receives the row as it was found before the save, so it can
                    // compare with the saved row later; the second lookup asks for an empty row
                    // when none is found, so a new entry still has a row to save.
                    GroupEnumChangeDetector groupEnumChangeDetector = new GroupEnumChangeDetector(boundDataRow, entry);
                    boundDataRow = entry.GetBoundDataRow(bGetEmptyRowIfNotFound: true);
                    dataSetGroups = entry.GetBoundDataSet();
                    // For a deleted row the caller gets back an empty TGroupEntry, and the
                    // phonebook and sync are notified without checking the count; in the update
                    // branch they are notified only when updateDataSet returns a count above zero.
                    if (boundDataRow.RowState == DataRowState.Deleted)
                    {
                        dMGroup.updateDataSet(dataSetGroups);
                        entry = new TGroupEnum.TGroupEntry();
                        PhonebookManager.SetDirty();
                        SyncManager.EnqueueSendUpdateMessage();
                    }
                    else
                    {
                        int num = dMGroup.updateDataSet(dataSetGroups);
                        // Re-initialises the caller's ref entry from the row after the save, so
                        // the client sees the stored values.
                        entry.Init(boundDataRow);
                        if (num > 0)
                        {
                            PhonebookManager.SetDirty();
                            SyncManager.EnqueueSendUpdateMessage();
                        }
                    }
                    // Detection runs after the save against the current row, and the phonebook
                    // reload notification is sent only when the detector reports it is needed.
                    groupEnumChangeDetector.detectChanges(boundDataRow);
                    if (groupEnumChangeDetector.IsPhonebookReloadRequired)
                    {
                        UserNotifyQueue.NotifyPhonebookReload();
                    }
                    // Every federated principal has its group list reset after a save, whether or
                    // not any rows changed.
                    SLoginManager.GetAllFederatedPrincipals().ForEach(delegate (SFederatedPrincipal x)
                    {
                        x.ResetGroupList();
                    });
                }
                else
                {
                    // Reload path: if the entry's bound data set cannot be obtained, a new empty
                    // one is used, and the group with m_GroupID is loaded into it and copied back
                    // into the entry.
                    try
                    {
                        dataSetGroups = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        dataSetGroups = new DataSetGroups();
                    }
                    entry.Init(dMGroup.selectSingleEntry(ref dataSetGroups, entry.m_GroupID, false));
                }
            }
            catch (Exception ex)
            {
                // Any pending edits in the data set are rolled back so that a data set kept in the
                // store keeps no half-applied changes; the variable is still null when the failure
                // happened before a data set was obtained.
                dataSetGroups?.RejectChanges();
                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves a whole enum in one data set. Defaults are filled into every live entry, but
        /// deleted entries get none. An enum with neither live nor deleted entries passes the role
        /// check and then does nothing. On success the caller's ref enum is replaced by one rebuilt
        /// from the saved data set.
        /// </summary>
        public void updateEnum(ref TGroupEnum tEnum)
        {
            DataSetGroups dataSetGroups = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMGroup dMGroup = new DMGroup();
                TGroupEnum.TGroupEntry firstEntry = getFirstEntry(tEnum);
                TGroupEnum.TGroupEntry[] groupsEntries = tEnum.GroupsEntries;
                foreach (TGroupEnum.TGroupEntry entry in groupsEntries)
                {
                    AddMissingIds(entry);
                }
                if (firstEntry != null)
                {
                    ValidateVoiceTranscriptionLicense(tEnum);
                    // All bound entries must share one data set, otherwise CheckEnumDataSet
                    // throws; with no bound entries a new data set is created.
                    dataSetGroups = CheckEnumDataSet(tEnum, true);
                    // The detector is built before the enum's values are written into the data
                    // set, so it still sees the state before the changes.
                    GroupEnumChangeDetector groupEnumChangeDetector = new GroupEnumChangeDetector(dataSetGroups, tEnum);
                    tEnum.UpdateDataSet(ref dataSetGroups);
                    int num = dMGroup.updateDataSet(dataSetGroups);
                    tEnum = new TGroupEnum(dataSetGroups);
                    if (num > 0)
                    {
                        PhonebookManager.SetDirty();
                        SyncManager.EnqueueSendUpdateMessage();
                    }
                    // As in updateEntry, detection and the principals' group-list reset run after
                    // the save; only the dirty flag and the sync message depend on the update
                    // count.
                    groupEnumChangeDetector.detectChanges(dataSetGroups);
                    if (groupEnumChangeDetector.IsPhonebookReloadRequired)
                    {
                        UserNotifyQueue.NotifyPhonebookReload();
                    }
                    SLoginManager.GetAllFederatedPrincipals().ForEach(delegate (SFederatedPrincipal x)
                    {
                        x.ResetGroupList();
                    });
                }
            }
            catch (Exception ex)
            {
                dataSetGroups?.RejectChanges();
                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Builds a new data set by loading each entry's m_GroupID one at a time, so the result no
        /// longer uses the data set the entries were bound to; an empty enum comes back empty.
        /// </summary>
        public void reloadEnum(ref TGroupEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMGroup dMGroup = new DMGroup();
                DataSetGroups dataSetGroups = new DataSetGroups();
                TGroupEnum.TGroupEntry[] groupsEntries = tEnum.GroupsEntries;
                foreach (TGroupEnum.TGroupEntry tGroupEntry in groupsEntries)
                {
                    dMGroup.fillDataSetByID(ref dataSetGroups, new OrderBy[0], tGroupEntry.m_GroupID, DMGroup.embeddedSubTables);
                }
                tEnum = new TGroupEnum(dataSetGroups);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TValueList[] getValueLists(uint ValueLists)
        {
            ClassTrace.Function = "getValueLists";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getValueLists", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMGroup dMGroup = new DMGroup();
                // The raw number is cast directly to DMGroup.ValueLists, so the client must send
                // values of that enum type.
                var valueLists = dMGroup.getValueLists((DMGroup.ValueLists)ValueLists);
                return TValueList.GetTransport(valueLists);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getValueLists", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads the group into a temporary data set and adds it to the client's stored data set
        /// through addGroupToDataSet; an unknown ID raises UserDbException with UNKNOWN_GROUP,
        /// which reaches the client as a fault.
        /// </summary>
        public TGroupEnum.TGroupEntry addGroupByGroupID(Guid DataRowID, int GroupID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "addGroupByGroupID", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMGroup dMGroup = new DMGroup();
                DataSetGroups dataSetGroups = new DataSetGroups();
                dMGroup.fillDataSetByID(ref dataSetGroups, new OrderBy[0], GroupID, DMGroup.embeddedSubTables);
                if (dataSetGroups.Groups.Rows.Count == 0)
                {
                    throw new UserDbException(UserDbException.Err.UNKNOWN_GROUP, "Group Not Found");
                }
                return addGroupToDataSet(DataRowID, dataSetGroups.Groups[0]);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addGroupByGroupID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same as addGroupByGroupID but looks the group up by name; if several rows come back,
        /// only the first is added.
        /// </summary>
        public TGroupEnum.TGroupEntry addGroupByGroupName(Guid DataRowID, string GroupName)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "addGroupByGroupName", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMGroup dMGroup = new DMGroup();
                DataSetGroups dataSetGroups = new DataSetGroups();
                dMGroup.fillDataSetByName(ref dataSetGroups, GroupName, DMGroup.embeddedSubTables);
                if (dataSetGroups.Groups.Rows.Count == 0)
                {
                    throw new UserDbException(UserDbException.Err.UNKNOWN_GROUP, "Group Not Found");
                }
                return addGroupToDataSet(DataRowID, dataSetGroups.Groups[0]);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addGroupByGroupName", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Finds the target data set: Guid.Empty means a new one, otherwise the one stored under
        /// DataRowID, with a new one and a warning if that lookup throws. A group already present
        /// once is refreshed with selectSingleEntry; otherwise the whole temporary data set, child
        /// tables included, is merged in with preserveChanges false. For example, adding group 12
        /// to a set that holds it refreshes that row, and adding it to a set without it merges the
        /// row in. Either way the returned entry wraps the row with that GroupID.
        /// </summary>
        private TGroupEnum.TGroupEntry addGroupToDataSet(Guid DataRowID, DataSetGroups.GroupsRow groupRowToBeAdded)
        {
            DataSetGroups dataSetGroups = null;
            try
            {
                DMGroup dMGroup = new DMGroup();
                if (DataRowID.Equals(Guid.Empty))
                {
                    dataSetGroups = new DataSetGroups();
                    ClassTrace.Function = "addGroupToDataSet";
                    ClassTrace.TraceInfo("Creating new DataSet.");
                    ClassTrace.Function = "";
                }
                else
                {
                    try
                    {
                        dataSetGroups = (DataSetGroups)DataRowStore.Instance[DataRowID].dataRow.Table.DataSet;
                    }
                    catch
                    {
                        dataSetGroups = new DataSetGroups();
                        ClassTrace.Function = "addGroupToDataSet";
                        ClassTrace.TraceWarning("DataSet was not found. Creating new One");
                        ClassTrace.Function = "";
                    }
                }
                int groupID = groupRowToBeAdded.GroupID;
                if (dataSetGroups.Groups.Select("GroupID=" + groupID).Length == 1)
                {
                    dMGroup.selectSingleEntry(ref dataSetGroups, groupID, false);
                }
                else
                {
                    dataSetGroups.Merge(groupRowToBeAdded.Table.DataSet, preserveChanges: false);
                }
                return new TGroupEnum.TGroupEntry((DataSetGroups.GroupsRow)dataSetGroups.Groups.Select("GroupID=" + groupID)[0]);
            }
            catch (Exception)
            {
                // Pending changes in the target data set are rolled back before the exception goes
                // on to the public caller, which turns it into a fault.
                if (dataSetGroups != null)
                {
                    dataSetGroups.RejectChanges();
                }
                throw;
            }
        }

        /// <summary>
        /// Loads the SignalRelation child rows for the entry's bound row into the entry's bound
        /// data set and returns them; the entry must already be bound to a stored row.
        /// </summary>
        public TSignalRelationEnum GetSignalRelations(TGroupEnum.TGroupEntry tEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalRelations", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMGroup oDM = new DMGroup();
                DataSetGroups.GroupsRow boundDataRow = tEntry.GetBoundDataRow();
                DataSetGroups boundDataSet = tEntry.GetBoundDataSet();
                oDM.fillDataSetWithChildData(ref boundDataSet, boundDataRow, DMGroup.SubtableNames.SignalRelation);
                var otabRows = boundDataRow.GetSignalRelationsRows();
                return new TSignalRelationEnum(otabRows);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSignalRelations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Writes the given relations into the entry's bound data set and saves that data set; on
        /// failure its pending changes are rolled back.
        /// </summary>
        public void SetSignalRelations(TGroupEnum.TGroupEntry tEntry, TSignalRelationEnum tEntries)
        {
            DataSetGroups dataSetGroups = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetSignalRelations", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMGroup dMGroup = new DMGroup();
                tEntry.GetBoundDataRow();
                dataSetGroups = tEntry.GetBoundDataSet();
                tEntries.UpdateDataSet(ref dataSetGroups);
                dMGroup.updateDataSet(dataSetGroups);
            }
            catch (Exception ex)
            {
                dataSetGroups?.RejectChanges();
                ClassTrace.TraceError("SetSignalRelations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns whole or paged results. With aRowId empty it queries the database using the
        /// filters and order; otherwise it reuses the stored data set, and the filter and order
        /// arguments have no effect. firstRow 0 with a negative maxRows returns every row.
        /// Otherwise it returns a window: with 25 rows, firstRow 20 and maxRows 10, the end 30 is
        /// clamped to 25 and rows 20 to 24 are returned. A firstRow beyond the row count makes the
        /// array length negative, which throws, and that error becomes a fault.
        /// </summary>
        private TGroupEnum getEnumFilter(Guid aRowId, TOrderBy[] orderByList, DMGroup.SubtableNames sub, int firstRow, int maxRows, int GroupID, string Name, string InternalName, SBoolean isErveryoneGroup, bool forUpdate = true)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumFilter", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                TGroupEnum result;
                DMGroup dMGroup = new DMGroup();
                DataSetGroups dataSetGroups;
                if (aRowId.Equals(Guid.Empty))
                {
                    dataSetGroups = new DataSetGroups();
                    OrderBy[] arrOrderBy = TOrderBy.FromTransportOrderByList(orderByList);
                    dMGroup.fillDataSet(ref dataSetGroups, arrOrderBy, GroupID, Name, InternalName, isErveryoneGroup, sub);
                }
                else
                {
                    dataSetGroups = (DataSetGroups)DataRowStore.Instance[aRowId].dataRow.Table.DataSet;
                }
                if (firstRow == 0 && maxRows < 0)
                {
                    result = new TGroupEnum(dataSetGroups, forUpdate);
                }
                else
                {
                    if (maxRows < 0)
                    {
                        // A negative maxRows means "to the end"; int.MaxValue - firstRow keeps
                        // firstRow + maxRows from overflowing, for example firstRow 5 gives
                        // exactly int.MaxValue before clamping.
                        maxRows = int.MaxValue - firstRow;
                    }
                    int num = firstRow + maxRows;
                    if (num > dataSetGroups.Groups.Rows.Count)
                    {
                        num = dataSetGroups.Groups.Rows.Count;
                    }
                    DataRow[] array = new DataRow[num - firstRow];
                    for (int i = firstRow; i < num; i++)
                    {
                        array[i - firstRow] = dataSetGroups.Groups.Rows[i];
                    }
                    result = new TGroupEnum(array, forUpdate);
                }
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumFilter", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Always runs a new query and returns every match of the name filter, with the caller
        /// choosing forUpdate.
        /// </summary>
        public TGroupEnum ExecuteNameFilter(string szFilter, bool forUpdate)
        {
            return getEnumFilter(Guid.Empty, new TOrderBy[0], DMGroup.SubtableNames.All, 0, -1, 0, szFilter, "", SBoolean.NullBoolean, forUpdate);
        }

        /// <summary>
        /// When aRowId names a stored data set, szFilter and orderByList are not applied and the
        /// stored rows are paged instead.
        /// </summary>
        public TGroupEnum getEnumByNameFilter(Guid aRowId, int firstRow, int maxRows, string szFilter, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, orderByList, DMGroup.SubtableNames.All, firstRow, maxRows, 0, szFilter, "", SBoolean.NullBoolean);
        }

        public TGroupEnum getEnumByInternalNameFilter(Guid aRowId, int firstRow, int maxRows, string szFilter, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, orderByList, DMGroup.SubtableNames.All, firstRow, maxRows, 0, "", szFilter, SBoolean.NullBoolean);
        }

        public TGroupEnum getEnumByGroupIDFilter(Guid aRowId, int firstRow, int maxRows, int GroupID)
        {
            return getEnumFilter(aRowId, new TOrderBy[0], DMGroup.SubtableNames.All, firstRow, maxRows, GroupID, "", "", SBoolean.NullBoolean);
        }

        /// <summary>
        /// Always runs a new query for the group ID and returns the whole result.
        /// </summary>
        public TGroupEnum getEnumByGroupIDFilterEx(int GroupID, bool forUpdate)
        {
            return getEnumFilter(Guid.Empty, new TOrderBy[0], DMGroup.SubtableNames.All, 0, -1, GroupID, "", "", SBoolean.NullBoolean, forUpdate);
        }

        public TGroupEnum getEnumIsEveryoneGroups(Guid aRowId, int firstRow, int maxRows, bool IsEveryoneGroup)
        {
            // Passes -1 as GroupID where the other wrappers pass 0, and turns the bool into an
            // SBoolean filter.
            return getEnumFilter(aRowId, new TOrderBy[0], DMGroup.SubtableNames.All, firstRow, maxRows, -1, "", "", new SBoolean(IsEveryoneGroup));
        }

        /// <summary>
        /// Deleted entries are checked first; updateEnum uses the result only to tell an empty enum
        /// from a non-empty one.
        /// </summary>
        private TGroupEnum.TGroupEntry getFirstEntry(TGroupEnum tEnum)
        {
            if (tEnum.GroupsDeletedEntries.Length != 0)
            {
                return tEnum.GroupsDeletedEntries[0];
            }
            if (tEnum.GroupsEntries.Length != 0)
            {
                return tEnum.GroupsEntries[0];
            }
            return null;
        }

        /// <summary>
        /// Resolves the single data set shared by all bound entries, live and deleted; entries with
        /// an empty m_DataRowId are not bound and are skipped. With autoCreate, an enum with no
        /// bound entries gets a new data set instead of null.
        /// </summary>
        private DataSetGroups CheckEnumDataSet(TGroupEnum tEnum, bool autoCreate)
        {
            DataSetGroups ds = null;
            CheckEnumDataSet(ref ds, tEnum.GroupsEntries);
            CheckEnumDataSet(ref ds, tEnum.GroupsDeletedEntries);
            if (ds == null && autoCreate)
            {
                return new DataSetGroups();
            }
            return ds;
        }

        private void CheckEnumDataSet(ref DataSetGroups ds, TGroupEnum.TGroupEntry[] entries)
        {
            TGroupEnum.TGroupEntry[] array = entries;
            foreach (TGroupEnum.TGroupEntry tGroupEntry in array)
            {
                if (!(tGroupEntry.m_DataRowId == Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = tGroupEntry.GetBoundDataSet();
                    }
                    else if (ds != tGroupEntry.GetBoundDataSet())
                    {
                        // Once one entry has set ds, any later bound entry whose data set differs
                        // stops the whole save.
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }

        /// <summary>
        /// Fills in place a LocationID or ProfileID that is null or 0, using the default location
        /// and the internal-calls access profile, and clears the matching null flag so the values
        /// are treated as set.
        /// </summary>
        private void AddMissingIds(TGroupEnum.TGroupEntry entry)
        {
            if (entry.m_LocationID_Is_Null || entry.m_LocationID == 0)
            {
                LocationDataAdapter locationDataAdapter = new LocationDataAdapter();
                entry.m_LocationID = locationDataAdapter.GetDefaultLocationId();
                entry.m_LocationID_Is_Null = false;
            }
            if (entry.m_ProfileID_Is_Null || entry.m_ProfileID == 0)
            {
                PlatformDataAdatper platformDataAdatper = new PlatformDataAdatper();
                entry.m_ProfileID = platformDataAdatper.GetInternalCallsAccessProfileId();
                entry.m_ProfileID_Is_Null = false;
            }
        }

        public TPublicNumbersWithOwnersViewEnum GetPublicNumberWithOwnerView()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPublicNumberWithOwnerView", SPerformanceCounterManager.CounterName.Call);
                // Administrators only; the view is loaded into a new DataSetUser on every call.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Administrators);
                ClassTrace.TraceInfo("GetPublicNumberWithOwnerView", "()");
                DMUser dMUser = new DMUser();
                DataSetUser dataSetUser = new DataSetUser();
                dMUser.FillDataSetWithPublicNumberView(dataSetUser);
                return new TPublicNumbersWithOwnersViewEnum(dataSetUser);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPublicNumberWithOwnerView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TInternalNumbersWithOwnersViewEnum GetInternalNumberWithOwnerView()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetInternalNumberWithOwnerView", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Administrators);
                ClassTrace.TraceInfo("GetInternalNumberWithOwnerView", "()");
                DMUser dMUser = new DMUser();
                DataSetUser dataSetUser = new DataSetUser();
                dMUser.FillDataSetWithInternalNumberView(dataSetUser);
                return new TInternalNumbersWithOwnersViewEnum(dataSetUser);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetInternalNumberWithOwnerView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int GetLocalSiteID()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLocalSiteID", SPerformanceCounterManager.CounterName.Call);
                // Returns SyncManager.iSideID; no role is asserted.
                return SyncManager.iSideID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetLocalSiteID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public bool IsGroupId(int groupId)
        {
            ClassTrace.TraceInfo("IsGroupId", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsGroupId", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                GroupDataAdapter groupDataAdapter = new GroupDataAdapter();
                return groupDataAdapter.IsGroup(groupId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("IsGroupId", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Has no try/catch, so errors leave without the FaultException&lt;TException&gt;
        /// conversion used elsewhere. The change manager is notified only when the adapter reports
        /// that the flag was set.
        /// </summary>
        public bool SetGroupCallDeliveryDisabledFlag(int groupId, int userId, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetGroupCallDeliveryDisabledFlag", SPerformanceCounterManager.CounterName.Call);
            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
            
            if(new GroupDataAdapter().SetGroupCallDeliveryDisabledFlag(groupId, userId, value))
            {
                ChangeManager.NotifyGroupMembershipChanged(groupId, new TMembership { GroupID = groupId, UserID = userId, CallDeliveryDisabled = value }, false, false, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// groupId is passed unchanged to the adapter, and every membership the adapter returns
        /// produces one change notification carrying its new CallDeliveryDisabled value.
        /// </summary>
        public void ResetGroupCallDeliveryDisabledFlag(int? groupId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ResetGroupCallDeliveryDisabledFlag", SPerformanceCounterManager.CounterName.Call);
            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
           
           var result = new GroupDataAdapter().ResetGroupCallDeliveryDisabledFlag(groupId);
           
            result.ForEach(m =>
            {
                ChangeManager.NotifyGroupMembershipChanged(m.GroupID, new TMembership { GroupID = m.GroupID, UserID = m.UserID, CallDeliveryDisabled = m.CallDeliveryDisabled}, false, false, false);
            });
        }

        public List<Membership> GetMembershipList(int groupId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetMembershipList", SPerformanceCounterManager.CounterName.Call);
            // Listing memberships requires writeRoles, not accessRoles.
            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
            return new GroupDataAdapter().GetMemberships(groupId);
        }
        

        /// <summary>
        /// Builds the set of groups that would have voice transcription after the save and lets the
        /// license broker approve it. It starts from the groups enabled in the database, removes
        /// the ones being deleted, adds each new enabled entry under ID 0, and for existing IDs
        /// overwrites the stored flag or adds the group if it is newly enabled. For example, with 3
        /// and 7 enabled in the database, an enum that deletes 7, turns 3 off and adds one new
        /// enabled group passes 3 with false and 0 with true.
        /// </summary>
        private void ValidateVoiceTranscriptionLicense(TGroupEnum groupEnum)
        {
            List<GroupEntry> groupsWithVoiceTranscriptionEnabled = new GroupDataAdapter().GetAllGroupsWithVoiceTranscriptionEnabled();
            
            //First remove the deleted ones
            var deletedGroupIds = groupEnum.GroupsDeletedEntries.Where(x => !x.m_GroupID_Is_Null).Select(x => x.m_GroupID).ToList();
            // Deleted entries with a null ID are skipped when the IDs are collected, so they
            // remove nothing from the list.
            groupsWithVoiceTranscriptionEnabled = groupsWithVoiceTranscriptionEnabled.Where(x=> !deletedGroupIds.Contains(x.GroupId)).ToList();

            foreach (TGroupEnum.TGroupEntry groupEntry in groupEnum.GroupsEntries.Where(x => x.m_GroupID_Is_Null || x.m_GroupID == 0))
            {
                //New groups have no id yet, so they are counted under id 0
                if (groupEntry.m_VoiceTranscriptionEnabled)
                {
                    groupsWithVoiceTranscriptionEnabled.Add(new GroupEntry
                    {
                        GroupId = 0,
                        VoiceTranscriptionEnabled = groupEntry.m_VoiceTranscriptionEnabled
                    });
                }
            }

            foreach (TGroupEnum.TGroupEntry existingGroupEntry in groupEnum.GroupsEntries.Where(x => !x.m_GroupID_Is_Null && x.m_GroupID > 0))
            {
                var gropupEntryToModify = groupsWithVoiceTranscriptionEnabled.FirstOrDefault(x => x.GroupId == existingGroupEntry.m_GroupID);
                if (gropupEntryToModify != null)
                {
                    // A group that stays in the list with its flag turned off is still passed to
                    // the broker, marked false.
                    gropupEntryToModify.VoiceTranscriptionEnabled = existingGroupEntry.m_VoiceTranscriptionEnabled;
                }
                else
                {
                    if (existingGroupEntry.m_VoiceTranscriptionEnabled)
                    {
                        groupsWithVoiceTranscriptionEnabled.Add(new GroupEntry { GroupId = existingGroupEntry.m_GroupID, VoiceTranscriptionEnabled = true });
                    }
                }
            }

            // A refusal throws SArgumentException before any data is written.
            if (!CloudLicenseBroker.Get().CanEnableGroupVoiceTranscriptionOnGroup(groupsWithVoiceTranscriptionEnabled))
            {
                throw new SArgumentException(SMessageResources.VOICE_TRANSCRIPTION_JUST_AVAILABLE_FOR_PRO_USERS);
            }
        }

        /// <summary>
        /// Single-entry version: an entry that does not enable transcription, or a group already
        /// enabled in the database, needs no check; otherwise the group is added as enabled under
        /// its current m_GroupID and the broker decides.
        /// </summary>
        private void ValidateVoiceTranscriptionLicense(TGroupEnum.TGroupEntry groupEntry)
        {
            if (!groupEntry.m_VoiceTranscriptionEnabled)
            {
                return;// since with not adding it we shouldn't get any errors        
            }
            List<GroupEntry> groupsWithVoiceTranscriptionEnabled = new GroupDataAdapter().GetAllGroupsWithVoiceTranscriptionEnabled();
            if (groupsWithVoiceTranscriptionEnabled.Exists(x => x.GroupId == groupEntry.m_GroupID))
            {
                return;// the entry was exist before and we don't ned to change anything and throw an error
            }

            groupsWithVoiceTranscriptionEnabled.Add(new GroupEntry { GroupId = groupEntry.m_GroupID, VoiceTranscriptionEnabled = true });
            if (!CloudLicenseBroker.Get().CanEnableGroupVoiceTranscriptionOnGroup(groupsWithVoiceTranscriptionEnabled))
            {
                throw new SArgumentException(SMessageResources.VOICE_TRANSCRIPTION_JUST_AVAILABLE_FOR_PRO_USERS);
            }
        }
    }
}
