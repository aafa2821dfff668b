/*
 * Exposes public phone number records to remote clients as a single-instance, multi-threaded WCF
 * service, plus a few calls for session identity, client version and role checks. Each operation
 * logs the call, asserts the caller's role, does its work through DMPublicNumbers or another data
 * adapter, and converts any exception into a FaultException carrying a TException. Read operations
 * load rows into a fresh DataSetPublicNumbers and wrap them in a TPublicNumberEnum. Write
 * operations save a dataset, rebuild the transport objects from the saved rows, and use a change
 * detector to decide whether the phonebook must be reloaded. Deletions are also written to a
 * ChangeLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenviLix.ChangeManagement.Logging;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Server.PhonebookManager;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.Data;
using WCFUtils = RenviLix.WebServices.WCFUtils;


namespace RenviLix.WebServices
{
    using SPerformanceCounterManager = SWConfigDataSharedLib.Config.SPerformanceCounterManager;
    
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;
    using SWConfigDataSharedLib.Exceptions;


    /// <summary>
    /// A single instance handles every call and calls may run in parallel, so any state this class
    /// keeps is shared by all concurrent requests; the fields below are all static. Exception
    /// details go into faults, and the object graph limit is raised to Int32.MaxValue so large
    /// datasets can be serialized.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]

    public class CPublicNumberEnumImpl : Interfaces.IPublicNumberEnum
    {
        /// <summary>
        /// Tracer shared by every call. Several operations set its Function property before
        /// tracing, and that property lives on this one shared object.
        /// </summary>
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WSLib, typeof(CPublicNumberEnumImpl));

        /// <summary>
        /// Role list asserted by the read operations (order-by list, reload, value lists and the
        /// getEnum* lookups); it holds both the user and the admin role.
        /// </summary>
        static BuildInRoles[] accessRoles = new BuildInRoles[] { BuildInRoles.IpPbxUsers, BuildInRoles.IpPbxAdmins };
        /// <summary>
        /// Role list asserted by the operations that change data; it holds only the admin role.
        /// </summary>
        static BuildInRoles[] writeRoles  = new BuildInRoles[] { BuildInRoles.IpPbxAdmins };


        //--------------------------------------------------------
        // Service operations
        // extended method to test connection
        //--------------------------------------------------------
        public void Ping()
        {
        }

        /// <summary>
        /// Needs no role check and returns the version strings accepted for the admin client type.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // Records the incoming call for diagnostics without tying it to a performance counter;
            // every operation except Ping begins this way.
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions",
                SPerformanceCounterManager.CounterName.None, false);

            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // Every operation ends with this pattern: the failure is traced and rethrown as a
                // typed fault, so clients always receive a TException and never the raw exception.
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The role check comes before the ID lookup, so a caller without the user role gets a
        /// fault and never an ID.
        /// </summary>
        public int GetCurrentUserID()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID",
                SPerformanceCounterManager.CounterName.None, false);

            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                Security.SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUsers); // Web Service identification
                return Security.SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the user ID and passes the name back through UserName, reading both after the
        /// same role check. When the check or a lookup throws, the method ends with a fault and
        /// UserName is never assigned.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName",
                SPerformanceCounterManager.CounterName.None, false);

            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                Security.SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUsers); // Web Service identification
                int RetVal = Security.SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = Security.SWSSecurityManager.GetCurrentIpPbxUserName();

                return RetVal;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Passes when the client version in the current server context is a key in the
        /// supported-version map for the admin client type. Otherwise it throws, and the caller
        /// sees the failure as a fault.
        /// </summary>
        public void CheckVersion()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion",
                SPerformanceCounterManager.CounterName.None, false);

            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).
                    ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
                {
                    // This exception is thrown inside the try block, so the catch below traces it
                    // and wraps it in a fault like any other error. The message arguments are the
                    // supported-versions string and the caller's version.
                    throw new SConfigDataException(SMessageResources.SERVERRESPONSE_CLIENTVERSION_NOTSUPPORTED,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient), IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Turns the role assertion into a boolean. SSecurityAccessException from the inner block
        /// gives false. Any other exception reaches the outer catch and becomes a fault.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                try
                {
                    WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "HasRole",
                            SPerformanceCounterManager.CounterName.None, false);

                    Security.SWSSecurityManager.AssertCallingPrincipalRole(role);
                    return true;
                }
                catch (SSecurityAccessException)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// No role is asserted here, so even a caller without either role can find out which user
        /// names the current principal may map to.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames",
                    SPerformanceCounterManager.CounterName.None, false);

                return Security.SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Delegates to the shared WCF helper, which receives this class's tracer for its own
        /// logging.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut",
                    SPerformanceCounterManager.CounterName.None, false);

                return WCFUtils.SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Removes whatever the shared DataRowStore holds under RowId. No role is asserted here.
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "Clear",
                    SPerformanceCounterManager.CounterName.None, false);

                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The order-by list comes from the PublicNumbers table of a newly created, empty dataset.
        /// Only the table's structure is available to the factory, so no data is read.
        /// </summary>
        public Transport.TOrderBy[] getOrderByList()
        {
            // Sets the function name on the shared tracer, so later trace lines from this call
            // carry it.
            ClassTrace.Function = "getOrderByList";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                return Transport.TOrderBy.CreateTransportOrderByList(SWConfigDataLib.Factories.OrderByFactory.generateCompleteOrderByList(new DataSetPublicNumbers().PublicNumbers));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// When validateAndSave is true, this saves the bound dataset and refreshes the entry from
        /// the saved row; a deleted row clears the entry instead. When it is false, nothing is
        /// saved: the stored row is read again by m_PublicNumberID and overwrites the entry's
        /// values. The entry is passed by ref, so the caller gets the refreshed object back.
        /// </summary>
        public void updateEntry(ref Transport.PublicNumbers.TPublicNumberEnum.TPublicNumberEntry entry,
            bool validateAndSave)
        {
            ClassTrace.Function = "updateEntry";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEntry",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset;

                if (validateAndSave)
                {
                    // Get changed data
                    DataSetPublicNumbers.PublicNumbersRow rowToDetectChanges = entry.GetBoundDataRow(false);
                    // The detector is built from the row fetched with false and from the entry,
                    // before the row is fetched again and saved. Later, DetectChanges compares it
                    // with the saved state.
                    PublicNumberEnumChangeDetector changeDetector = new PublicNumberEnumChangeDetector(rowToDetectChanges, entry);

                    // Fetches the bound row again without the false argument, and takes the
                    // dataset that gets saved.
                    rowToDetectChanges = entry.GetBoundDataRow();
                    dataset = entry.GetBoundDataSet();
                    // The row state decides the return value. A deleted row leaves nothing to read
                    // back, so the caller receives an empty entry.
                    if (rowToDetectChanges.RowState == DataRowState.Deleted)
                    {
                        dmPublicNumbers.updateDataSet(dataset);
                        entry = new Transport.PublicNumbers.TPublicNumberEnum.TPublicNumberEntry();                     // Clear return data after delete
                    }
                    else
                    {
                        dmPublicNumbers.updateDataSet(dataset);
                        // Rereads the entry from the row after the save, so values the database
                        // set on the row reach the caller.
                        entry.Init(rowToDetectChanges);                                                                     // Updating TEntry because db schanged the row
                    }
                    // Runs only after the save, against the row in its post-save state. A save
                    // that throws skips the detection and the phonebook steps.
                    changeDetector.DetectChanges(rowToDetectChanges);
                    // When the change affects the phonebook, it is marked dirty, users are told to
                    // reload, and missing provisioning tasks for public numbers are added. Of the
                    // operations here, only updateEntry adds those tasks.
                    if (changeDetector.IsPhonebookReloadRequired)
                    {
                        PhonebookManager.SetDirty();
                        UserNotifyQueue.NotifyPhonebookReload();
                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }
                }
                else
                {
                    //find the Parent dataset, if we fail - just create a new set
                    try
                    {
                        // Any failure to find a bound dataset is swallowed and an empty dataset is
                        // used, so a reload can still work for an entry that is not bound to a
                        // stored dataset.
                        dataset = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        dataset = new DataSetPublicNumbers();
                    }
                    // Reads the single row with the entry's ID from storage into the dataset and
                    // reinitialises the entry from it. Any client edits held in the entry are
                    // lost.
                    entry.Init(dmPublicNumbers.selectSingleEntry(ref dataset, entry.m_PublicNumberID, false));
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves a whole enum. All bound entries, active or deleted, must share one dataset; if
        /// none is bound, a new dataset is used. After the save the enum is rebuilt from the saved
        /// dataset and returned by ref. An enum with no active and no deleted entries is returned
        /// untouched, without any database work.
        /// </summary>
        public void updateEnum(ref Transport.PublicNumbers.TPublicNumberEnum tEnum)
        {
            ClassTrace.Function = "updateEnum";
            ClassTrace.TraceInfo("invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEnum",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();

                // getFirstEntry serves only as an emptiness test here. It returns null only when
                // both entry arrays are empty.
                if (getFirstEntry(tEnum) != null)
                {
                    // autoCreate is true, so the result is never null. It throws if the entries
                    // are bound to more than one dataset.
                    DataSetPublicNumbers dataset = CheckEnumDataSet(tEnum, true);

                    // Get changed data
                    PublicNumberEnumChangeDetector changeDetector = new PublicNumberEnumChangeDetector(dataset, tEnum);

                    // Copies the enum's active and deleted entries into the dataset; the call
                    // takes the dataset by ref.
                    tEnum.UpdateDataSet(ref dataset);
                    dmPublicNumbers.updateDataSet(dataset);
                    // The enum is replaced by one built from the saved dataset, so the caller sees
                    // values set by the database and no longer sees deleted rows.
                    tEnum = new Transport.PublicNumbers.TPublicNumberEnum(dataset);

                    // Compared after the save. Unlike updateEntry, a required reload here marks
                    // the phonebook dirty and notifies users, but adds no provisioning tasks.
                    changeDetector.DetectChanges(dataset);
                    if (changeDetector.IsPhonebookReloadRequired)
                    {
                        PhonebookManager.SetDirty();
                        UserNotifyQueue.NotifyPhonebookReload();
                    }
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Rereads every entry listed in PublicNumbersEntries, with the embedded subtables, into
        /// one new dataset and returns a fresh enum. Entries in the deleted list are not reloaded.
        /// An enum with no entries comes back empty.
        /// </summary>
        public void reloadEnum(ref Transport.PublicNumbers.TPublicNumberEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Reload all entries with all subtables
                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();

                // Each fillDataSetByID call adds to the same dataset, so the result holds the rows
                // for all requested IDs together.
                foreach (var entry in tEnum.PublicNumbersEntries)
                    dmPublicNumbers.fillDataSetByID(ref dataset, entry.m_PublicNumberID, DMPublicNumbers.embeddedSubTables);

                tEnum = new Transport.PublicNumbers.TPublicNumberEnum(dataset);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The uint is cast straight to DMPublicNumbers.ValueLists. The caller must therefore send
        /// the numeric value of a member of that enum.
        /// </summary>
        public Transport.TValueList[] getValueLists(uint ValueLists)
        {
            ClassTrace.Function = "getValueLists";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getValueLists",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();

                return Transport.TValueList.GetTransport(dmPublicNumbers.getValueLists((DMPublicNumbers.ValueLists)ValueLists));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getValueLists", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }
        
        /// <summary>
        /// Adds an entry to a new, empty dataset, saves it, then reinitialises tEntry from the
        /// saved row. The caller gets the row as the database stored it.
        /// </summary>
        public void addPublicNumberEntry(ref Transport.PublicNumbers.TPublicNumberEnum.TPublicNumberEntry tEntry)
        {
            ClassTrace.Function = "addPortBundleEntry";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "addPublicNumberEntry",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();

                DataSetPublicNumbers dataset = new DataSetPublicNumbers();
                tEntry.AddToDataSet(ref dataset);

                dmPublicNumbers.updateDataSet(dataset);

                // Rows[0] is the added entry, because the dataset was empty before AddToDataSet.
                // The as cast yields null if the row is not a PublicNumbersRow.
                tEntry.Init(dataset.PublicNumbers.Rows[0] as global::SWConfigDataLib.Datamanager.DataSetPublicNumbers.PublicNumbersRow);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addPublicNumberEntry", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }
        
        /// <summary>
        /// Deletes one number by ID. It loads the row without subtables, records a change-log
        /// entry, marks the row deleted, saves, and then writes the log.
        /// </summary>
        public void deletePublicNumberEntry(int PublicNumberID)
        {
            ClassTrace.Function = "deletePublicNumberEntry";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "deletePublicNumberEntry",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();

                ChangeManagement.Logging.ChangeLog log = new ChangeLog();

                dmPublicNumbers.fillDataSetByID(ref dataset, PublicNumberID, DMPublicNumbers.SubtableNames.None);

                // An ID with no stored row is rejected as an invalid entity ID. Without this
                // check, the index below would fail with a less specific error.
                if (dataset.PublicNumbers.Rows.Count == 0)
                    throw new SArgumentException(SMessageResources.VALIDATION_INVALID_ENTITY_ID);

                ClassTrace.Trace("DeletePublicNumber", "Number: " + dataset.PublicNumbers[0].Number);

                // The log entry is built before Delete, because in ADO.NET the current values of a
                // deleted row can no longer be read.
                log.Add(new IpPbx.Configuration.Model.Info.ChangeInfo
                {
                    ItemAttributeName = "Number",
                    Type = IpPbx.Configuration.Model.Info.KindOfChange.DelEntity,
                    ItemId = dataset.PublicNumbers[0].PublicNumberID,
                    ItemName = dataset.PublicNumbers[0].Number,
                    OldValue = dataset.PublicNumbers[0].Number,
                    NewValue = "",
                    ParentName = dataset.PublicNumbers[0].Number
                });

                dataset.PublicNumbers[0].Delete();

                dmPublicNumbers.updateDataSet(dataset);

                // The log is written only after updateDataSet returns. A failed save therefore
                // leaves no log entry.
                log.WriteChangeLog();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("deletePublicNumberEntry", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads the number with this ID and its embedded subtables into a new dataset, then wraps
        /// it as an enum.
        /// </summary>
        public Transport.PublicNumbers.TPublicNumberEnum getEnumByID(int PublicNumberID)
        {
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();

                dmPublicNumbers.fillDataSetByID(ref dataset, PublicNumberID, DMPublicNumbers.embeddedSubTables);

                return new Transport.PublicNumbers.TPublicNumberEnum(dataset);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same as getEnumByID, but it selects rows by the internal number they belong to, so the
        /// enum may hold several entries.
        /// </summary>
        public Transport.PublicNumbers.TPublicNumberEnum getEnumByInternalNumberID(int InternalNumberID)
        {
            ClassTrace.Function = "getEnumByInternalNumberID";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByInternalNumberID",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();

                dmPublicNumbers.fillDataSetByInternalNumberID(ref dataset, InternalNumberID, DMPublicNumbers.embeddedSubTables);

                return new Transport.PublicNumbers.TPublicNumberEnum(dataset);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByInternalNumberID", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        public Transport.PublicNumbers.TPublicNumberEnum getEnumByNumber(string Number, Transport.TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnumByNumber";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByNumber",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();
                // The transport order-by list is converted to the data layer's form before the
                // query that matches on Number.
                dmPublicNumbers.fillDataSetByNumber(ref dataset, Transport.TOrderBy.FromTransportOrderByList(orderByList), Number, DMPublicNumbers.embeddedSubTables);

                return new Transport.PublicNumbers.TPublicNumberEnum(dataset);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByNumber", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads every row matching the given numbers. No subtable argument is passed here, unlike
        /// the other getEnum* lookups.
        /// </summary>
        public Transport.PublicNumbers.TPublicNumberEnum getEnumByNumberList(string[] Numbers)
        {
            ClassTrace.Function = "getEnumByNumberList";
            ClassTrace.TraceInfo("invoked");
            
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByNumberList",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers dmPublicNumbers = new DMPublicNumbers();
                DataSetPublicNumbers dataset = new DataSetPublicNumbers();

                dmPublicNumbers.fillDataSetByNumberList(ref dataset, Numbers);
                return new Transport.PublicNumbers.TPublicNumberEnum(dataset);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByNumberList", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deletes numbers by their number strings through the trunk data adapter. For each row the
        /// adapter reports deleted, it notifies the change manager and adds a change-log entry; the
        /// log is written once after the loop. Numbers the adapter does not return produce no
        /// notification and no log entry.
        /// </summary>
        public void DeletePublicNumbers(System.Collections.Generic.ICollection<string> publicNumbers)
        {
            ClassTrace.Function = "DeletePublicNumbers";
            ClassTrace.TraceInfo("invoked");

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "DeletePublicNumbers",
                    SPerformanceCounterManager.CounterName.None, false);

                Security.SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                // string.Join throws on a null collection, so a null argument fails here. Like any
                // other error, it reaches the client as a fault.
                ClassTrace.Trace("DeletePublicNumbers", "Number: " + string.Join(", ", publicNumbers));

                var deletedPublicNumbers = new IpPbx.Cloud.Configuration.Controller.TrunkDataAdapter().DeletePublicNumbers(publicNumbers);
                var log = new ChangeLog();
                foreach (var deletedPublicNumber in deletedPublicNumbers)
                {
                    // The notification carries a TPublicNumber rebuilt from the deleted row's ID,
                    // internal number ID and number, with Hide set to false.
                    ChangeManager.NotifyPublicNumberChanged(
                        deletedPublicNumber.PublicNumberID,
                        new TPublicNumber
                        {
                            Hide = false,
                            InternalNumberID = deletedPublicNumber.InternalNumberID,
                            Number = deletedPublicNumber.Number,
                            PublicNumberID = deletedPublicNumber.PublicNumberID,
                        },
                        true,
                        false);

                    log.Add(new IpPbx.Configuration.Model.Info.ChangeInfo
                    {
                        ItemAttributeName = "Number",
                        Type = IpPbx.Configuration.Model.Info.KindOfChange.DelEntity,
                        ItemId = deletedPublicNumber.PublicNumberID,
                        ItemName = deletedPublicNumber.Number,
                        OldValue = deletedPublicNumber.Number,
                        NewValue = "",
                        ParentName = deletedPublicNumber.Number,
                    });
                }

                log.WriteChangeLog();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeletePublicNumbers", "Failed with {0}", ex.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        #region Private helper

        /// <summary>
        /// Looks at the deleted entries first, then the active ones, and returns the first entry it
        /// finds, or null when both arrays are empty.
        /// </summary>
        private Transport.PublicNumbers.TPublicNumberEnum.TPublicNumberEntry getFirstEntry(Transport.PublicNumbers.TPublicNumberEnum tEnum)
        {
            if (tEnum.PublicNumbersDeletedEntries.Length > 0)
            {
                return tEnum.PublicNumbersDeletedEntries[0];
            }
            else if (tEnum.PublicNumbersEntries.Length > 0)
            {
                return tEnum.PublicNumbersEntries[0];
            }
            return null;
        }

        /// <summary>
        /// Finds the single dataset that the enum's entries are bound to, checking active entries
        /// and then deleted ones. It returns null when no entry is bound, or a new empty dataset
        /// when autoCreate is set.
        /// </summary>
        private DataSetPublicNumbers CheckEnumDataSet(Transport.PublicNumbers.TPublicNumberEnum tEnum, bool autoCreate)
        {
            DataSetPublicNumbers Dataset = null;
            CheckEnumDataSet(ref Dataset, tEnum.PublicNumbersEntries);
            CheckEnumDataSet(ref Dataset, tEnum.PublicNumbersDeletedEntries);
            if (Dataset == null && autoCreate)
            {
                return new DataSetPublicNumbers();
            }

            return Dataset;
        }

        /// <summary>
        /// Skips entries whose m_DataRowId is Guid.Empty. The first bound entry sets ds, and each
        /// later bound entry must return a dataset equal under != or the method throws. Example:
        /// entries bound to D1, unbound, and D1 leave ds as D1; a third entry bound to D2 throws.
        /// ds carries over between the two calls from the caller, so an active entry and a deleted
        /// entry bound to different datasets also throw.
        /// </summary>
        private void CheckEnumDataSet(ref DataSetPublicNumbers ds, Transport.PublicNumbers.TPublicNumberEnum.TPublicNumberEntry[] entries)
        {
            foreach (var TEntry in entries)
            {
                if (!TEntry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = TEntry.GetBoundDataSet();
                    }
                    else if (ds != TEntry.GetBoundDataSet())
                    {
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }

        #endregion
    }
}
