/*
 * Exposes internal-number configuration as a WCF service. Each public operation records the call
 * with SDiagnostics, checks the caller's role where required, and delegates to DMInternalNumbers
 * or InternalNumberDataAdapter. Any exception is converted into a FaultException<TException>.
 * Reads fill a fresh DataSetInternalNumbers and wrap it in a TInternalNumberEnum transport object.
 * Writes go the other way: transport entries are bound back to data rows, each number is checked
 * against the cloud license broker, the dataset is saved, and the caller's ref object is
 * re-initialised from the saved rows. After a save that reports rows, the phonebook is marked
 * dirty and a sync update is queued, with phonebook reload and public-number provisioning added
 * when the change detector asks for them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller.Adapter;
using IpPbxCDSLib.PhoneClient;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.InternalNumbers;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using BuildInRoles = SWConfigDataLib.Datamanager.BuildInRoles;
using IpPbx.Configuration.Model.Info;


namespace RenviLix.WebServices
{
    /// <summary>
    /// One instance serves every client and calls may run at the same time, so the class keeps only
    /// static fields and no per-call instance state. The unlimited object-graph size lets a whole
    /// enum with its embedded subtables travel in one reply. Exception details are included in the
    /// faults that every method produces through SSoapException.
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        MaxItemsInObjectGraph = Int32.MaxValue,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single)]
    public class CInternalNumberEnumImpl : IInternalNumberEnum
    {
        /// <summary>
        /// Trace source shared by every call on the single instance. Several methods also set its
        /// Function property before tracing.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServiceModule, typeof(CInternalNumberEnumImpl));
        #region IInternalNumberEnum Members

        /// <summary>
        /// Roles checked for reads, for updateEntry without saving, and for order lists, value
        /// lists, port bundles and number checks.
        /// </summary>
        private static BuildInRoles[] accessRoles = { 
            BuildInRoles.InternalNumberAdministrator, 
            BuildInRoles.MachineAccount 
        }; 

        /// <summary>
        /// Roles checked by every operation that writes to the database: updateEntry with saving,
        /// updateEnum, addInternalNumberEntry and deleteInternalNumberEntry.
        /// InternalNumberAdministrator is not in this list, although it is in accessRoles.
        /// </summary>
        private static BuildInRoles[] writeRoles = {
            BuildInRoles.MachineAccount,
            BuildInRoles.ServiceProvider
        };

        /// <summary>
        /// Returns at once, with no tracing, diagnostics or role check.
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// Gets overall supported versions, combined from all service versions
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // No role is asserted, so any caller that reaches the service receives the
            // admin-client version strings.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // Every failure, including configuration errors from WSConfig, reaches the client
                // as a typed fault rather than a raw exception.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public Int32 GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // Only InternalNumberAdministrator is asserted here, not the accessRoles list. A
                // caller without it gets the security exception wrapped as a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.InternalNumberAdministrator);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                // Besides the message, the full exception is traced, which the read methods
                // further down do not do.
                ClassTrace.TraceException(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public Int32 GetCurrentUserName(out String UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                // Same single-role check as GetCurrentUserID. The out name is assigned only when
                // both lookups succeed; on failure the caller receives a fault instead.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.InternalNumberAdministrator);

                Int32 retValue = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return retValue;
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
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("CheckVersion", "()");

            try
            {
                // Wenn die Version aktuell nicht unterstützt ist, dann eine entsprechende Ausnahme auslösen
                if (!WSConfig
                        .GetSupportedClientVersions(WSConfig.ClientType.AdminClient)
                        .ContainsKey(SServerContext.Current.ClientVersion)
                    )
                {
                    // The client version in the current server context must be a key of the
                    // supported-version map. Otherwise this exception carries the full supported
                    // list and the rejected version for the message, and the catch below wraps it
                    // like any other error.
                    throw new SConfigDataException(
                        SMessageResources.IPPBX_WCF_InvalidClientVersion,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient),
                        SServerContext.Current.ClientVersion
                        );
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public Boolean HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.None);
                // The assertion is turned into a boolean. A missing role surfaces as
                // SSecurityAccessException and becomes false, while any other failure still
                // reaches the client as a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false; // the role is not applied
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public String[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.None);

                // No role is asserted. The result is whatever names the security manager lists for
                // the calling identity.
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
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.None);

                // The call is delegated together with this class's trace, so its logging appears
                // under the web-service module.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear", SPerformanceCounterManager.CounterName.None);
                // Releases the dataset that DataRowStore keeps under this id. Transport entries
                // refer to such stored datasets through m_DataRowId, which CheckEnumDataSet relies
                // on.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns a Transportable List of Orderbys for the Internal Number Enum
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            ClassTrace.Function = "getOrderByList";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // The order-by choices are generated from the schema of a freshly created, empty
                // InternalNumbers table and converted to their transport form.
                return TOrderBy.CreateTransportOrderByList(OrderByFactory.generateCompleteOrderByList(new DataSetInternalNumbers().InternalNumbers));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// updates an uninitialized or initialized InternalNumberEntry
        /// </summary>
        public void updateEntry(ref TInternalNumberEnum.TInternalNumberEntry entry, bool validateAndSave)
        {
            ClassTrace.Function = "updateEntry";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry", SPerformanceCounterManager.CounterName.None);
                // Saving needs writeRoles. A non-saving call only refreshes the entry from the
                // database and needs accessRoles.
                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds;

                if (validateAndSave)
                {
                    // The change detector is built from the row fetched with false, before the
                    // parameterless GetBoundDataRow call and the save. This gives the later
                    // DetectChanges call an earlier state to compare against.
                    DataSetInternalNumbers.InternalNumbersRow row = entry.GetBoundDataRow(false);
                    var ChangeDetector = new InternalNumberEnumChangeDetector(row, entry);

                    row = entry.GetBoundDataRow();
                    // The license check runs before any database write, so a refused number throws
                    // here and nothing is saved.
                    ValidateInternalNumber(entry);
                    ds = entry.GetBoundDataSet();
                    int dbAccessResult = 0;

                    // A deleted row cannot initialise the entry, so the caller gets back a new,
                    // empty entry. DetectChanges is not run on this path, which leaves
                    // IsPhonebookReloadRequired as the detector had it when it was built.
                    if (row.RowState == DataRowState.Deleted)
                    {
                        dbAccessResult = dm.updateDataSet(ds);
                        entry = new TInternalNumberEnum.TInternalNumberEntry();
                    }
                    else
                    {
                        dbAccessResult = dm.updateDataSet(ds);
                        // Changes are detected after the save and before the entry is
                        // re-initialised, so the detector sees the row as it was stored.
                        ChangeDetector.DetectChanges(row);
                        // Re-initialising from the saved row sends the stored values back to the
                        // caller through the ref parameter.
                        entry.Init(row);
                    }

                    // Follow-up work happens only when the save reported affected rows. A save
                    // that changed nothing leaves the phonebook, sync and technical-contact state
                    // untouched.
                    if (dbAccessResult > 0)
                    {
                        PhonebookManager.SetDirty();
                        SyncManager.EnqueueSendUpdateMessage();
                        // Phonebook reload notification and missing public-number provisioning
                        // tasks are added only when the detector found a change that needs them.
                        if (ChangeDetector.IsPhonebookReloadRequired)
                        {
                            UserNotifyQueue.NotifyPhonebookReload();
                            PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                        }
                        // The user owning the entry is reported to CurrentTechnicalContact.
                        // Entries without a user are skipped.
                        if (!entry.m_UserID_Is_Null)
                        {
                            CurrentTechnicalContact.OnUserUpdated(entry.m_UserID);
                        }

                    }
                }
                else
                {
                    // validation not required, do not update anything
                    try
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    catch (Exception)
                    {
                        ds = new DataSetInternalNumbers();
                    }

                    // fetch the row again due to limitations in pass-by-reference of webservices
                    entry.Init(dm.selectSingleEntry(entry.m_InternalNumberID));
                }

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ClassTrace.TraceSwitch.Level, ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

        }

        /// <summary>
        /// Updates an entry in the database according to the markers (IsDirty(), IsDeleted(), IsNew()) in the transport object
        /// </summary>
        /// <param name="tEnum">reference to the current object, this function will update and reinitialize the object
        /// on returning (according to database changes) to ensure updateability</param>
        public void updateEnum(ref TInternalNumberEnum tEnum)
        {
            ClassTrace.Function = "updateEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum", SPerformanceCounterManager.CounterName.None);
                int nUpdatedRows = 0;
                // updateEnum always needs writeRoles, even when the enum turns out to be empty.
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMInternalNumbers dm = new DMInternalNumbers();

                // An enum with neither current nor deleted entries causes no database access, and
                // the caller's object is returned unchanged.
                if (getFirstEntry(tEnum) != null)
                {
                    // All bound entries must share one dataset, otherwise CheckEnumDataSet throws.
                    // When no entry is bound, a new empty dataset is used so UpdateDataSet still
                    // has a target.
                    DataSetInternalNumbers ds = CheckEnumDataSet(tEnum, true);
                    // The detector is built before UpdateDataSet copies the transport changes into
                    // the dataset, giving the same before/after comparison as in updateEntry.
                    var ChangeDetector = new InternalNumberEnumChangeDetector(ds, tEnum);

                    // Validate new entries
                    int added_user_numbers = 0;
                    // One counter is shared by all checks in this loop, so the license broker can
                    // see through added what earlier entries of the same batch recorded. Deleted
                    // entries are not validated. Any refusal throws before UpdateDataSet, so
                    // nothing from the batch is saved.
                    foreach (TInternalNumberEnum.TInternalNumberEntry entry in tEnum.InternalNumbersEntries)
                    {
                        ValidateInternalNumber(entry, ref added_user_numbers);
                    }

                    tEnum.UpdateDataSet(ref ds);
                    // The row count returned by the save decides below whether phonebook and sync
                    // follow-up runs.
                    nUpdatedRows = dm.updateDataSet(ds);
                    ChangeDetector.DetectChanges(ds);
                    // Trigger CurrentContact
                    foreach (TInternalNumberEnum.TInternalNumberEntry entry in tEnum.InternalNumbersEntries)
                    {
                        // Users of remaining entries are reported regardless of nUpdatedRows, and
                        // before tEnum is replaced.
                        if (!entry.m_UserID_Is_Null)
                        {
                            CurrentTechnicalContact.OnUserUpdated(entry.m_UserID);
                        }
                    }
                    // Users of deleted entries are reported too, since their numbers have gone.
                    foreach (TInternalNumberEnum.TInternalNumberEntry entry in tEnum.InternalNumbersDeletedEntries)
                    {
                        if (!entry.m_UserID_Is_Null)
                        {
                            CurrentTechnicalContact.OnUserUpdated(entry.m_UserID);
                        }
                    }

                    //... and reinit it...
                    tEnum = new TInternalNumberEnum(ds);

                    // Same follow-up as in updateEntry, done once for the whole batch rather than
                    // per entry.
                    if (nUpdatedRows > 0)
                    {
                        PhonebookManager.SetDirty();
                        SyncManager.EnqueueSendUpdateMessage();
                        // Furthermore notify users for reload of phonebooks
                        if (ChangeDetector.IsPhonebookReloadRequired)
                        {
                            UserNotifyQueue.NotifyPhonebookReload();
                            PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ClassTrace.TraceSwitch.Level, ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Reloads the entries in the enum and returns their content.
        /// </summary>
        /// <param name="tEnum">reference to the current object, this function will update and reinitialize the object
        /// on returning (according to database changes) to ensure updateability</param>
        public void reloadEnum(ref TInternalNumberEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum", SPerformanceCounterManager.CounterName.None);
                // Reloading needs only accessRoles, because nothing is written.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();

                DataSetInternalNumbers ds = new DataSetInternalNumbers();

                // Only current entries are reloaded, by their InternalNumberID, into one fresh
                // dataset. Deleted entries are dropped, and an enum with no entries comes back
                // empty.
                foreach (TInternalNumberEnum.TInternalNumberEntry entry in tEnum.InternalNumbersEntries)
                {
                    dm.fillDataSetByID(ref ds, entry.m_InternalNumberID, DMInternalNumbers.embeddedSubTables);
                }

                //... and reinit it...
                tEnum = new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Gets a valueList from datamanager
        /// </summary>
        public TValueList[] getValueLists(uint ValueLists)
        {
            ClassTrace.Function = "getValueLists";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getValueLists", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();

                // The uint is cast straight to DMInternalNumbers.ValueLists with no check here, so
                // the client must send a value that enum understands.
                return TValueList.GetTransport(dm.getValueLists((DMInternalNumbers.ValueLists)ValueLists));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getValueLists", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Creates a new InternalNumberEntry in the database
        /// After that you'll get the new InternalNumberEntry back
        /// </summary>
        public void addInternalNumberEntry(ref TInternalNumberEnum.TInternalNumberEntry tEntry)
        {
            ClassTrace.Function = "addInternalNumberEntry";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "addInternalNumberEntry", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();

                // The entry goes into a fresh, empty dataset. After the save its row is therefore
                // InternalNumbers[0], which the re-initialisation below relies on.
                tEntry.AddToDataSet(ref ds);

                // Validated with a counter of zero, after the entry is added to the in-memory
                // dataset but before anything is written.
                ValidateInternalNumber(tEntry);

                // The returned row count is not checked. Unlike updateEntry, this method does not
                // mark the phonebook dirty or queue a sync message; its only follow-up is
                // OnCreateNumber.
                dm.updateDataSet(ds);

                //... and reinit it...
                tEntry.Init(ds.InternalNumbers[0]);

                // Called only after the save succeeded, with the saved row.
                InternalNumberEnumChangeDetector.OnCreateNumber(ds.InternalNumbers[0]);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addInternalNumberEntry", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

        }


        /// <summary>
        /// Deletes an InternalNumberEntry in the database
        /// Therefore an user only needs to provide the ID
        /// </summary>
        public void deleteInternalNumberEntry(Int32 InternalNumberID)
        {
            ClassTrace.Function = "deleteInternalNumberEntry";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "deleteInternalNumberEntry", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                DataSetInternalNumbers.InternalNumbersRow row;

                //change object state of row to deleted and update dataset to db
                row = dm.selectSingleEntry(ref ds, InternalNumberID, true);
                // Child rows of every subtable are loaded so they are present in the dataset when
                // the row is deleted and saved.
                dm.fillDataSetWithChildData(ref ds, row, DMInternalNumbers.SubtableNames.ALL);

                // Get the old number for the Phonebook notification.
                TInternalNumber oldNumber = InternalNumberEnumChangeDetector.GetConfig(row);

                // The old configuration is read before Delete because a DataRow's current values
                // can no longer be read once it is marked deleted.
                row.Delete();
                dm.updateDataSet(ds);

                // The deleted number is reported only after the save succeeded, using the values
                // captured before deletion.
                InternalNumberEnumChangeDetector.OnDeleteNumber(oldNumber);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("deleteInternalNumberEntry", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Gets a specific InternalNumberEnum for a specified ID
        /// Therefore the remote object simply has to call the function with a number and will get the enum
        /// in return.
        /// </summary>
        public TInternalNumberEnum getEnumByID(Int32 InternalNumberID)
        {
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                // The dataset is filled with that one number plus the subtables listed in
                // DMInternalNumbers.embeddedSubTables.
                dm.fillDataSetByID(ref ds, InternalNumberID, DMInternalNumbers.embeddedSubTables);

                return new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Gets a specific InternalNumberEnum for a specified Number
        /// Therefore the remote object simply has to call the function with a Number and will get the complete enum
        /// (including all subtables)
        /// in return.
        /// </summary>
        public TInternalNumberEnum getEnumByNumber(String Number, TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnumByNumber";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByNumber", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                // The transport order list is converted back before the query, so results arrive
                // in the order the client asked for.
                dm.fillDataSetByNumber(ref ds, TOrderBy.FromTransportOrderByList(orderByList), Number, DMInternalNumbers.embeddedSubTables);

                return new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByNumber", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }


        /// <summary>
        /// Gets an InternalNumberEnum for all possible entries in the database.
        /// Therefore the remote object simply has to call the function without any arguments
        /// the function will return a complete InternalNumberEnum in return containg ALL possible instances in the database.
        /// </summary>
        public TInternalNumberEnum getEnum(TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                // No filter is applied, so every number in the database is loaded together with
                // its embedded subtables.
                dm.fillDataSet(ref ds, TOrderBy.FromTransportOrderByList(orderByList), DMInternalNumbers.embeddedSubTables);

                return new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Get InternalNumberEnum by UserID
        /// </summary>
        public TInternalNumberEnum getEnumByUserID(Int32 UserID, TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnumByUserID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByUserID", SPerformanceCounterManager.CounterName.None);
                // Callers reading their own numbers need no role. Any other UserID requires
                // accessRoles. The current user's id is looked up on every call.
                if (UserID != SWSSecurityManager.GetCurrentIpPbxUserID()) //As soon as he requests other users' internal numbers his rights have to be checked
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                dm.fillDataSetByUserID(ref ds, TOrderBy.FromTransportOrderByList(orderByList), UserID, DMInternalNumbers.embeddedSubTables);

                return new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByUserID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Get InternalNumberEnum by GroupID
        /// </summary>
        public TInternalNumberEnum getEnumByGroupID(Int32 GroupID, TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnumByGroupID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByGroupID", SPerformanceCounterManager.CounterName.None);
                // Unlike the user query, a group query always requires accessRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMInternalNumbers dm = new DMInternalNumbers();
                DataSetInternalNumbers ds = new DataSetInternalNumbers();
                dm.fillDataSetByGroupID(ref ds, TOrderBy.FromTransportOrderByList(orderByList), GroupID, DMInternalNumbers.embeddedSubTables);

                return new TInternalNumberEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByGroupID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deleted entries are checked first. A non-null result only means the enum has something
        /// to save, which is all updateEnum uses it for.
        /// </summary>
        private TInternalNumberEnum.TInternalNumberEntry getFirstEntry(TInternalNumberEnum tEnum)
        {
            if (tEnum.InternalNumbersDeletedEntries.Length > 0)
                return tEnum.InternalNumbersDeletedEntries[0];
            if (tEnum.InternalNumbersEntries.Length > 0)
                return tEnum.InternalNumbersEntries[0];
            // no valid data available
            return null;
        }

        /// <summary>
        /// With autoCreate true, a new dataset is returned when no entry is bound. With false, null
        /// is returned in that case.
        /// </summary>
        private DataSetInternalNumbers CheckEnumDataSet(TInternalNumberEnum tEnum, bool autoCreate)
        {
            DataSetInternalNumbers ds = null;
            // Both lists go through the same ref variable. The first bound entry in either list
            // fixes the dataset that every later bound entry is compared with.
            CheckEnumDataSet(ref ds, tEnum.InternalNumbersEntries);
            CheckEnumDataSet(ref ds, tEnum.InternalNumbersDeletedEntries);
            if (ds == null && autoCreate)
                return new DataSetInternalNumbers();
            return ds;
        }

        private void CheckEnumDataSet(ref DataSetInternalNumbers ds, TInternalNumberEnum.TInternalNumberEntry[] entries)
        {
            foreach (TInternalNumberEnum.TInternalNumberEntry entry in entries)
            {
                // An m_DataRowId of Guid.Empty marks an entry not bound to a stored dataset. Such
                // entries take no part in the check.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    else
                    {
                        // Datasets are compared by reference. Two entries bound to different
                        // stored datasets make the enum impossible to update, even if the contents
                        // match.
                        if (ds != entry.GetBoundDataSet())
                            throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }

        public TValidPortBundleEnum GetValidPortBundlesForPublicNumber(string number)
        {
            ClassTrace.Function = "GetValidPortBundlesForPublicNumber";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetValidPortBundlesForPublicNumber", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DataSetInternalNumbers set = new DataSetInternalNumbers();
                // The fresh dataset is filled with the port bundles that DMInternalNumbers reports
                // as valid for the given public number.
                new DMInternalNumbers().fillDataSetWithValidPortBundles(ref set, number);
                return new TValidPortBundleEnum(set);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetValidPortBundlesForPublicNumber", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        private static void ValidateInternalNumber(TInternalNumberEnum.TInternalNumberEntry entry, ref int added)
        {
            SMessageResources? errorResource;
            // The broker may supply its own error resource through the nullable out value. When it
            // leaves none, the generic LIC_CANNOT_CREATE_NUMBER message is used.
            if (!CloudLicenseBroker.Get().CanCreateInternalNumber(entry.m_UserID, entry.m_Number, ref added, out errorResource))
            {
                throw new SArgumentException(errorResource.GetValueOrDefault(SMessageResources.LIC_CANNOT_CREATE_NUMBER));
            }
        }

        private static void ValidateInternalNumber(TInternalNumberEnum.TInternalNumberEntry entry)
        {
            // For a single entry nothing counts as already added, so the shared-counter overload
            // starts from zero.
            int added = 0;
            ValidateInternalNumber(entry, ref added);
        }

        public bool CheckInternalNumber(string internalNumber)
        {
            const string functionName = "CheckInternalNumber";
            ClassTrace.TraceInfo(functionName, "Number: " + internalNumber);
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, functionName, SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMInternalNumbers dm = new DMInternalNumbers();
                bool found;
                // The found flag is discarded; only whether the number is usable is returned.
                return dm.CheckInternalNumber(internalNumber, out found);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(functionName, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The entries of the dial plan (internal numbers, public access prefixes, trunk access prefixes, emergency
        /// numbers) that the number collides with: the same number, a prefix of it, or an entry it is a prefix of.
        /// </summary>
        public ICollection<InternalCollisionInfo> GetCollisionInfosForInternalNumber(string internalNumber)
        {
            const string functionName = "GetCollisionInfosForInternalNumber";
            ClassTrace.TraceInfo(functionName, "Number: " + internalNumber);
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, functionName, SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var adapter = new InternalNumberDataAdapter();
                // The map of existing numbers is built on every call, and the number is checked
                // with Internals as its source table and a source id of 0. ToList runs the
                // projection inside the try, so failures there also become faults.
                return adapter.GetCollidingInternalNumbers(adapter.GetInternalNumberMap(), internalNumber, InternalNumberDataAdapter.UniqueInternalSourceTable.Internals, 0)
                    .Select(x => new InternalCollisionInfo { Number = x.Number, SourceTable = x.SourceTable.ToString(), SourceId = x.SourceId, CountryCode = x.CountryCode })
                    .ToList();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(functionName, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public string GetNextInternalNumber(string InternalNumber)
        {
            ClassTrace.Function = "GetNextInternalNumber";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNextInternalNumber", SPerformanceCounterManager.CounterName.None);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMInternalNumbers dm = new DMInternalNumbers();
                string number = InternalNumber;
                bool found;
                // Starting from the given number, each unusable number that is reported as found
                // is replaced by its successor until a usable one appears. For example, if "100"
                // is taken, "101" is checked next. A number that is already usable is returned
                // unchanged.
                while (!dm.CheckInternalNumber(number, out found))
                {
                    // An unusable number that is not found ends the search with an error instead
                    // of trying further numbers.
                    if (!found)
                    {
                        throw new SArgumentException("No following number is usable as an internal number");
                    }
                    try
                    {
                        // Parsing as long drops leading zeros, so "0099" continues as "100". Text
                        // that is not a whole number within long range fails and is rethrown as
                        // "Invalid InternalNumber".
                        number = String.Format("{0}", long.Parse(number) + 1);
                    }
                    catch (Exception e)
                    {
                        throw new SArgumentException("Invalid InternalNumber", e);
                    }
                }
                return number;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetNextInternalNumber", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public List<RestrictedInternalNumberUsageViewEntry> GetRestrictedInternalNumberUsageView()
        {
            ClassTrace.TraceInfo("GetRestrictedInternalNumberUsageView", "()");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRestrictedInternalNumberUsageView", SPerformanceCounterManager.CounterName.None);
                // The view is read directly from InternalNumberDataAdapter, with only diagnostics
                // and tracing around it and no role assertion in this method.
                return new InternalNumberDataAdapter().GetRestrictedInternalNumberUsageView();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRestrictedInternalNumberUsageView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

    }
}
