/*
 * Exposes location administration as a WCF service. Clients can list, load, reload and save
 * locations, pick the default location and update reseller data. Almost every public method
 * follows the same path: record the call with SDiagnostics, assert the caller's role through
 * SWSSecurityManager, and do the work with a DMLocation data manager over a DataSetLocations. Any
 * exception is traced and rethrown as FaultException<TException>. Entries sent to clients are tied
 * to server-side datasets by row ids held in DataRowStore. The save paths build a change detector
 * from the old state before writing, then call DetectChanges with the saved result.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.WebServices;
using RenviLix.ChangeManagement.Logging;
using RenviLix.ModelExtensions;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataSharedLib.Tracing;
using RenviLix.WebServices.Interfaces;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataLib.Datamanager;
using RenviLix.Transport;
using RenviLix.Transport.Locations;
using SWConfigDataLib.Datamanager.Location;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Factories;
using RenviLix.Security;
using SWConfigDataSharedLib.Config;

namespace RenviLix.WebServices
{
    /// <summary>
    /// One service instance handles every call, and calls may run at the same time. The class
    /// therefore keeps no instance fields, only the statics below, which all callers share.
    /// Exception details are put into the faults returned to clients.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CLocationEnumImpl : ILocationEnum
    {
        // Static fields
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(CLocationEnumImpl));
        /// <summary>
        /// Both location roles are passed together to AssertCallingPrincipalRole by the read-style
        /// calls (order list, reload, value lists and the getEnum queries).
        /// </summary>
        static BuildInRoles[] accessRoles = new BuildInRoles[] { BuildInRoles.LocationRead, BuildInRoles.LocationWrite };

        #region ILocationEnum Members

        /// <summary>
        /// Returns straight away, with no diagnostics, logging or role check, so a client can test
        /// that the endpoint answers.
        /// </summary>
        public void Ping()
        {
        }

        public string[] GetSupportedClientVersions()
        {
            // Counts the call in the web-service call counter before any work, so calls that fail
            // are counted as well.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions",
                SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

            // Log
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

            try
            {
                // Asks for the AdminClient list. The location service answers to the admin client
                // type.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // SSoapException.CreateTException turns the exception into the transport fault
                // detail, so clients get a typed fault instead of a raw exception.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the IpPbx user ID of the calling principal, once the caller holds at least one
        /// backend or admin role.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID",
                SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

            // Log
            ClassTrace.TraceInfo("GetCurrentUserID", "()");

            try
            {
                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.AtLeastOneBackendOrAdminRoles);

                // Reached only after the role assertion passes. A failed assertion throws, and the
                // catch below converts it to a fault.
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                // Unlike the version calls, this path also traces the full exception, not just its
                // message.
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the caller's IpPbx user ID and hands back the matching user name through the out
        /// parameter.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName",
                SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

            // Log
            ClassTrace.TraceInfo("GetCurrentUserName", "()");

            try
            {
                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.AtLeastOneBackendOrAdminRoles);

                int uId = SWSSecurityManager.GetCurrentIpPbxUserID();

                // UserName is assigned only on the success path. On failure the method throws, so
                // no out value reaches the client.
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();

                // The ID is read before the name, so the pair comes from two separate security
                // manager calls.
                return uId;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Lets the client check that its version is one the server supports. It returns normally
        /// when the version is supported and raises a fault when it is not.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion",
                SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

            // Log
            ClassTrace.TraceInfo("CheckVersion", "()");

            // The version comes from the server context of the current call. It is looked up among
            // the keys of the AdminClient supported-version dictionary.
            try
            {
                // Client erfüllt Mindestanforderungen an Serverseite?
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient)
                    .ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
                {
                    // This exception is thrown inside the try, so the catch below traces it and
                    // turns it into a fault like any other failure.
                    throw new SConfigDataException(
                        SMessageResources.ServerClientVersionsIncompatible,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Answers whether the caller holds a role by attempting the assertion instead of querying
        /// roles directly.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                // The inner try separates a failed role assertion, which is a normal false answer,
                // from other failures, which still become faults.
                try
                {
                    SDiagnostics.OnCallReceived(ClassTrace, "HasRole",
                        SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                    SWSSecurityManager.AssertCallingPrincipalRole(role);
                    return true;
                }
                catch (SSecurityAccessException)
                {
                    // Only SSecurityAccessException means "role missing". Any other exception goes
                    // on to the outer catch.
                    return false;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

		/// <summary>
		/// Returns the IpPbx user names the security manager offers for the current caller. No role
		/// assertion is made before the call.
		/// </summary>
		public String[] GetPossibleIpPbxUserNames()
		{
			try
			{
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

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
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                // The timeout value is worked out by SCommon, which receives this class's trace
                // object for its own logging.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                // Log failed
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Lets a client release the server-side dataset it was working on, identified by the row
        /// id sent with its entries.
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "Clear",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                // After removal, later lookups by this id fail. addLocationToDataSet then falls
                // back to a new dataset, and updateEntry's load path does the same.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                // Log failed
                ClassTrace.TraceError("Clear", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Builds the list of sortable columns that clients may pass back to getEnumByName and
        /// getEnumAll.
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            //Logging
            ClassTrace.Function = "getOrderByList";
            // ClassTrace is static, so setting Function here affects the one trace object that all
            // concurrent calls share.
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // A fresh, empty DataSetLocations is created only to supply the Locations table
                // schema. The order-by list is generated from its columns, not from data.
                DataTable dtLocations = new DataSetLocations().Locations;
                return TOrderBy.CreateTransportOrderByList(
                    OrderByFactory.generateCompleteOrderByList(dtLocations));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Does two jobs, chosen by validateAndSave. True saves the entry's bound dataset and needs
        /// write rights. False reloads the entry from the database and needs only read rights.
        /// Either way the refreshed entry goes back to the caller through ref.
        /// </summary>
        public void updateEntry(ref TLocationEnum.TLocationEntry entry, bool validateAndSave)
        {
            //Logging
            ClassTrace.Function = "updateEntry";
            ClassTrace.TraceVerbose("Invoked");

            // Declared outside the try so the catch can roll back whatever dataset was reached
            // before the failure.
            DataSetLocations ds = null;

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                // Security
                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LocationWrite);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LocationRead);
                }

                // Created before the branch because both the save and the load paths use it.
                DMLocation dm = new DMLocation();

                if (validateAndSave)
                {
                    // Get original entry
                    DataSetLocations.LocationsRow orig =
                        entry.GetBoundDataRow(false);

                    // Built from the original row and the incoming entry before saving. After the
                    // save the original values could no longer be compared.
                    RenviLix.ChangeManagement.Detection.WebServices.LocationEnumChangeDetector changeDetector =
                        new LocationEnumChangeDetector(orig, entry);
                    
                    //Update
                    DataSetLocations.LocationsRow row = entry.GetBoundDataRow();
                    // The dataset bound to the entry is the one written back, so it may contain
                    // other bound rows as well as this entry.
                    ds = entry.GetBoundDataSet();
                    bool subTableException;
                    // If row at item 0 is deleted ...
                    if (row.RowState == DataRowState.Deleted)
                    {
                        dm.updateDataSet(ds, out subTableException);
                        entry = new TLocationEnum.TLocationEntry();
                    }
                    else
                    {
                        // Both branches save the same way. They differ only in how the entry
                        // returned through ref is rebuilt afterwards.
                        dm.updateDataSet(ds, out subTableException);
                        entry.Init(row);
                    }

                    // Runs after the save and receives the row as it is after the update. For a
                    // deletion, that is the deleted row.
                    changeDetector.DetectChanges(row);
                }
                else
                {
                    // Load entry
                    try  //if ds is already in the row store, use this
                    {
                        // Reuses the dataset already bound to this entry, if the row store still
                        // holds it.
                        ds = entry.GetBoundDataSet();
                    }
                    catch //If not, create a new one
                    {
                        // Any failure to find the bound dataset, for example after Clear, falls
                        // back to an empty dataset instead of failing the call.
                        ds = new DataSetLocations();
                    }
                    // selectSingleEntry loads the row for the entry's LocationID into ds. The
                    // entry is re-initialised from the returned row, so client edits on it are
                    // replaced by stored values.
                    entry.Init(dm.selectSingleEntry(ref ds, entry.m_LocationID, false));
                }
            }
            catch (Exception ex)
            {
                //Rollback
                if (ds != null)
                {
                    // Reverts the dataset's pending row changes. A failed save or load then leaves
                    // the bound dataset at its last accepted state before the fault is thrown.
                    ds.RejectChanges();
                }

                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves every entry of a client enum, both live and deleted, in one dataset update. Write
        /// rights are needed. The enum returned through ref is rebuilt from the saved data.
        /// </summary>
        public void updateEnum(ref TLocationEnum tEnum)
        {
            //Logging
            ClassTrace.Function = "updateEnum";
            ClassTrace.TraceInfo("invoked");

            DataSetLocations ds = null;

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LocationWrite);

                DMLocation dm = new DMLocation();

                // An enum with no live and no deleted entries is left as it is. No dataset is
                // touched and no changes are detected.
                if (getFirstEntry(tEnum) != null)
                {
                    // Get dataSet
                    ds = CheckEnumDataSet(tEnum, true);

                    // Built before UpdateDataSet, so the detector captures the dataset's state
                    // before the client's values are applied.
                    RenviLix.ChangeManagement.Detection.WebServices.LocationEnumChangeDetector changeDetector =
                        new LocationEnumChangeDetector(ds, tEnum);

                    //Update dataset
                    tEnum.UpdateDataSet(ref ds);

                    // The subTableException flag from updateDataSet is not read in this method.
                    bool subTableException;
                    dm.updateDataSet(ds, out subTableException);

                    // Replaces the caller's enum with one built from the saved dataset, so the
                    // client sees the stored values.
                    tEnum = new TLocationEnum(ds);

                    // The detector compares its earlier snapshot against the dataset after the
                    // save.
                    changeDetector.DetectChanges(ds);
                }
            }
            catch (Exception ex)
            {
                //Rollback
                if (ds != null)
                {
                    ds.RejectChanges();
                }

                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Updates a location through the LocationDataAdapter model instead of DMLocation datasets,
        /// recording what changed in a LocationChangeLog. Both location-write and reseller-write
        /// are asserted together.
        /// </summary>
        public void updateResellerLocationEntry(ResellerLocationEntry resellerLocationEntry)
        {
            // Security
            BuildInRoles[] roles = new[] { BuildInRoles.LocationWrite, BuildInRoles.ResellerWrite };

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "updateResellerLocationEntry",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                SWSSecurityManager.AssertCallingPrincipalRole(roles);

                // The change log is opened under the calling principal's name, so the recorded
                // changes can be attributed to that caller.
                var changeLog = new LocationChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                var adapter = new LocationDataAdapter();

                var model = adapter.GetLocation(resellerLocationEntry.LocationID);
                // An unknown LocationID is reported as a UserDbException with the foreign-key
                // error code and is not treated as a new location.
                if (model == null)
                {
                    const string msg = "Location not found";
                    throw new UserDbException(UserDbException.Err.FK_VIOLATION_PPG_MODEL, msg);
                }

                // The reseller fields are copied onto the loaded model before saving, so only what
                // ApplyToEfModel sets is changed.
                resellerLocationEntry.ApplyToEfModel(model);
                // The adapter reports each change, and each public access prefix added or removed,
                // through these callbacks. They all feed the same change log.
                adapter.UpdateLocation(model,
                    info => changeLog.Add(info),
                    pap => changeLog.OnAddPublicAccessPrefix(pap), 
                    pap => changeLog.OnRemovedPublicAccessPrefix(pap));

                // notify, if changes were recorded
                if (changeLog.Count > 0)
                {
                    // Prefix notifications are sent before the change log is written. Both steps
                    // are skipped when the update recorded nothing.
                    changeLog.NotifyPublicAccessPrefixes();
                    changeLog.WriteChangeLog();
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("updateResellerLocationEntry", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

        }

        /// <summary>
        /// Discards the client's state and loads fresh copies of the locations listed in the enum.
        /// The result goes back through ref.
        /// </summary>
        public void reloadEnum(ref TLocationEnum tEnum)
        {
            //Logging
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");

            // Stays null only if the failure happens before the new dataset is created. Otherwise
            // the catch rolls back the partly filled dataset.
            DataSetLocations ds = null;

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMLocation dm = new DMLocation();

                // Open new Data Set
                ds = new DataSetLocations();

                // take all live id's from enum and reload them
                foreach (TLocationEnum.TLocationEntry entry in tEnum.LocationsEntries)
                {
                    // Each live entry's LocationID is loaded, with embedded sub-tables, into the
                    // same new dataset. For example, entries 3 and 7 give a dataset holding rows 3
                    // and 7. Deleted entries are not reloaded, and unsaved edits are lost.
                    dm.fillDataSetByID(ref ds, entry.m_LocationID, DMLocation.embeddedSubTables);
                }

                // The returned enum is bound to the new dataset, not to the one the client's
                // entries referred to.
                tEnum = new TLocationEnum(ds);
            }
            catch (Exception ex)
            {
                //Rollback
                if (ds != null)
                {
                    ds.RejectChanges();
                }

                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TValueList[] getValueLists(uint ValueLists)
        {
            //Logging
            ClassTrace.Function = "getValueLists";
            ClassTrace.TraceInfo("invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getValueLists",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // The uint from the client is cast straight to DMLocation.ValueLists and is not
                // checked first. DMLocation decides which lists the value selects.
                DmltList valueLists = new DMLocation().getValueLists((DMLocation.ValueLists)ValueLists);

                TValueList[] result = TValueList.GetTransport(valueLists);
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getValueLists", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Stores the entry as new default location and notifies the change management, if the default location changed
        /// </summary>
        public void setAsDefaultLocation(TLocationEnum.TLocationEntry entry)
        {
            //Logging
            ClassTrace.Function = "setDefaultLocation";
            // The trace function name set here differs from the method name, so trace lines for
            // this call appear under that name.
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "setAsDefaultLocation",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);


                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LocationWrite);

                // Sanity
                if (entry.m_LocationID_Is_Null || entry.m_DataRowId.Equals(Guid.Empty))
                {
                    throw new SArgumentException("Location not valid.");
                }

                // Write value, if differnt from original
                DMGlobalConfig dmGlobalConfig = new DMGlobalConfig();
                // -1 is returned when no default location is stored. It never equals a real
                // LocationID here, so the first call always writes.
                int defaultLocationID = (int)dmGlobalConfig.ReadGlobalConfigItem("CDS", "GlobalConfig", "DefaultLocation", -1, false);
                // Writes and notifies only on a change. For example, if location 4 is stored and
                // the entry is 4, nothing is written and ChangeManager is not called.
                if (defaultLocationID != entry.m_LocationID)
                {
                    dmGlobalConfig.WriteGlobalConfigItem("CDS", "GlobalConfig", "DefaultLocation", entry.m_LocationID);
                    // notify the change management as well
                    ChangeManager.NotifyNewDefaultLocation(entry.m_LocationID);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("setAsDefaultLocation", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TTimeZoneInformation[] GetAllSystemTimezones()
        {
            //Logging
            ClassTrace.Function = "GetAllSystemTimezones";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllSystemTimezones",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LocationRead);

                // Needs read rights only. The array comes entirely from TTimeZoneInformation and
                // does not touch location data.
                return TTimeZoneInformation.CreateTransportArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllSystemTimezones", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TLocationEnum getEnumByID(int LocationID)
        {
            //Logging
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo("invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetLocations ds = new DataSetLocations();
                DMLocation dm = new DMLocation();

                // The dataset is filled by ID with embedded sub-tables. The row count is not
                // checked here, so what an unknown ID returns depends on fillDataSetByID.
                dm.fillDataSetByID(ref ds, LocationID, DMLocation.embeddedSubTables);

                // The enum is built from the whole filled dataset, sub-table data included.
                return new TLocationEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TLocationEnum getEnumByDefaultLocation()
        {
            //Logging
            ClassTrace.Function = "getEnumByDefaultLocation";
            ClassTrace.TraceInfo("invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByDefaultLocation",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMGlobalConfig dmGlobalConfig = new DMGlobalConfig();
                // Uses the same global config key and -1 default as setAsDefaultLocation.
                int defaultLocationID = (int)dmGlobalConfig.ReadGlobalConfigItem("CDS", "GlobalConfig", "DefaultLocation", -1, false);

                // -1 means no default has been set. This is reported as a configuration error, not
                // as an empty result.
                if (defaultLocationID == -1)
                {
                    throw new SConfigDataException(SMessageResources.NoDefaultLocationSet);
                }

                // Goes through the public getEnumByID, which counts the call and checks roles
                // again. Its failures arrive here already as faults and are passed through
                // CreateTException once more by the catch below.
                return getEnumByID(defaultLocationID);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByDefaultLocation", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TLocationEnum getEnumByName(String Name, TOrderBy[] orderByList)
        {
            //Logging
            ClassTrace.Function = "getEnumByName";
            ClassTrace.TraceInfo("invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByName",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetLocations ds = new DataSetLocations();
                DMLocation dm = new DMLocation();

                // The client's transport sort list is converted before the query. Name is passed
                // unchanged to fillDataSetByName, which decides how it is matched.
                dm.fillDataSetByName(ref ds, TOrderBy.FromTransportOrderByList(orderByList), Name, DMLocation.embeddedSubTables);

                return new TLocationEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByName", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TLocationEnum getEnumAll(TOrderBy[] orderByList)
        {
            //Logging
            ClassTrace.Function = "getEnumAll";
            ClassTrace.TraceInfo("invoked");

            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumAll",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetLocations ds = new DataSetLocations();
                DMLocation dm = new DMLocation();

                // Loads every location with embedded sub-tables, sorted by the converted order
                // list.
                dm.fillDataSet(ref ds, TOrderBy.FromTransportOrderByList(orderByList), DMLocation.embeddedSubTables);

                return new TLocationEnum(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumAll", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads one location by ID and adds it to the client dataset identified by DataRowID, so a
        /// client can extend an enum it already holds.
        /// </summary>
        public TLocationEnum.TLocationEntry addLocationByID(Guid DataRowID, int LocationID)
        {
            try
            {
                // Log this call
                SDiagnostics.OnCallReceived(ClassTrace, "addLocationByID",
                    SPerformanceCounterManager.CounterName.NET_WS_CALL_COUNT, false);

                //Security
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetLocations ds = new DataSetLocations();
                DMLocation dm = new DMLocation();

                dm.fillDataSetByID(ref ds, LocationID, DMLocation.embeddedSubTables);

                // Unlike getEnumByID, an unknown ID is rejected here with the foreign-key error
                // code, before anything is merged.
                if (ds.Locations.Rows.Count == 0)
                {
                    throw new UserDbException(UserDbException.Err.FK_VIOLATION_PPG_MODEL, "Location Not Found");
                }

                // Only the first loaded row is passed on. A fill by a single ID is expected to
                // return at most one location row.
                return addLocationToDataSet(DataRowID, ds.Locations[0]);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("addLocationByID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Puts a location row into the client's dataset and returns an entry bound to it. Failures
        /// are rethrown as they are, for the public caller to turn into a fault.
        /// </summary>
        private TLocationEnum.TLocationEntry addLocationToDataSet(Guid DataRowID, DataSetLocations.LocationsRow locationRowToBeAdded)
        {
            DataSetLocations ds = null;
            try
            {
                DMLocation dm = new DMLocation();

                // Guid.Empty means the client has no dataset yet, so a new one is started.
                if (DataRowID.Equals(Guid.Empty))
                {
                    ds = new DataSetLocations();

                    ClassTrace.Function = "addLocationToDataSet";
                    ClassTrace.TraceInfo("Creating new DataSet.");
                    // Function is cleared again after logging so this helper does not leave its
                    // name on the shared trace object.
                    ClassTrace.Function = "";
                }
                else
                {
                    try
                    {
                        // Goes from the stored row to its table and on to that table's dataset. A
                        // missing id, or a dataset of another type, throws and ends up in the
                        // fallback below.
                        ds = (DataSetLocations)DataRowStore.Instance[DataRowID].dataRow.Table.DataSet;
                    }
                    catch
                    {
                        ds = new DataSetLocations();

                        ClassTrace.Function = "addLocationToDataSet";
                        ClassTrace.TraceWarning("DataSet was not found. Creating new One");
                        ClassTrace.Function = "";
                    }
                }

                int locationID = locationRowToBeAdded.LocationID;

                // if location_id is already in data set ...
                if (ds.Locations.Select("LocationID=" + locationID.ToString()).Length == 1)
                {
                    // ... load it from database
                    dm.selectSingleEntry(ref ds, locationID, false);
                }
                else
                {
                    // Note: this might overwitre changes, if the row was already loaded
                    ds.Merge(locationRowToBeAdded.Table.DataSet);
                }

                // Selected again after the reload or merge, so the returned entry is bound to the
                // row inside the client dataset, not the row from the temporary one.
                return new TLocationEnum.TLocationEntry((DataSetLocations.LocationsRow)
                    ds.Locations.Select("LocationID=" + locationID.ToString())[0]);
            }
            catch (Exception)
            {
                //Rollback
                if (ds != null)
                {
                    ds.RejectChanges();
                }

                // A plain rethrow keeps the original exception and stack trace. addLocationByID
                // wraps it as a fault.
                throw;
            }
        }

        /// <summary>
        /// Returns first entry of enum
        /// </summary>
        /// <param name="tEnum"></param>
        /// <returns></returns>
        private TLocationEnum.TLocationEntry getFirstEntry(TLocationEnum tEnum)
        {
            // Deleted entries are checked first. updateEnum uses the result only to tell an empty
            // enum from a non-empty one, so the order does not change that outcome.
            if (tEnum.LocationsDeletedEntries.Length != 0)
            {
                return tEnum.LocationsDeletedEntries[0];
            }
            if (tEnum.LocationsEntries.Length != 0)
            {
                return tEnum.LocationsEntries[0];
            }
            return null;
        }

        /// <summary>
        /// Checks, if a dataset belonging to the enum exists
        /// </summary>
        /// <param name="tEnum"></param>
        /// <param name="autoCreate"></param>
        /// <returns></returns>
        private DataSetLocations CheckEnumDataSet(TLocationEnum tEnum, bool autoCreate)
        {
            DataSetLocations ds = null;
            // Both arrays are scanned with the same ds by reference. A dataset found among the
            // live entries must also be the one the deleted entries are bound to.
            CheckEnumDataSet(ref ds, tEnum.LocationsEntries);
            CheckEnumDataSet(ref ds, tEnum.LocationsDeletedEntries);

            if (ds == null && autoCreate)
            {
                return new DataSetLocations();
            }

            return ds;
        }

        private void CheckEnumDataSet(ref DataSetLocations ds,
            TLocationEnum.TLocationEntry[] entries)
        {
            foreach (TLocationEnum.TLocationEntry entry in entries)
            {
                // Entries with an empty row id are not bound to any dataset, so they neither set
                // nor contradict the dataset found.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    else if (ds != entry.GetBoundDataSet())
                    {
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }

        #endregion
    }
}
