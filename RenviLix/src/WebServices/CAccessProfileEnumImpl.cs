using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Dispatcher;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Detection.WebServices;
using RenviLix.Security;
using RenviLix.Transport;
using RenviLix.Transport.AccessProfiles;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebServices.Interfaces;
using SWConfigDataSharedLib.Transport;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A single shared instance serves all calls concurrently, so every method builds its own data
    /// manager and dataset. Only the static fields below are shared between calls.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     InstanceContextMode = InstanceContextMode.Single,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class CAccessProfileEnumImpl : IAccessProfileEnum
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules._RenviLix, typeof(CAccessProfileEnumImpl));
        /// <summary>
        /// Read-side calls (reloadEnum, getEnumByID, getEnum) check the caller against this list.
        /// </summary>
        private static BuildInRoles[] accessRoles = { BuildInRoles.CustomApplicationsRead, BuildInRoles.CustomApplicationsWrite};
        /// <summary>
        /// Write-side calls (updateEntry, updateEnum) check the caller against this list only.
        /// </summary>
        private static BuildInRoles[] writeRoles = { BuildInRoles.CustomApplicationsWrite};

        #region IAccessProfileEnum Members

        /// <summary>
        /// This call does not perform any actions. It can be used to alter the server/network state and test recovery behavior of client software.
        /// </summary>
        /// <returns> Nothing </returns>        
        public void Ping()
        {
        }

        /// <summary>
        /// This call returns an array containing supported Client Versions  by the server.
        /// </summary>
        /// <returns> Returns array of strings containing supported Client Versions or throws an PRServerBaseException or unhandled exception which is reported back as an SoapException.
        /// </returns>                
        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return (WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient));
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", exc.Message);

                // Every failure reaches the client as a typed TException fault rather than a raw
                // exception. The other methods follow the same pattern.
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call returns the IpPbxUserID for the current user.
        /// </summary>
        /// <returns> Returns IpPbxUserID for the current user.
        /// </returns>                
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserRead);
                return (SWSSecurityManager.GetCurrentIpPbxUserID());
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc, true);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call returns the IpPbxUserName for the current user.
        /// </summary>
        /// <param name="UserName">[out] IpPbxUserName of the current user.</param>
        /// <returns>The IpPbxUserID for the current user.
        /// </returns>                
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserRead);
                int ret = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return ret;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc, true);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call checks if the version of the caller is supported.
        /// </summary>
        /// <returns> -
        /// </returns>                
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // The caller's version must appear as a key in the supported-versions dictionary
                // for the admin client type. If it is not there, the error carries both the
                // supported list and the caller's version.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(SServerContext.Current.ClientVersion))
                    throw new SConfigDataException(SMessageResources.ERR_CLIENT_VERSION_NOT_SUPPORTED, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient), SServerContext.Current.ClientVersion);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns true if current user has a specific role different from None, otherwise false.
        /// </summary>
        /// <param name="role"> BuildInRoles enumeration value representing the role to be checked.
        /// </param>
        /// <returns> -
        /// </returns>                        
        public bool HasRole(BuildInRoles role)
        {
            // The inner try turns a missing role into a plain false result. Any other failure,
            // including one from the diagnostics call, falls through to the outer catch and
            // becomes a fault.
            try
            {
                try
                {
                    SDiagnostics.OnCallReceived(ClassTrace, "HasRole");
                    // Succeeding here means the role is held. An SSecurityAccessException from
                    // this call means it is not.
                    SWSSecurityManager.AssertCallingPrincipalRole(role);
                    return (true);
                }
                catch (SSecurityAccessException)
                {
                    return (false);
                }
            }
            catch (System.Exception exc)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Get the list of the possible IpPbxUsers for the current user.
        /// </summary>
        /// <returns>
        /// Returns the list of the possible IpPbxUsers.
        /// </returns>                        
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (System.Exception exc)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Gets the server request time out configured in the configuration database.
        /// </summary>
        /// <returns>The server request time out.</returns>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");
                return (SCommon.GetServerRequestTimeOut(ClassTrace));
            }
            catch (System.Exception exc)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call performs a cleanup of the server-client DataSet administration. All DataSet related entriesare removed from the server. If a data structure is transferred after this call, it
        /// must be filled from scratch. It is necessary to avoid memory overflow in the SWS, because DataSets are keptuntil the client confirms that they are not required anymore.            
        /// </summary>
        /// <param name="RowId">Id of the Dataset which should be cleared</param>
        /// <returns>It returns Nothing.</returns>
        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear");
                // Removes the server-side dataset kept under this id. Later transfers for that id
                // must be filled from scratch.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (System.Exception exc)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call returns the supported attributes for order by and their possible ordering.
        /// </summary>                
        /// <returns> An array of TOrderBy structs returned transparently.
        /// </returns>
        public TOrderBy[] getOrderByList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList");
                ClassTrace.Function = "getOrderByList";
                ClassTrace.TraceVerbose("Invoked");
                // The order-by options come from a new, empty rights profile dataset, so no
                // database access is needed.
                return (TOrderBy.CreateTransportOrderByList(OrderByFactory.generateCompleteOrderByList(new DataSetRightsProfile().Profiles)));
            }
            catch (System.Exception exc)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call overwrites the state in the server with the data in the 'entry' structure.
        /// </summary>
        /// <param name="entry">Entry changed by the client.</param>
        /// <param name="validateAndSave">True, if entry should be saved and revalidated. False, if selected current entry.</param>
        /// <returns>
        /// The refreshed entry is returned in 'entry'.
        /// It is an empty entry if the entry got deleted by the call. Throws an SServerBaseException or unhandled exception, if the processing fails.
        /// </returns>        
        public void updateEntry(ref TAccessProfileEnum.TAccessProfileEntry entry, bool validateAndSave)
        {
            // This is declared outside the try so the catch can roll back whatever dataset was
            // reached before the failure. It stays null if the failure happens earlier.
            DataSetRightsProfile ds = null;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry");
                ClassTrace.Function = "updateEntry";
                ClassTrace.TraceVerbose("Invoked");

                // Both branches require the write role, including the reselect branch that saves
                // nothing.
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMRightsProfile dm = new DMRightsProfile();

                if (validateAndSave)
                {
                    // collect base state information for subscribers
                    DataSetRightsProfile.ProfilesRow drext = entry.GetBoundDataRow(false);
                    // The change detector must be built before updateDataSet. It captures the
                    // row's state before the save, and the save would overwrite that state.
                    AccessProfileEnumChangeDetection cdet = new AccessProfileEnumChangeDetection(drext, entry);

                    // save changes on business objects
                    DataSetRightsProfile.ProfilesRow dr = entry.GetBoundDataRow();
                    ds = entry.GetBoundDataSet();

                    // A deleted row cannot be re-read after the save. The caller therefore gets a
                    // fresh, empty entry back, and no change detection runs for the deletion.
                    if (dr.RowState == DataRowState.Deleted)
                    {
                        dm.updateDataSet(ds);
                        entry = new TAccessProfileEnum.TAccessProfileEntry();
                    }
                    else
                    {
                        dm.updateDataSet(ds);
                        // Refreshes the entry from the saved row so that values set by the save
                        // are returned to the client.
                        entry.Init(dr);

                        // create subscriber change information for out parameter
                        cdet.DetectChanges(dr);
                    }
                }
                else
                {
                    // If the entry has no usable bound dataset, the entry is reselected into a new
                    // dataset instead.
                    try
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        ds = new DataSetRightsProfile();
                    }

                    // Reloads the single profile by its id and overwrites the client's entry with
                    // the stored state, discarding the client's edits.
                    entry.Init(dm.selectSingleEntry(ref ds, entry.m_ProfileID, false));
                }
            }
            catch (Exception exc)
            {
                //reject changes in dataset
                if (ds != null) ds.RejectChanges();

                ClassTrace.TraceError("updateEntry", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call overwrites the states in the server with the data in the 'enum' structure.
        /// </summary>
        /// <param name="tEnum">Enum changed by the client. It is an in and out parameter.</param>        
        /// <returns> It returns nothing.</returns>
        public void updateEnum(ref TAccessProfileEnum tEnum)
        {
            DataSetRightsProfile ds = null;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum");
                ClassTrace.Function = "updateEnum";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMRightsProfile dm = new DMRightsProfile();

                // Passing autoCreate=true means ds is never null here. It is a new, empty dataset
                // when no entry is bound to one.
                ds = CheckEnumDataSet(tEnum, true);

                // collect base state information for subscribers
                AccessProfileEnumChangeDetection cdet = new AccessProfileEnumChangeDetection(ds, tEnum);

                // save changes on business objects

                if (getFirstEntry(tEnum) != null)
                {
                    // Copies the client's entries into the dataset, which is then written by the
                    // data manager.
                    tEnum.UpdateDataSet(ref ds);
                    dm.updateDataSet(ds);

                    // Call ctor to reflect sorted changes in returned object
                    tEnum = new TAccessProfileEnum(ds);

                    // create subscriber change information for out parameter
                    cdet.DetectChanges(ds);
                }
            }
            catch (Exception exc)
            {
                //reject changes in dataset
                if (ds != null) ds.RejectChanges();

                ClassTrace.TraceError("updateEnum", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }


        /// <summary>
        /// This call reloads all entries of the given enum from the database.
        /// </summary>
        /// <param name="tEnum">Enum to be reloaded.</param>        
        /// <returns> Returns a TAccessProfileEnum struct containing a refreshed list of entries.
        /// </returns>        
        public void reloadEnum(ref TAccessProfileEnum tEnum)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum");
                ClassTrace.Function = "reloadEnum";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMRightsProfile dm = new DMRightsProfile();
                DataSetRightsProfile ds = new DataSetRightsProfile();

                // refill all entries in the transport
                foreach (TAccessProfileEnum.TAccessProfileEntry entry in tEnum.AccessProfileEntries)
                {
                    dm.fillDataSetByID(ref ds, entry.m_ProfileID, DMRightsProfile.embeddedSubTables);
                }

                ClassTrace.TraceInfo("done");
                // Flushes the trace output before the result is built.
                System.Diagnostics.Trace.Flush();

                // The caller's enum is replaced entirely by one built from the reloaded dataset.
                tEnum = new TAccessProfileEnum(ds);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call returns a list of values populated with the given search key.
        /// </summary>
        /// <param name="ProfileID">IpPbxProfileID of entry.</param>        
        /// <returns> Returns a TAccessProfileEnum struct containing a refreshed list of entries with all detail data.
        /// </returns>        
        public TAccessProfileEnum getEnumByID(int ProfileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID");
                ClassTrace.Function = "getEnumByID";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMRightsProfile dm = new DMRightsProfile();
                DataSetRightsProfile ds = new DataSetRightsProfile();

                // refill all entries in the transport
                dm.fillDataSetByID(ref ds, ProfileID, DMRightsProfile.embeddedSubTables);

                // The returned enum holds at most the profile with this id, together with its
                // embedded sub-tables.
                return new TAccessProfileEnum(ds);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// This call returns all entries in the given order.
        /// </summary>
        /// <param name="orderByList">Ordering of the entries.</param>        
        /// <returns> Returns a TAccessProfileEnum struct containing a refreshed list of entries with all detail data.
        /// </returns>        
        public TAccessProfileEnum getEnum(TOrderBy[] orderByList)
        {
            return getEnum(orderByList, false);
        }

        /// <summary>
        /// This is a public entry point that lets the client ask for a read-only result.
        /// getEnum(orderByList) always uses readOnly=false.
        /// </summary>
        public TAccessProfileEnum GetEnumWithParams(TOrderBy[] orderByList, bool readOnly)
        {
            return getEnum(orderByList, readOnly);
        }

        private TAccessProfileEnum getEnum(TOrderBy[] orderByList, bool readOnly)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum");
                ClassTrace.Function = "getEnum";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMRightsProfile dm = new DMRightsProfile();
                DataSetRightsProfile ds = new DataSetRightsProfile();

                // refill all entries in the transport
                dm.fillDataSetAll(ref ds, TOrderBy.FromTransportOrderByList(orderByList), DMRightsProfile.embeddedSubTables);

                // The constructor receives the inverse of readOnly. For example, readOnly=true
                // passes false.
                return new TAccessProfileEnum(ds, !readOnly);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }        

        #endregion


        #region Utility methods

        /**
         * Search the first of deleted entries or updated entries. Returns null, if no entry was found.
         */
        private TAccessProfileEnum.TAccessProfileEntry getFirstEntry(TAccessProfileEnum tEnum)
        {
            // Deleted entries are checked first, so an enum that only deletes still counts as
            // having something to save.
            if (tEnum.AccessProfileDeletedEntries.Length != 0)
            {
                return (tEnum.AccessProfileDeletedEntries[0]);
            }
            else if (tEnum.AccessProfileEntries.Length != 0)
            {
                return (tEnum.AccessProfileEntries[0]);
            }
            else
            {
                return (null);
            }
        }

        /**
         * Check if all enum entries are populated by the same data set. Returns null, if no entry was found and autoCreate is false.
         */
        private DataSetRightsProfile CheckEnumDataSet(TAccessProfileEnum tEnum, bool autoCreate)
        {
            // This starts as null, so the first bound entry found decides which dataset every
            // other entry must share.
            DataSetRightsProfile ds = null;
            
          	// Current and deleted entries are checked against the same ds, so mixing datasets
          	// across the two arrays is also rejected.
          	CheckEnumDataSet(ref ds, tEnum.AccessProfileEntries);
            CheckEnumDataSet(ref ds, tEnum.AccessProfileDeletedEntries);

            // ds is still null only when no entry in either array has a row id.
            if (ds == null && autoCreate)
            {
                return new DataSetRightsProfile();
            }
            else
            {
                return ds;
            }
        }
  
        private void CheckEnumDataSet(ref DataSetRightsProfile ds, TAccessProfileEnum.TAccessProfileEntry[] entries)
        {
            foreach (TAccessProfileEnum.TAccessProfileEntry entry in entries)
            {
                // Entries with an empty row id are not bound to any dataset and are skipped. An
                // empty enum therefore passes without error.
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
