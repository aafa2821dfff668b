/*
 * Serves role administration over WCF: a few session helpers (ping, supported versions, current
 * user, role check, request timeout, releasing a stored dataset) plus reading and saving roles
 * through DMSecurity and DataSetSecurity. Every operation records the call in SDiagnostics,
 * asserts that the caller holds a role, delegates, and on any failure traces the message and
 * rethrows it as FaultException<TException>. Reads fill a fresh DataSetSecurity and wrap it in a
 * TRoleEnum. Writes recover the DataSetSecurity bound to the entries the client sent back, save it
 * with updateDataSet, and rebuild the transport object from the saved data, rejecting the
 * dataset's pending changes if anything fails.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.Security.Principal;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Transport;
using RenviLix.Transport.Security;
using RenviLix.Security;
using RenviLix.Server;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// One instance serves every call, and calls may run in parallel, so per-call data must stay in
    /// locals and never in instance fields.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     InstanceContextMode = InstanceContextMode.Single,
                     MaxItemsInObjectGraph = int.MaxValue)]
    public class CRoleEnumImpl : IRoleEnum
    {
        /// <summary>
        /// Shared by every method and every concurrent call; the data methods set its Function
        /// property before tracing.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.RenviLix, typeof(CRoleEnumImpl));

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.Ping()
        /// </summary>
        public void Ping()
        {
        }
        
        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.GetSupportedClientVersions()
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // The call is counted before the try block, so calls that later fail are counted as
            // well.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.Done);
           
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

            try
            {
                // Returns the version list configured for the AdminClient type, the same list that
                // CheckVersion tests against.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
                // Every failure leaves the service as a typed fault carrying the TException built
                // by SSoapException, never as a raw exception.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.GetCurrentUserID()
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.Done);

            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            
            try
            {
                // A caller without the Voicemail role fails this assertion, and the catch below
                // turns that failure into a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Voicemail);

                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.GetCurrentUserName()
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.Done);

            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Voicemail);

                // The ID is the return value and the name goes out through UserName; when either
                // lookup throws, the method ends in a fault instead.
                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();

                return UserID;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.CheckVersion()
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.Done);

            ClassTrace.TraceInfo("CheckVersion", "()");
            
            try
            {
                // The version the client reported for this server context must be a key of the
                // AdminClient version map; otherwise an SConfigDataException naming the supported
                // versions and the rejected one is thrown and converted to a fault, while success
                // simply returns.
                string Version = SServerContext.Current.ClientVersion;

                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(Version))
                    throw new SConfigDataException(SMessageResources.Data_UnknownSoapClient,
                                                   WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient), 
                                                   Version);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Turns the role assertion into a yes/no answer: an SSecurityAccessException means false,
        /// while any other failure still ends in a fault.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.GetPossibleIpPbxUserNames()
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.Done);

                // Returns whatever user names SWSSecurityManager resolves for the current caller;
                // no role is asserted before this call.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.GetServerRequestTimeOut()
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.Done);

                // Delegates to SCommon and passes the class trace so that SCommon's own tracing is
                // attributed to this service.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.Clear()
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear", SPerformanceCounterManager.CounterName.Done);

                // Removes the dataset that the shared DataRowStore singleton holds under RowId.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        // #############################################################################
        // ####################### class specific functions ############################
        // #############################################################################

        /// <summary>
        /// See RenviLix.WebServices.Interfaces.IRoleEnum.getOrderByList()
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            ClassTrace.Function = "getOrderByList";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                // Sortable columns come from the Roles table of a newly created, empty
                // DataSetSecurity and are converted to transport form; getEnum accepts this list
                // back.
                return TOrderBy.CreateTransportOrderByList(OrderByFactory.generateCompleteOrderByList((new DataSetSecurity()).Roles));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Works in two modes: with validateAndSave it saves the entry's bound dataset and needs
        /// both the read and the SuperAdmin role; without it, it only rereads the role from the
        /// database by m_RoleID. In both modes entry is passed by ref, so the caller receives the
        /// refreshed entry.
        /// </summary>
        public void updateEntry(ref TRoleEnum.TRoleEntry entry, bool validateAndSave)
        {
            ClassTrace.Function = "updateEntry";
            ClassTrace.TraceVerbose("Invoked");
            DataSetSecurity ds = null; //dataset assigned to the entry

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                DMSecurity DM = new DMSecurity();

                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);

                    //update the entry
                    DataSetSecurity.RolesRow roleRow = entry.GetBoundDataRow();
                    ds = entry.GetBoundDataSet();

                    // After a deletion is saved, the row is gone and cannot reinitialise the
                    // entry, so the caller gets an empty TRoleEntry instead.
                    if (roleRow.RowState == DataRowState.Deleted)
                    {
                        //if deleted => no refresh
                        DM.updateDataSet(ds);
                        entry = new TRoleEnum.TRoleEntry();
                    }
                    else
                    {
                        // The entry is reinitialised from the same row after the save, so values
                        // written back during the update, such as identity values, reach the
                        // caller.
                        DM.updateDataSet(ds);
                        //fetch all updated values including all identity values from the database
                        entry.Init(roleRow);
                    }
                }
                else
                {
                    try
                    {
                        // An entry with no bound dataset makes GetBoundDataSet throw; the fallback
                        // empty dataset then only gives the catch below something to call
                        // RejectChanges on.
                        ds = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        ds = new DataSetSecurity();
                    }
                    //fetch
                    entry.Init(DM.selectSingleEntry(entry.m_RoleID));
                }
            }
            catch (Exception e)
            {
                // Rolls back pending changes so that a failed save leaves the bound dataset as it
                // was before the call; ds is still null when the failure happens before a dataset
                // is resolved.
                if (ds != null)
                    ds.RejectChanges();
                ClassTrace.TraceError("updateEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }




        /// <summary>
        /// Saves all entries of the enum, deleted ones included, in a single dataset and needs the
        /// SuperAdmin role; an enum with no entries is left untouched and nothing is saved.
        /// </summary>
        public void updateEnum(ref TRoleEnum tEnum)
        {
            ClassTrace.Function = "updateEnum";
            ClassTrace.TraceInfo("invoked");
            DataSetSecurity ds = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);

                DMSecurity DM = new DMSecurity();

                // The first entry only serves to tell whether the enum holds any entry at all,
                // deleted or not.
                TRoleEnum.TRoleEntry e = getFirstEntry(tEnum);

                if (e != null)
                {
                    //determine DataSet and Table
                    ds = CheckEnumDataSet(tEnum, true);
                    // The enum writes its entries into ds, ds is saved, and tEnum is replaced by
                    // an enum rebuilt from the saved dataset, so the caller sees the stored state.
                    tEnum.UpdateDataSet(ref ds);
                    DM.updateDataSet(ds);
                    tEnum = new TRoleEnum(ds);
                }
                else
                {
                    //there is no entry
                }
            }
            catch (Exception e)
            {
                if (ds != null)
                    ds.RejectChanges();
                ClassTrace.TraceError("updateEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Rebuilds the enum from the database using the IDs of its current entries; every fill
        /// adds to the same dataset together with the embedded sub-tables. Deleted entries are
        /// dropped, and an enum with no entries becomes one over an empty dataset.
        /// </summary>
        public void reloadEnum(ref TRoleEnum tEnum)
        {
            ClassTrace.Function = "reloadEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                DMSecurity DM = new DMSecurity();
                DataSetSecurity ds = new DataSetSecurity();
                
                foreach (TRoleEnum.TRoleEntry entry in tEnum.RoleEntries)
                    DM.fillDataSetByID(ref ds, entry.m_RoleID, DMSecurity.embeddedSubTables);
                tEnum = new TRoleEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TRoleEnum getEnumByID(int RoleID)
        {
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                DMSecurity DM = new DMSecurity();
                DataSetSecurity ds = new DataSetSecurity();
                // Fills one role with its embedded sub-tables; the resulting TRoleEnum holds
                // whatever rows this ID yields.
                DM.fillDataSetByID(ref ds, RoleID, DMSecurity.embeddedSubTables);
                return new TRoleEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TRoleEnum getEnum(TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnum";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnum", SPerformanceCounterManager.CounterName.Done);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                DMSecurity DM = new DMSecurity();
                DataSetSecurity ds = new DataSetSecurity();
                // The order list is converted back from transport form, usually from the list that
                // getOrderByList returned, and all roles are loaded in that order.
                DM.fillDataSetAll(ref ds, TOrderBy.FromTransportOrderByList(orderByList), DMSecurity.embeddedSubTables);
                return new TRoleEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnum", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        // #############################################################################
        // ####################### helper functions ####################################
        // #############################################################################

        private TRoleEnum.TRoleEntry getFirstEntry(TRoleEnum tEnum)
        {
            // Deleted entries are checked first; null is returned only when both arrays are empty.
            if (tEnum.RoleDeletedEntries.Length != 0)
                return tEnum.RoleDeletedEntries[0];
            else if (tEnum.RoleEntries.Length != 0)
                return tEnum.RoleEntries[0];
            return null;
        }

        /// <summary>
        /// Method which attaches an existing DataSet to an enum. Creates a new DataSet if autoCreate is true.
        /// </summary>
        /// <param name="tEnum"></param>
        /// <param name="autoCreate"></param>
        private DataSetSecurity CheckEnumDataSet(TRoleEnum tEnum, bool autoCreate)
        {
            DataSetSecurity ds = null;

            // Both arrays are walked into the same ds, so the first bound entry found in either
            // array fixes the dataset that all the others must match.
            CheckEnumDataSet(ref ds, tEnum.RoleEntries);
            CheckEnumDataSet(ref ds, tEnum.RoleDeletedEntries);
            
            //see if any datarow has been set => otherwise the dataset is still null
            if (ds == null && autoCreate)
                return new DataSetSecurity();

            // Still null here when no entry is bound and autoCreate is false.
            return ds;
        }

        /// <summary>
        /// Entries whose m_DataRowId is Guid.Empty are unbound and skipped. The others are compared
        /// by reference, so two entries bound to two different DataSetSecurity objects raise
        /// SSystemCodeException, even when both datasets contain the same data.
        /// </summary>
        private void CheckEnumDataSet(ref DataSetSecurity ds, TRoleEnum.TRoleEntry[] entries)
        {
            foreach (TRoleEnum.TRoleEntry e in entries)
            {
                if (!e.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                        ds = e.GetBoundDataSet();
                    else if (!(ds == e.GetBoundDataSet()))
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                }
            }
        }
    }
}
