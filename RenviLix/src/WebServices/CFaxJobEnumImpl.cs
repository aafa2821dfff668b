/*
 * Exposes fax job, queue view and fax journal operations as a WCF service. Each public method
 * reports the call to the diagnostics helper and asserts the caller's role through
 * SWSSecurityManager. It then delegates to the DMFaxJob or DMFaxServer data managers or to
 * Server.FaxServerManager, and wraps the resulting DataSetFaxServer in a transport object. Edit
 * operations keep client entries tied to server-side data sets: an entry's data-row ID resolves
 * through DataRowStore to its DataSetFaxServer, which updateEntry, updateEnum and getEnumByID
 * reuse. The class holds only static fields.
 */
using System;
using System.Linq;
using SWConfigDataSharedLib.Exceptions; 
using SWConfigDataLib.Datamanager;
using RenviLix.Security;
using RenviLix.Transport;
using RenviLix.Transport.FaxJobs;

namespace RenviLix.WebServices
{    
    /// <summary>
    /// One service instance handles every call, and ConcurrencyMode.Multiple lets calls run on it
    /// in parallel, so anything stored on the class is shared by all callers.
    /// IncludeExceptionDetailInFaults sends exception details to clients. The Int32.MaxValue graph
    /// limit lets large job and journal lists serialize without reaching the default item cap.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple,
        InstanceContextMode = System.ServiceModel.InstanceContextMode.Single,
        MaxItemsInObjectGraph = Int32.MaxValue)]
    public class CFaxJobEnumImpl : Interfaces.IFaxJobEnum
    {
        /// <summary>
        /// Static trace source shared by all methods; several of them set its Function before
        /// writing a trace line.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.WebServices, typeof(CFaxJobEnumImpl));
		
        /// <summary>
        /// Role set checked by most job, view and edit operations. LockJob and UnlockAllJobs demand
        /// FaxAdmin instead, GetCurrentUserID and GetCurrentUserName demand FaxUser, and the
        /// journal methods build their own arrays.
        /// </summary>
        private static BuildInRoles[] accessRoles = new BuildInRoles[] {BuildInRoles.FaxUser, BuildInRoles.FaxJournalReader}; 
			
        /// <summary>
        /// Does nothing and checks no role; a call that completes without a fault tells the client
        /// the service answers.
        /// </summary>
        public void Ping()
        {
            // nothing to do
        }

        // used by clients to determine if they are version-compatible (ClientVersion) before doing anything else!
        public String[] GetSupportedClientVersions()
        {
            // The supported versions are those configured for the PhoneClient client type, and no
            // role is checked here.
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception exp)
            {
                // Every public method ends with this pattern: the message is traced and the
                // exception is wrapped by SSoapException.CreateTException into a
                // FaultException<TException>, so clients receive one typed SOAP fault whatever
                // failed on the server.
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public int GetCurrentUserID()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // Only callers holding FaxUser get past this line; for others the thrown exception
                // reaches the catch and becomes a fault.
                Security.SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.FaxUser);
                return Security.SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", exp.Message);
                // This method and GetCurrentUserName also write the full exception to the trace,
                // which the other methods do not.
                ClassTrace.TraceException(exp, true);
                throw new System.ServiceModel.FaultException<TException>
                (SSoapException.CreateTException(exp));
            }            
        }

        /// <summary>
        /// UserName is assigned only on the success path; on any exception the method throws a
        /// fault, so the out value is never returned unassigned.
        /// </summary>
        public int GetCurrentUserName(out String UserName)
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                Security.SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.FaxUser);
                // The ID goes out as the return value and the name through the out parameter, both
                // read for the same calling principal.
                int UserID = Security.SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = Security.SWSSecurityManager.GetCurrentIpPbxUserName();
                return UserID;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", exp.Message);
                ClassTrace.TraceException(exp, true);
                throw new System.ServiceModel.FaultException<TException>
                (SSoapException.CreateTException(exp));
            }            
        }

        public void CheckVersion()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            ClassTrace.TraceInfo("CheckVersion", "()");

            try
            {
                // The client's version string comes from the current server context and is looked
                // up as a key in the PhoneClient version table; a version absent from that table
                // reaches the throw below.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient).ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
                {
                    // The message arguments are the supported versions as one string and the
                    // version the client sent; the catch converts this exception into a fault like
                    // any other.
                    throw new SConfigDataException(SMessageResources.EX_ClientVersionInvalid,
                        new object[] { WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient), IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion});
                }
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                (SSoapException.CreateTException(exp));
            }
        }

        public Boolean HasRole(BuildInRoles role)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "HasRole");
                // Asserting the role serves as the test itself: getting past this line means the
                // caller holds it.
                Security.SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException) // only this exception is allowed
            {
                // A missing role is an expected answer, so only this exception type maps to false;
                // any other failure still becomes a fault below.
                return false;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                (SSoapException.CreateTException(exp));
            }
        }

        public String[] GetPossibleIpPbxUserNames()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                // No role is checked here; the names come from the security manager for the
                // current caller.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");
                // The timeout is read by the shared WCFUtils helper; no role is checked.
                return WCFUtils.SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public void Clear(Guid RowId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "Clear");
                // Drops the entry for RowId from the shared DataRowStore, the same store
                // GetBoundDataSet reads when getEnumByID is given a row ID. No role is checked.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TOrderBy[] getOrderByList()
        {
            try
            {
                ClassTrace.Function = "getOrderByList";
                ClassTrace.TraceVerbose("Invoked");
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);                

                // A new, empty data set is enough here: only its FaxJobs table is handed to the
                // factory, and no rows are loaded.
                DataSetFaxServer Set = new DataSetFaxServer();
                return TOrderBy.CreateTransportOrderByList(SWConfigDataLib.Factories.OrderByFactory.generateCompleteOrderByList(Set.FaxJobs));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// entry is passed by ref, so the caller receives the entry as rebuilt below: after a save,
        /// after a reload, or as a blank entry when its row was deleted.
        /// </summary>
        public void updateEntry(ref Transport.FaxJobs.TFaxJobEnum.TFaxJobEntry entry, Boolean validateAndSave)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEntry");
                ClassTrace.Function = "updateEntry";
                ClassTrace.TraceVerbose("Invoked");

                if (validateAndSave)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }

                DMFaxJob DM = new DMFaxJob();
                if (validateAndSave)
                {
                    // The save path works on the row and data set the entry is already bound to,
                    // so the changes recorded in that set are what gets written.
                    DataSetFaxServer.FaxJobsRow row = entry.GetBoundDataRow();
                    DataSetFaxServer Set = entry.GetBoundDataSet();

                    // The row state is tested before the save is issued. A deleted row has nothing
                    // left to describe, so the caller gets a new empty entry instead of one
                    // rebuilt from it.
                    if (row.RowState == System.Data.DataRowState.Deleted)
                    {
                        DM.updateDataSet(Set);
                        entry = new TFaxJobEnum.TFaxJobEntry();
                    }
                    else
                    {
                        DM.updateDataSet(Set);
                    
                        // Rebuilding from the row after the save gives the caller the row's values
                        // as they stand once updateDataSet has run.
                        entry.Init(row);
                    }                   
                }
                else
                {
                    DataSetFaxServer Set;
                    try
                    {
                        // Reload path: if the entry has no usable bound data set, the exception is
                        // swallowed and a fresh set is used, so reloading still works for an entry
                        // that was never bound.
                        Set = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        Set = new DataSetFaxServer();
                    }
                    
                    // Reads the job by m_JobID into Set and rebuilds the entry from that row,
                    // which replaces any unsaved values the client had in the entry.
                    DataSetFaxServer.FaxJobsRow row = DM.selectSingleEntry(ref Set, entry.m_JobID, false);
                    entry.Init(row);
                }
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("updateEntry", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public void updateEnum(ref TFaxJobEnum tEnum)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEnum");
                ClassTrace.Function = "updateEnum";
                ClassTrace.TraceInfo("invoked");

                // spezielle Prüfung bevor auch nur eine Zeile in die DB geschreiben wird, damit die DB nicht ausgetrickst wird!
                if (tEnum.FaxJobsEntries.Any(x => x.m_JobID == 0) && GetConfiguredChannelWithSendCount() == 0)
                {
                    // An m_JobID of 0 marks an entry not yet stored. Example: a client submits one
                    // such entry while the adapter reports CurrentSend of 0; the call fails here,
                    // before the role check and before anything is written. If no entry has ID 0,
                    // && skips the channel lookup.
                    throw new SConfigDataException(SMessageResources.EX_FaxWithoutSendInterfaceConfigured);
                }

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFaxJob FaxJob = new DMFaxJob();
                // The first entry only tests for an empty enum; if both the live and deleted lists
                // are empty, nothing is written and the caller keeps tEnum unchanged.
                TFaxJobEnum.TFaxJobEntry entry = getFirstEntry(tEnum);

                if (entry != null)
                {
                    // Finds the single data set the entries are bound to, or a new one when none
                    // is bound; entries bound to two different sets make this throw, which ends
                    // the call as a fault.
                    DataSetFaxServer DS = CheckEnumDataSet(tEnum, true);

                    // The enum applies its entries onto DS; DS is passed by ref, so the set
                    // written next is whatever the enum leaves in the variable.
                    tEnum.UpdateDataSet(ref DS);

                    // After the write, the caller's tEnum is replaced by one built from DS, so the
                    // client continues with the stored state rather than what it sent.
                    FaxJob.updateDataSet(DS);

                    // Update the item to the Version in the Database
                    tEnum = new TFaxJobEnum(DS);
                }                
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("updateEnum", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        private int GetConfiguredChannelWithSendCount()
        {
            IpPbx.Configuration.Controller.Adapter.FaxServerDataAdapter adapter = new IpPbx.Configuration.Controller.Adapter.FaxServerDataAdapter();
            // The adapter is created and queried on every call, and only the CurrentSend figure of
            // its channel counts is used.
            return adapter.GetFaxChannelAvailableCount().CurrentSend;
        }

        public void reloadEnum(ref Transport.FaxJobs.TFaxJobEnum tEnum)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum");
                ClassTrace.Function = "reloadEnum";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFaxJob FaxJob = new DMFaxJob();
                // All jobs are loaded into this one new set, so the rebuilt enum is bound to a
                // single data set even if the client's entries were not.
                DataSetFaxServer DS = new DataSetFaxServer();
                                

                //Change to this enum to the Version in the Database
                foreach (TFaxJobEnum.TFaxJobEntry entry in tEnum.FaxJobsEntries)
                {
                    // Only FaxJobsEntries are reloaded, each with the sub-tables named by
                    // DMFaxJob.embeddedSubTables; deleted entries are not read, and an empty enum
                    // yields an empty one.
                    FaxJob.fillDataSetByJobID(DS, entry.m_JobID, DMFaxJob.embeddedSubTables);
                }

                tEnum = new TFaxJobEnum(DS);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        

        public TValueList[] getValueLists(UInt32 ValueLists)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getValueLists");
                ClassTrace.Function = "getValueLists";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFaxJob FaxJob = new DMFaxJob();

                // The number from the client is cast directly to DMFaxJob.ValueLists, so both
                // sides must use the same numbering; the result is converted to transport value
                // lists.
                return Transport.TValueList.GetTransport(FaxJob.getValueLists((DMFaxJob.ValueLists)ValueLists));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getValueLists", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxJobStatusEnum getFaxJobStatusEnum()
        {
            // Returns a newly constructed TFaxJobStatusEnum; no database access, tracing or role
            // check happens.
            return new TFaxJobStatusEnum();
        }

        public TFaxJobStatusEnum.TFaxJobStatusEntry getFaxJobStatusEntry(Int32 JobID)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxJobStatusEntry");
                ClassTrace.Function = "getFaxJobStatusEntry";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                
                FaxJob.fillDataSetWithFaxJobStatusByJobID(Set, JobID);

                // Exactly one status row must come back; zero rows, as for an unknown JobID, or
                // more than one both end in the out-of-range error.
                if (Set.FaxJobStatus.Rows.Count == 1)
                {
                    return new TFaxJobStatusEnum.TFaxJobStatusEntry(Set.FaxJobStatus[0]);
                }
                else
                {
                    throw new SArgumentException(SMessageResources.EX_ArgumentOutOfRange);
                }
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxJobStatusEntry", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public void setFaxJobStatusEntry(Int32 JobID, TFaxJobStatusEnum.TFaxJobStatusEntry entry)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "setFaxJobStatusEntry");
                ClassTrace.Function = "setFaxJobStatusEntry";
                ClassTrace.TraceInfo("invoked");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                FaxJob.fillDataSetWithFaxJobStatusByJobID(Set, JobID);

                if (Set.FaxJobStatus.Rows.Count == 1)
                {
                    // The stored row is loaded first and the client's entry applies its changes
                    // onto it before the set is written back; the target row is chosen by JobID,
                    // not by anything in entry.
                    DataSetFaxServer.FaxJobStatusRow Row = Set.FaxJobStatus[0];
                    entry.ExecuteChanges(ref Row);
                    FaxJob.updateDataSetWithFaxJobStatus(Set);
                }
                else
                {
                    throw new SArgumentException(SMessageResources.EX_ArgumentOutOfRange);
                }

            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("setFaxJobStatusEntry", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public void LockJob(int JobID, Boolean value)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "LockJob");
                ClassTrace.TraceInfo("LockJob", "({0},{1}", JobID, value);

                // NOTE: you can call this method with a FaxAdmin, which gives meaning to ensure that even different users from other machines
                // can lock fax jobs!
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.FaxAdmin);

                // JobID and value are handed to FaxServerManager unchanged; no data set is
                // involved.
                Server.FaxServerManager.SetLockFaxJob(JobID, value);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("LockJob", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public int UnlockAllJobs()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "UnlockAllJobs");
                ClassTrace.TraceInfo("UnlockAllJobs", "()");

                // Needs FaxAdmin rather than accessRoles, like LockJob; the returned count is
                // passed through from FaxServerManager.UnlockAllFaxJobs.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.FaxAdmin);

                return Server.FaxServerManager.UnlockAllFaxJobs();
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("LockJob", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public Int32 GetTotalNumberofFaxJobs()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetTotalNumberofFaxJobs");
                ClassTrace.TraceInfo("GetTotalNumberofFaxJobs", "()");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxServer FaxServer = new DMFaxServer();
                // The count comes from DMFaxServer, not from the job data manager used elsewhere.
                return FaxServer.GetFaxJobCount();
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("LockJob", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }
        
        public TFaxJobEnum getEnumByID(Int32 JobID, Guid lastDataRowID)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID");

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMFaxJob FaxJob = new DMFaxJob();                
                // Reuses the data set behind lastDataRowID so the returned entries stay with the
                // set the client already works with; an empty or unknown ID gives a new set.
                DataSetFaxServer Set = GetBoundDataSet(lastDataRowID);
                // Clear removes every row in that set, including rows of other jobs and any
                // pending changes, before the requested job is loaded.
                Set.Clear();
                FaxJob.fillDataSetByJobID(Set, JobID, DMFaxJob.embeddedSubTables);

                return new TFaxJobEnum(Set);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxServerQueueViewEnum getFaxServerQueueView(Int32 PriorityMask, Int32 StatusMask)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxServerQueueView");
                ClassTrace.TraceInfo("getFaxServerQueueView", "({0},{1})", PriorityMask, StatusMask);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                
                // PriorityMask and StatusMask are passed unchanged to the data manager, which
                // selects the queue rows.
                FaxJob.fillDataSetWithFaxServerQueueView(Set, PriorityMask, StatusMask);

                // The transport object is built before the set is cleared, and the set is not used
                // after this method returns; the other views follow the same order.
                TFaxServerQueueViewEnum t = new TFaxServerQueueViewEnum(Set);
                Set.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxServerQueueView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxAdminJobQueueViewEnum getFaxAdminJobQueueView(Int32 StatusMask, Int32 Top, Boolean OldestOnTop)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxAdminJobQueueView");
                ClassTrace.TraceInfo("getFaxAdminJobQueueView", "({0},{1},{2})", StatusMask, Top, OldestOnTop);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                               
                // StatusMask, Top and OldestOnTop go to the data manager unchanged, so any row
                // limit and ordering are applied there.
                FaxJob.fillDataSetWithFaxAdminQueueView(Set, StatusMask, Top, OldestOnTop);
                TFaxAdminJobQueueViewEnum retValue = new TFaxAdminJobQueueViewEnum(Set);
                Set.Clear();
                return retValue;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxAdminJobQueueView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxClientInboxViewEnum getFaxclientInboxView(Int32 StatusMask)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxclientInboxView");
                ClassTrace.TraceInfo("getFaxclientInboxView", "({0})", StatusMask);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // A caller not linked to an IpPbx user gets 0 here and is rejected; otherwise the
                // inbox is limited to that user's ID.
                Int32 IpPbxUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (IpPbxUserID == 0)
                {
                    throw new SArgumentException(SMessageResources.EX_UserIsNotLinkedToAnIppbx);
                }

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                
                FaxJob.fillDataSetWithFaxClientInboxView(Set, IpPbxUserID, StatusMask);
                
                TFaxClientInboxViewEnum t = new TFaxClientInboxViewEnum(Set);
                Set.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxclientInboxView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxClientOutboxViewEnum getFaxclientOutboxView(Int32 StatusMask)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxclientOutboxView");
                ClassTrace.TraceInfo("getFaxclientOutboxView", "({0})", StatusMask);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // As in the inbox view, the outbox is scoped to the caller's own IpPbx user, and
                // an unlinked caller is refused.
                Int32 IpPbxUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (IpPbxUserID == 0)
                {
                    throw new SArgumentException(SMessageResources.EX_UserIsNotLinkedToAnIppbx);
                }

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                
                FaxJob.fillDataSetWithFaxClientOutboxView(Set, IpPbxUserID, StatusMask);
                
                TFaxClientOutboxViewEnum t = new TFaxClientOutboxViewEnum(Set);
                Set.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxclientOutboxView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxClientArchiveViewEnum getFaxclientArchiveView(Int32 StatusMask)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxclientArchiveView");
                ClassTrace.TraceInfo("getFaxclientArchiveView", "({0})", StatusMask);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // The archive view applies the same user scoping and the same rejection of an ID
                // of 0.
                Int32 IpPbxUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (IpPbxUserID == 0)
                {
                    throw new SArgumentException(SMessageResources.EX_UserIsNotLinkedToAnIppbx);
                }

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();
                
                FaxJob.fillDataSetWithFaxClientArchiveView(Set, IpPbxUserID, StatusMask);
                
                TFaxClientArchiveViewEnum t = new TFaxClientArchiveViewEnum(Set);
                Set.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxclientArchiveView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public TFaxPrinterGatewayViewEnum getFaxPrinterGatewayView(Int32 StatusMask,  String strGatewayName)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxPrinterGatewayView");
                ClassTrace.TraceInfo("getFaxPrinterGatewayView", "({0},{1})", StatusMask,  strGatewayName);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DataSetFaxServer Set = new DataSetFaxServer();
                DMFaxJob FaxJob = new DMFaxJob();

                // strGatewayName is passed on as given together with StatusMask; unlike the client
                // views, this one is not tied to the caller's user ID.
                FaxJob.fillDataSetWithFaxPrinterGatewayView(Set, StatusMask, strGatewayName);

                TFaxPrinterGatewayViewEnum t = new TFaxPrinterGatewayViewEnum(Set);
                Set.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxPrinterGatewayView", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }
        
        public void ControlFaxJob(Int32 JobID, UInt32 Action, String Reason)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "ControlFaxJob");
                ClassTrace.TraceInfo("ControlFaxJob", "({0},{1},{2}", JobID, Action, Reason);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles); 

                // Action arrives as a plain number and is cast to EFaxJobControlAction; Reason is
                // passed through to FaxServerManager.
                Server.FaxServerManager.ControlFaxJob(JobID, (EFaxJobControlAction)Action, Reason);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("ControlFaxJob", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }            
        }


        public TFaxJournalEnum getFaxJournal(DateTime LimitDate, Int32 LimitCount)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "ControlFaxJob");
                ClassTrace.Function = "getFaxJournal";
                ClassTrace.TraceInfo("invoked");
                // Reading the journal accepts FaxJournalReader and FaxJournal instead of
                // accessRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(new BuildInRoles[] {BuildInRoles.FaxJournalReader, BuildInRoles.FaxJournal});


                DataSetFaxServer DS = new DataSetFaxServer();
                DMFaxServer DM = new DMFaxServer();

                // LimitDate and LimitCount bound the rows the journal view loads; the set is
                // cleared after the transport enum is built, as in the queue views.
                DM.fillDataSetWithFaxJournalView(DS, LimitDate, LimitCount);

                TFaxJournalEnum t =  new TFaxJournalEnum(DS);
                DS.Clear();
                return t;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("getFaxJournal", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }

        }

        public void addFaxJournalEntry(TFaxJournalEnum.TFaxJournalEntry tEntry)
        {
            
            // Diagnostics and tracing run before the try block here; only the steps inside it are
            // wrapped into a fault.
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "addFaxJournalEntry");
            ClassTrace.Function = "addFaxJournalEntry";
            ClassTrace.TraceInfo("invoked");
            try
            {
                // Only FaxJournal is listed here, whereas reading and deleting also list
                // FaxJournalReader.
                SWSSecurityManager.AssertCallingPrincipalRole(new BuildInRoles[] { BuildInRoles.FaxJournal });

                DataSetFaxServer DS = new DataSetFaxServer();
                DMFaxServer DM = new DMFaxServer();
                // The entry adds itself as a row to an otherwise empty set, so the update call has
                // just that one row to write.
                tEntry.AddToDataSet(ref DS);
                DM.updateDataSetWithFaxJournalView(DS);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addFaxJournalEntry", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public int deleteFaxJournalUpToDate(DateTime LimitDateUTC)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "deleteFaxJournalUpToDate");
                ClassTrace.Function = "deleteFaxJournalUpToDate";
                ClassTrace.TraceInfo("invoked");
                SWSSecurityManager.AssertCallingPrincipalRole(new BuildInRoles[] { BuildInRoles.FaxJournal, BuildInRoles.FaxJournalReader });

                DMFaxServer DM = new DMFaxServer();
                // Returns the count from DeleteJournalUpToDate; LimitDateUTC is passed on
                // unchanged, so the caller supplies a UTC time.
                return DM.DeleteJournalUpToDate(LimitDateUTC);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("deleteFaxJournalUpToDate", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        public int deleteOldestFaxJournalEntries(int Count)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "deleteFaxJournalUpToDate");
                ClassTrace.Function = "deleteOldestFaxJournalEntries";
                ClassTrace.TraceInfo("invoked");
                SWSSecurityManager.AssertCallingPrincipalRole(new BuildInRoles[] { BuildInRoles.FaxJournalReader, BuildInRoles.FaxJournal });

                DataSetFaxServer DS = new DataSetFaxServer();
                DMFaxServer DM = new DMFaxServer();

                // DateTime.MaxValue as the date limit leaves Count as the only bound, so up to
                // Count rows are loaded.
                DM.fillDataSetWithFaxJournalView(DS, DateTime.MaxValue, Count);

                // The number of loaded rows is taken before deleting and is what the method
                // returns. Example: Count 100 with only 40 journal rows loads 40, deletes them and
                // returns 40.
                int lengh = DS.FaxJournal.Count;
                foreach (DataSetFaxServer.FaxJournalRow row in DS.FaxJournal.Rows)
                {
                    // Each row is only marked as deleted in the set; the removal reaches the
                    // database when the set is written below.
                    row.Delete();
                }
                DM.updateDataSetWithFaxJournalView(DS);
                return lengh;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("deleteOldestFaxJournalEntries", "Failed with {0}", exp.Message);
                throw new System.ServiceModel.FaultException<TException>
                    (SSoapException.CreateTException(exp));
            }
        }

        private TFaxJobEnum.TFaxJobEntry getFirstEntry(TFaxJobEnum tEnum)
        {
            // Live entries are preferred; a deleted entry is returned only when there are no live
            // ones.
            if (tEnum.FaxJobsEntries.Length > 0)
            {
                return tEnum.FaxJobsEntries[0];
            }
            else if (tEnum.FaxJobsDeletedEntries.Length > 0)
            {
                return tEnum.FaxJobsDeletedEntries[0];
            }
            // null means the enum has no entries at all.
            return null;
        }
        
        /// <summary>
        /// Deleted entries are checked before live ones, both feeding the same variable, so every
        /// bound entry must point to one data set. With autoCreate false the result is null when no
        /// entry is bound.
        /// </summary>
        private DataSetFaxServer CheckEnumDataSet(TFaxJobEnum tEnum, Boolean autoCreate)
        {
            DataSetFaxServer DS1 = null;

            CheckEnumDataSet(ref DS1, tEnum.FaxJobsDeletedEntries);
            CheckEnumDataSet(ref DS1, tEnum.FaxJobsEntries);

            if (DS1 == null && autoCreate)
            {
                return new DataSetFaxServer();
            }
            else
            {
                return DS1;
            }
        }

        private void CheckEnumDataSet(ref DataSetFaxServer ds, TFaxJobEnum.TFaxJobEntry[] entries)
        {
            foreach (TFaxJobEnum.TFaxJobEntry entry in entries)
            {
                // An entry with an empty m_DataRowId is not bound to any set and is skipped.
                // Example: entries bound to set A, unbound, then A again give A; entries bound to
                // A and B throw.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    else
                    {
                        // This compares references: two distinct set instances count as different
                        // even if they hold the same data.
                        if (ds != entry.GetBoundDataSet())
                        {
                            throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                        }
                    }
                }
            }

        }
        

        private DataSetFaxServer GetBoundDataSet(Guid rowID)
        {
            // An empty row ID means the client has no bound set yet.
            if (rowID.Equals(Guid.Empty))
            {
                return new DataSetFaxServer();
            }

            // Only row IDs still in the shared DataRowStore can resolve; the stored row's table
            // leads to its owning data set.
            if (DataRowStore.Instance.Contains(rowID))
            {
                try
                {
                    Object retValue = DataRowStore.Instance[rowID].dataRow.Table.DataSet;
                    // If reading the row's data set or the cast throws, the exception is dropped
                    // and the method falls through to a new empty set.
                    return (DataSetFaxServer)retValue;
                }
                catch
                {
                }
            }

            return new DataSetFaxServer();
        }
		
	}
}
