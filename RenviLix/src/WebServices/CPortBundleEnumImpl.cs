/*
 * Serves a WCF endpoint for reading and editing port bundles (trunks), their ports and routed
 * numbers, static port PSKs, provider and number-format profiles, bot links, and the AudioCodes
 * live-platform setup. Almost every public method has the same shape: it records the call with
 * SDiagnostics, asserts that the caller holds one of the required roles, delegates to a
 * DMPortBundle data manager or a controller adapter, and wraps any exception in a
 * FaultException<TException>. Edits arrive as transport objects bound to a DataSetPortBundle from
 * an earlier read. A write validates voice-channel licences, saves the data set, runs change
 * detection and queues SyncManager, health and provisioning follow-ups. Secure values are hidden
 * on every read and reverted before every write, so a client must send back what it was given.
 */
namespace RenviLix.WebServices
{
    #region Namespace Inclusions
    using IpPbx.Cloud.Configuration.Controller;
    using IpPbx.Configuration.Controller.Info;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Configuration.Model.Util;
    using IpPbx.Utility;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Factories;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using RenviLix.Cache.Manager;
    using RenviLix.ChangeManagement;
    using RenviLix.ChangeManagement.Detection;
    using RenviLix.ChangeManagement.Logging;
    using RenviLix.Configuration;
    using RenviLix.Route.Manager;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Server.Connectivity;
    using RenviLix.Server.Devices;
    using RenviLix.Server.Licensing;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.ProvisioningTasks;
    using RenviLix.Server.SyncManager;
    using RenviLix.Transport;
    using RenviLix.Transport.PortBundle;
    using RenviLix.WebServices.Interfaces;
    using RenviLix.WebServices.WCFUtils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.ServiceModel;
    using SWConfigDataSharedLib.Tracing;
    using PortBundleType = IpPbx.Configuration.Model.Info.PortBundleType;
    #endregion

    /// <summary>
    /// One service instance handles all calls at the same time, so the static fields below are
    /// shared by every request thread. Fault details include exception information. The
    /// serializer's object-graph limit is raised to the largest int value so that large
    /// enumerations with their sub-tables can be returned.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = 2147483647)]
    public class CPortBundleEnumImpl : IPortBundleEnum
    {
        /// <summary>
        /// A single trace object shared by all methods and all concurrent calls; the methods that
        /// assign its Function property change it for this one static instance.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServicesMod, typeof(CPortBundleEnumImpl));

        /// <summary>
        /// The roles which are needed by any access to the methods of this service.
        /// </summary>
        private static BuildInRoles[] accessRoles =
             {
                 BuildInRoles.Administrator,
                 BuildInRoles.RouteEditor,
                 BuildInRoles.TelephonyIntraSiteRouteChange,
                 BuildInRoles.TelephonySessionChange,
                 BuildInRoles.TelephonyInterSiteRouteChange,
             };

        /// <summary>
        /// The same list as accessRoles without Administrator. It guards the static PSK writes and
        /// the AudioCodes live-platform changes, while the reads use accessRoles.
        /// </summary>
        private static BuildInRoles[] writeRoles =
              {
                 BuildInRoles.RouteEditor,
                 BuildInRoles.TelephonyIntraSiteRouteChange,
                 BuildInRoles.TelephonySessionChange,
                 BuildInRoles.TelephonyInterSiteRouteChange,
             };

        /// <summary>
        /// Holds the result of GetPublicIpAddress for the life of the process and is shared by all
        /// calls. It stays null or empty, and the lookup runs again on the next request, as long as
        /// the lookup returns nothing.
        /// </summary>
        private static string _publicIpAddress = null;


        #region Implementation of IPortBundleEnum

        /// <summary>
        /// The body is empty, so a normal return is the whole answer. No diagnostics or role check
        /// runs, which lets any caller that reaches the endpoint use this to test the connection.
        /// </summary>
        public void Ping()
        {
            // To call if the network connection should be tested only
        }

        /// <summary>
        /// Returns the version strings accepted for the admin client type, with no role assertion
        /// beforehand.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // Don't check the client version. If we arrived here, the
            // admin client (still?) supports this function

            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.WSCallCount1, false);
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);

                // Every public method ends in this pattern: SSoapException.CreateTException turns
                // the exception into a TException, and a typed WCF fault carries it, so clients
                // always receive a TException detail instead of a raw exception.
                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Needs only the User role, the lowest check in this service, and returns the IpPbx user
        /// id that SWSSecurityManager finds for the calling principal.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.WSCallCount1, false);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.User);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                // Identity failures are traced with the full exception, not only the message as in
                // most read methods.
                ClassTrace.TraceException(ex, true);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the user id and passes the name back through the out parameter. On failure the
        /// method throws, so UserName is never left half-set for the client.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.WSCallCount1, false);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.User);
                int retval = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();

                return retval;
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Succeeds silently when the client's reported version is a key of the supported-version
        /// map. Otherwise it throws an SConfigDataException that carries the supported versions and
        /// the client's version, and the catch block turns that into a fault like any other error.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.WSCallCount1, false);
            ClassTrace.TraceInfo("CheckVersion", "()");

            try
            {
                // The version is taken from the per-call server context, not from an argument, so
                // only the version the client sent with this call is checked.
                if (WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
                {
                    return; // version is supported
                }
                else
                {
                    // throw Versions not supported SoapFaultException
                    throw new SConfigDataException(SMessageResources.StrVersionsNotSupported,
                                  WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient),
                                  IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion);
                }

            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Turns the role assertion into a yes/no answer. An SSecurityAccessException means the
        /// caller lacks the role and yields false, while any other exception still becomes a fault.
        /// No trace entry is written on the false path.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false; // no assert, no access
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns whatever SWSSecurityManager reports as the possible IpPbx user names for the
        /// current caller; no role assertion comes first.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Delegates to SCommon and passes this class's trace object; no role is asserted.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Removes the data set that DataRowStore holds under RowId. No role check comes before the
        /// removal, and nothing else in this class is told about it.
        /// </summary>
        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Builds the sortable-column list from a newly created, empty PortBundle table, so the
        /// result depends only on the table's schema and not on stored data.
        /// </summary>
        public TOrderBy[] getOrderByList()
        {
            ClassTrace.Function = "getOrderByList";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getOrderByList", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Although the PortBundle entities are not derived from OrderBy base class,
                // we still can use the OrderByFactory with any datatable. We use the PortBundle.
                return TOrderBy.CreateTransportOrderByList(OrderByFactory.generateCompleteOrderByList(new DataSetPortBundle().PortBundle));
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("getOrderByList", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// ValueLists arrives as a uint and is cast straight to DMPortBundle.ValueLists, so the
        /// client sends the enum's numeric value and DMPortBundle decides which lists it selects.
        /// </summary>
        public TValueList[] getValueLists(uint ValueLists)
        {
            ClassTrace.Function = "getValueLists";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getValueLists", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                return TValueList.GetTransport(DM.getValueLists((DMPortBundle.ValueLists)ValueLists));
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("getValueLists", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Works in two modes. With validateAndSave, the entry's changes go into its bound data
        /// set, the set is saved, and sync, health and provisioning follow-ups are queued. The ref
        /// entry is then refreshed from the saved row, or replaced by an empty entry when the row
        /// was deleted. Without validateAndSave nothing is written: the entry is refilled from the
        /// database by its id, with secure values hidden, which drops the client's unsaved edits.
        /// On failure the pending changes of the data set are rejected.
        /// </summary>
        public void updateEntry(ref TPortBundleEnum.TPortBundleEntry entry, bool validateAndSave)
        {
            ClassTrace.TraceVerbose("updateEntry", "({0})", validateAndSave);
            // Declared outside the try block so the catch block can roll back whichever data set
            // was reached before the failure.
            DataSetPortBundle dataSet = null;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEntry", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                // This role list differs from accessRoles: it adds TelephonyPrepaidRouteChange and
                // leaves out Administrator.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RouteEditor, BuildInRoles.TelephonySessionChange, BuildInRoles.TelephonyPrepaidRouteChange, BuildInRoles.TelephonyInterSiteRouteChange, BuildInRoles.TelephonyIntraSiteRouteChange);

                DMPortBundle DM = new DMPortBundle();

                if (validateAndSave)
                {
                    // Counts the rows written by the save. Zero means nothing was stored, and then
                    // no update message, trunk refresh or provisioning pass is queued.
                    int iAffectedRows = 0;

                    // revert hidden secure relevant values (if not changed)
                    StringHide.RevertSecureRelevantValues(ref entry);

                    // AudioCodes and VelvodexAccessLink bundles skip the voice-channel licence
                    // check, the same types that the enum overload and ApplyToChannelLicenseList
                    // leave out. Hidden secure values were reverted just before this, so
                    // validation and the save see real values.
                    if ((entry.m_PortBundleType != (short)PortBundleType.AudioCodes)
                        && (entry.m_PortBundleType != (short)PortBundleType.VelvodexAccessLink))
                    {

                        this.ValidateChannelLicense(entry.m_TPortEnum);
                    }
                    // Gets the row this entry was loaded from. Its data set is the one kept since
                    // the earlier read, which is what the detector and the save below work on.
                    DataSetPortBundle.PortBundleRow portBundleRow = entry.GetBoundDataRow(false);

                    // Now we detect, if the changes to make involve indirect changes i.e. to PortBundle/ProviderProvileID
                    PortBundleEnumChangeDetector changeDetector = new PortBundleEnumChangeDetector(portBundleRow, entry);

                    // Filled by detectChanges after the save; only whether it is null is used, to
                    // decide on AudioCodes reprovisioning.
                    int? iQualityGradeAffectedTrunkId;
                    // Route-editing and telephony-change roles apply the whole entry to the row. A
                    // caller holding only TelephonyPrepaidRouteChange can change just the routed
                    // numbers. A caller in neither branch changes no field, yet the save below
                    // still runs on the bound data set.
                    if (SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.RouteEditor.ToString()) ||
                        SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.TelephonyInterSiteRouteChange.ToString()) ||
                        SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.TelephonyIntraSiteRouteChange.ToString()) ||
                        SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.TelephonySessionChange.ToString()))
                    {
                        entry.ExecuteChanges(ref portBundleRow);
                    }
                    else if (SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.TelephonyPrepaidRouteChange.ToString()))
                    {
                        // The routed-number table lives in the same data set as the bundle row, so
                        // the update goes through the row's owning data set.
                        DataSetPortBundle pbDataSet = (DataSetPortBundle)portBundleRow.Table.DataSet;
                        // Update the dataset with the selected routed numbers.
                        entry.m_TRoutedNumberEnum.UpdateDataSet(ref pbDataSet);
                    }

                    // Fetched after the edits so that the save covers every table touched above,
                    // not only the bundle row.
                    dataSet = entry.GetBoundDataSet();

                    // A deleted DataRow cannot be read through its current version. For that
                    // reason the entry is replaced with an empty one instead of being
                    // re-initialised from the row.
                    if (portBundleRow.RowState == DataRowState.Deleted)
                    {
                        // The flag is true here and false in the update branch; DMPortBundle gives
                        // it its meaning.
                        iAffectedRows = DM.updateDataSet(dataSet, true);

                        // r23980: Invalidate entry because it is deleted
                        entry = new TPortBundleEnum.TPortBundleEntry();

                        // Removing a bundle always queues the disconnected-sites cleanup, whatever
                        // the count of affected rows.
                        SyncManager.AddAction(new SyncManager.RemoveDisconnectedSitesAction());
                    }
                    else
                    {
                        // we need to check contains delete before updating because deleted rows are removed from dataset
                        bool hasDeleteOperation = DM.ContainsDeleteOperation(dataSet);
                        iAffectedRows = DM.updateDataSet(dataSet, false);

                        // Update internal entry
                        entry.Init(portBundleRow);

                        // In the update branch the cleanup is queued when anything was written or
                        // any row was deleted. The delete flag was read before the save because
                        // deleted rows leave the data set during it.
                        if (hasDeleteOperation || iAffectedRows > 0)
                        {
                            SyncManager.AddAction(new SyncManager.RemoveDisconnectedSitesAction());
                        }
                    }

                    // Only a save that wrote rows fans out. It queues an update message through
                    // SyncManager, a trunk-data refresh, a health update on ports, and a pass that
                    // adds missing public-number provisioning tasks.
                    if (iAffectedRows > 0)
                    {
                        SyncManager.EnqueueSendUpdateMessage();
                        SyncManager.AddAction(new SyncManager.UpdateTrunkDataAction());
                        SystemHealth.OnPortUpdate();

                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }

                    // Compares the saved row with the state the detector took before the edits. It
                    // must run after the save so the stored values are what it sees.
                    changeDetector.detectChanges(portBundleRow, out iQualityGradeAffectedTrunkId);
                    // AudioCodes day-one provisioning runs again only when the detector reported
                    // an affected trunk and the bundle itself is of type AudioCodes.
                    if (iQualityGradeAffectedTrunkId != null && portBundleRow.PortBundleType == (int)PortBundleType.AudioCodes)
                    {
                        PortProvisioningTasks.OnAudioCodesDayOneConfigChanged();
                    }
                }
                else
                {
                    // Only update the current entry, no checking!
                    try
                    {
                        // To make sure, that we get all affected changes, we need to use the one previously loaded
                        dataSet = entry.GetBoundDataSet();
                    }
                    catch
                    {
                        // No affected entries in our dataset , so we need to load them
                        dataSet = new DataSetPortBundle();
                    }

                    // In this path nothing is written. The entry is refilled from the database by
                    // its id, reusing its bound data set when there is one, or a fresh set when
                    // GetBoundDataSet throws. Secure values are then hidden again as on every
                    // read.
                    ClassTrace.TraceVerbose("updateEntry", "reload");
                    // If we $PortBundle.selectSingleEntry, then the entry will not be fully initialized,
                    // because the mapping function TPortBundleEntry.BindDataRow(PortBundle.PortBundleRow) exist.
                    entry.Init(DM.selectSingleEntry(ref dataSet, entry.m_PortBundleID, false));
                    // hide secure relevant values
                    StringHide.HideSecureRelevantValues(entry);
                }
            }
            catch (Exception ex)
            {
                // Rejecting the pending edits returns the cached data set to its last accepted
                // state, so later calls on entries bound to it do not pick up a half-applied
                // change.
                if (dataSet != null)
                {
                    // If something fails, we must reject the internal database to be
                    // ready to run again
                    dataSet.RejectChanges();
                }

                // Anything failed -> send SoapException
                ClassTrace.TraceError("updateEntry", "Failed with {0}", ex.Message);
                // The full exception trace is written only when verbose tracing is on; the message
                // is always traced.
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves a whole enumeration of bundles in one data set. Every bound entry, live or
        /// deleted, must share the same data set, and an enum with no entries at all returns
        /// without doing anything. After the save the caller's enum is rebuilt from the data set,
        /// and the same follow-ups as in updateEntry are queued.
        /// </summary>
        public void updateEnum(ref TPortBundleEnum tEnum)
        {
            ClassTrace.TraceVerbose("updateEnum", "()");
            DataSetPortBundle DS = null;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "updateEnum", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RouteEditor, BuildInRoles.TelephonyInterSiteRouteChange, BuildInRoles.TelephonyIntraSiteRouteChange, BuildInRoles.TelephonySessionChange);

                DMPortBundle DM = new DMPortBundle();

                // getFirstEntry checks deleted entries first, so an enum that holds only deletions
                // is still processed.
                if (getFirstEntry(tEnum) != null)
                {
                    // With autoCreate true, an enum in which no entry is bound gets a new empty
                    // data set; entries bound to two different sets throw before anything changes.
                    DS = CheckEnumDataSet(tEnum, true);

                    // revert hidden secure relevant values (if not changed)
                    StringHide.RevertSecureRelevantValues(ref tEnum);

                    // Checked after hidden secure values were reverted. A licence shortfall throws
                    // here, before the data set is touched or anything is saved.
                    this.ValidateChannelLicense(tEnum);

                    // The detector must be built before UpdateDataSet so that it captures the
                    // state before the changes.
                    PortBundleEnumChangeDetector changeDetector = new PortBundleEnumChangeDetector(DS, tEnum);

                    tEnum.UpdateDataSet(ref DS);

                    // we need to check contains delete before updating because deleted rows are removed from dataset
                    bool hasDeleteOperation = DM.ContainsDeleteOperation(DS);
                    int iAffectedRows = DM.updateDataSet(DS, true);

                    // The caller's reference is replaced with an enum built from the saved data
                    // set, so the client gets back the stored state of every entry.
                    tEnum = new TPortBundleEnum(DS);

                    // Unlike updateEntry, the disconnected-sites cleanup here depends only on a
                    // delete having been part of the save, not on the count of written rows.
                    if (hasDeleteOperation)
                    {
                        SyncManager.AddAction(new SyncManager.RemoveDisconnectedSitesAction());
                    }

                    if (iAffectedRows > 0)
                    {
                        SyncManager.EnqueueSendUpdateMessage();
                        SyncManager.AddAction(new SyncManager.UpdateTrunkDataAction());
                        SystemHealth.OnPortUpdate();

                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }

                    int? iQualityGradeAffectedTrunkId;
                    changeDetector.detectChanges(DS, out iQualityGradeAffectedTrunkId);
                    // Any reported trunk triggers AudioCodes day-one reprovisioning, with no check
                    // of the bundle type.
                    if (iQualityGradeAffectedTrunkId != null)
                    {
                        PortProvisioningTasks.OnAudioCodesDayOneConfigChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                if (DS != null)
                {
                    // If something fails, we must reject the internal database to be
                    // ready to run again
                    DS.RejectChanges();
                }

                // Anything failed -> send SoapException
                ClassTrace.TraceError("updateEnum", "Failed with {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Reloads every live entry listed in tEnum from the database into one new data set and
        /// replaces the caller's enum with it. Deleted entries are not reloaded, and an empty list
        /// gives an empty enum. The old bound data set is not changed.
        /// </summary>
        public void reloadEnum(ref TPortBundleEnum tEnum)
        {
            ClassTrace.TraceVerbose("reloadEnum", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();


                foreach (TPortBundleEnum.TPortBundleEntry tEntry in tEnum.PortBundleEntries)
                {
                    // Each call adds one bundle and its embedded sub-tables to the same ds, so the
                    // result holds all of them; an empty order list is passed, so no sorting is
                    // asked for.
                    DM.fillDataSetByID(ref ds, new OrderBy[] { }, tEntry.m_PortBundleID, DMPortBundle.embeddedSubTables);
                }

                tEnum = new TPortBundleEnum(ds);

                // hide secure value
                StringHide.HideSecureRelevantValues(tEnum);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Always loads with forUpdate true; GetEnumByIdEx lets a caller pass false instead.
        /// </summary>
        public TPortBundleEnum getEnumByID(int PortBundleID)
        {
            return this.GetEnumByIdEx(PortBundleID, true);
        }

        /// <summary>
        /// Fills a fresh data set with one bundle and its embedded sub-tables. forUpdate is passed
        /// to the TPortBundleEnum constructor, which decides what it does with it. Secure values
        /// are hidden before the enum leaves the server.
        /// </summary>
        public TPortBundleEnum GetEnumByIdEx(int portBundleId, bool forUpdate)
        {
            ClassTrace.TraceVerbose("getEnumByID", $"({portBundleId}, forUpdate: {forUpdate})");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByID", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();

                DM.fillDataSetByID(ref ds, new OrderBy[] { }, portBundleId, DMPortBundle.embeddedSubTables);

                var tEnum = new TPortBundleEnum(ds, forUpdate);

                StringHide.HideSecureRelevantValues(tEnum);

                return tEnum;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByID", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same flow as GetEnumByIdEx, filtered by location. The client's order list is converted
        /// from transport form before the query.
        /// </summary>
        public TPortBundleEnum getEnumByLocationID(int LocationID, TOrderBy[] orderByList)
        {
            ClassTrace.TraceVerbose("getEnumByLocationID", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByLocationID", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();

                DM.fillDataSetByLocationID(ref ds, TOrderBy.FromTransportOrderByList(orderByList), LocationID, DMPortBundle.embeddedSubTables);
                var tEnum = new TPortBundleEnum(ds);

                StringHide.HideSecureRelevantValues(tEnum);

                return tEnum;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByLocationID", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same flow, filtered by bundle name and sorted by the client's order list.
        /// </summary>
        public TPortBundleEnum getEnumByName(string name, TOrderBy[] orderByList)
        {
            ClassTrace.TraceVerbose("getEnumByName", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByName", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();

                DM.fillDataSetByName(ref ds, TOrderBy.FromTransportOrderByList(orderByList), name, DMPortBundle.embeddedSubTables);
                var tEnum = new TPortBundleEnum(ds);

                StringHide.HideSecureRelevantValues(tEnum);

                return tEnum;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByLocationName", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        public TPortBundleEnum getEnumByType(PortBundleType portBundleType, TOrderBy[] orderByList)
        {

            ClassTrace.TraceVerbose("getEnumByType", $"({portBundleType})");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByType", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();

                // The model PortBundleType and the data-manager PortBundleType are separate enums.
                // The cast maps by numeric value, so both must keep the same numbers for the same
                // types.
                var portBundleDataType = (SWConfigDataLib.Datamanager.PortBundleType)portBundleType;
                DM.fillDataSetByType(ref ds, TOrderBy.FromTransportOrderByList(orderByList), portBundleDataType, DMPortBundle.embeddedSubTables);
                var tEnum = new TPortBundleEnum(ds);

                StringHide.HideSecureRelevantValues(tEnum);

                return tEnum;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByType", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads every bundle with its embedded sub-tables, so the whole set travels to the client
        /// in one reply.
        /// </summary>
        public TPortBundleEnum getEnumAll(TOrderBy[] orderByList)
        {
            ClassTrace.TraceVerbose("getEnumAll", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumAll", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();

                DM.fillDataSetAll(ref ds, TOrderBy.FromTransportOrderByList(orderByList), DMPortBundle.embeddedSubTables);
                var tEnum = new TPortBundleEnum(ds);

                StringHide.HideSecureRelevantValues(tEnum);

                return tEnum;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumAll", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Adds routed numbers to the bundles they refer to. All bundles are loaded without
        /// sub-tables, each entry inserts itself into that set, and the set is saved. The detector,
        /// started from the state before the inserts and an empty enum, then reports dependent
        /// changes.
        /// </summary>
        public void AddRoutedNumbers(TRoutedNumberEnum.TRoutedNumberEntry[] tEntries)
        {
            ClassTrace.Function = "AddRoutedNumbers";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddRoutedNumbers", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();
                DataSetPortBundle ds = new DataSetPortBundle();
                // SubtableNames.none loads only the bundle table; AddToDataSet works against this
                // set.
                DM.fillDataSetAll(ref ds, new OrderBy[] { }, DMPortBundle.SubtableNames.none);

                // we need to check for changed routed numbers

                PortBundleEnumChangeDetector changeDetector = new PortBundleEnumChangeDetector(ds, new TPortBundleEnum());

                // An empty array adds nothing, but the save and change detection still run.
                foreach (TRoutedNumberEnum.TRoutedNumberEntry tEntry in tEntries)
                {
                    tEntry.AddToDataSet(ref ds);
                }

                DM.updateDataSet(ds);

                // Ignore possible return value. It can not tell us anything because we are processing a
                // detached data set.

                int? dummy;
                changeDetector.detectChanges(ds, out dummy);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AddRoutedNumbers", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deletes by id through the data manager only. No data set is loaded, no change detection
        /// runs and no sync action is queued.
        /// </summary>
        public void DeleteRoutedNumbers(int[] RoutedNumberIDs)
        {
            ClassTrace.Function = "DeleteRoutedNumbers";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteRoutedNumbers", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();

                DM.DeleteRoutedNumbers(RoutedNumberIDs);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteRoutedNumbers", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        public int[] GetRoutedNumberIDsWithDescriptionLike(string Description)
        {
            ClassTrace.Function = "GetRoutedNumberIDsWithDescriptionLike";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRoutedNumberIDsWithDescriptionLike", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Turns the description into a prefix pattern: it is trimmed, and one '%' is added
                // unless it already ends in one. For example, ' Sales ' becomes 'Sales%' and
                // 'Sal%' stays 'Sal%'. A null Description throws on Trim and comes back as a
                // fault.
                if (!Description.Trim().EndsWith("%"))
                {
                    Description = Description.Trim() + "%";
                }
                else
                {
                    Description = Description.Trim();
                }

                DMPortBundle DM = new DMPortBundle();
                return DM.GetRoutedNumberIDsWithDescriptionLike(Description);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRoutedNumberIDsWithDescriptionLike", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Uses the data set the entry is bound to, adds the routed-number child rows of that
        /// bundle row, and wraps those rows. The entry must come from an earlier read so that its
        /// binding exists.
        /// </summary>
        public TRoutedNumberEnum GetRoutedNumbers(TPortBundleEnum.TPortBundleEntry tEntry)
        {
            ClassTrace.Function = "GetRoutedNumbers";
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRoutedNumbers", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPortBundle DM = new DMPortBundle();

                DataSetPortBundle.PortBundleRow pb = tEntry.GetBoundDataRow();
                DataSetPortBundle ds = tEntry.GetBoundDataSet();


                // Only the routed-number sub-table is filled, and the rows are then read through
                // the bundle row's relation.
                DM.fillDataSetWithChildData(ref ds, pb, DMPortBundle.SubtableNames.routednumber);

                DataRow[] rows = pb.GetRoutedNumbersRows();

                return new TRoutedNumberEnum(rows);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRoutedNumbers", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Replaces the routed numbers of a bound entry. The detector is created before the
        /// changes, the enum writes them into the entry's data set, the set is saved, and detection
        /// runs afterwards. Pending changes are rejected on failure.
        /// </summary>
        public void SetRoutedNumbers(TPortBundleEnum.TPortBundleEntry tEntry, TRoutedNumberEnum tEntries)
        {
            DataSetPortBundle ds = null;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetRoutedNumbers", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RouteEditor, BuildInRoles.TelephonyInterSiteRouteChange, BuildInRoles.TelephonyIntraSiteRouteChange, BuildInRoles.TelephonySessionChange);

                DMPortBundle DM = new DMPortBundle();

                // The returned row is not used; only the call is made before the data set is
                // fetched.
                tEntry.GetBoundDataRow();
                ds = tEntry.GetBoundDataSet();

                //Modification for Prepaid functionality.We need to detect the dependency with routed number as well.
                // Previously,this was never checked.
                PortBundleEnumChangeDetector changeDetector = new PortBundleEnumChangeDetector(ds, new TPortBundleEnum());

                tEntries.UpdateDataSet(ref ds);

                DM.updateDataSet(ds);
                int? iQualityGradeAffectedTrunkId;
                changeDetector.detectChanges(ds, out iQualityGradeAffectedTrunkId);
            }
            catch (Exception ex)
            {
                if (ds != null)
                {
                    // If something fails, we must reject the internal database to be
                    // ready to run again
                    ds.RejectChanges();
                }

                // Anything failed -> send SoapException
                ClassTrace.TraceError("SetRoutedNumbers", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Prefers a deleted entry over a live one and returns null when both arrays are empty;
        /// updateEnum uses that null to skip all work.
        /// </summary>
        private TPortBundleEnum.TPortBundleEntry getFirstEntry(TPortBundleEnum tEnum)
        {
            if (tEnum.PortBundleDeletedEntries.Length > 0)
            {
                return tEnum.PortBundleDeletedEntries[0];
            }
            else if (tEnum.PortBundleEntries.Length > 0)
            {
                return tEnum.PortBundleEntries[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the one data set that all bound entries share. Entries with an empty m_DataRowId
        /// are unbound and ignored. It returns that set, or a new empty set when none is bound and
        /// autoCreate is true, and null otherwise.
        /// </summary>
        private DataSetPortBundle CheckEnumDataSet(TPortBundleEnum tEnum, bool autoCreate)
        {
            DataSetPortBundle DS = null;

            // Check wether ALL entries referenced the same dataset
            CheckEnumDataSet(ref DS, tEnum.PortBundleEntries);
            CheckEnumDataSet(ref DS, tEnum.PortBundleDeletedEntries);

            if (DS == null && autoCreate)
            {
                return new DataSetPortBundle();
            }
            else
            {
                return DS;
            }
        }

        /// <summary>
        /// Walks one array, takes the data set of the first bound entry, and throws
        /// SSystemCodeException as soon as a bound entry points at a different set (compared by
        /// reference). For example, A and B bound to S1 and C to S2 fails at C, while A bound and B
        /// unbound passes with S1.
        /// </summary>
        private void CheckEnumDataSet(ref DataSetPortBundle ds, TPortBundleEnum.TPortBundleEntry[] entries)
        {
            foreach (TPortBundleEnum.TPortBundleEntry entry in entries)
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    else
                    {
                        if (ds != entry.GetBoundDataSet())
                        {
                            throw new SSystemCodeException(
                                "Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Profiles come from the controller's ProfileDataAdapter and are converted to a DataSet,
        /// which the transport enum is built from.
        /// </summary>
        public TProviderProfileEnum GetAllProviderProfiles()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllProviderProfiles", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var providerProfiles = new IpPbx.Configuration.Controller.Adapter.ProfileDataAdapter().GetProviderProfiles();
                return new TProviderProfileEnum(providerProfiles.ToDataSet());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllProviderProfiles", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the adapter's info list directly, with no transport wrapper. The nullable type
        /// is passed through, and TrunkDataAdapter decides what null selects.
        /// </summary>
        public System.Collections.Generic.List<IpPbx.Configuration.Model.Info.ProviderProfileInfo> GetProviderProfileInfos(PortBundleType? portBundleType)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllProviderProfiles", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dataAdapter = new TrunkDataAdapter();
                return dataAdapter.GetProviderProfileInfos(portBundleType);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProviderProfileInfos", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }

        }

        /// <summary>
        /// providerID is a string key passed to the adapter; the result is converted to a DataSet
        /// like the full profile list.
        /// </summary>
        public TProviderProfileEnum GetProviderProfileByID(string providerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProviderProfileByID", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var allProviderProfiles = new IpPbx.Configuration.Controller.Adapter.ProfileDataAdapter().GetProviderProfiles(providerID);

                return new TProviderProfileEnum(allProviderProfiles.ToDataSet());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProviderProfileByID", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The int is cast to both PortBundleType enums: the data-manager one only for the trace
        /// text, the model one for the query. It must therefore be a value both enums define alike.
        /// </summary>
        public TProviderProfileEnum GetProviderProfileByPortBundleType(int type)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProviderProfileByPortBundleType",
                                            SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                ClassTrace.Trace("GetProviderProfileByPortBundleType", $"PortBundleType: {(SWConfigDataLib.Datamanager.PortBundleType)type} Returning no removed profiles");

                var allProviderProfiles = new IpPbx.Configuration.Controller.Adapter.ProfileDataAdapter().GetProviderProfiles((IpPbx.Configuration.Model.Info.PortBundleType)type);

                return new TProviderProfileEnum(allProviderProfiles.ToDataSet());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProviderProfileByPortBundleType", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same flow as the provider profiles, for number-format profiles.
        /// </summary>
        public TNumberProfileEnum GetAllNumberFormatProfiles()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllNumberFormatProfiles", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var allNumberFormatProfiles = new IpPbx.Configuration.Controller.Adapter.ProfileDataAdapter().GetNumberProfiles();
                return new TNumberProfileEnum(allNumberFormatProfiles.ToDataSet());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllNumberFormatProfiles", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The parameter is named providerID but is passed to GetNumberProfiles as the key.
        /// </summary>
        public TNumberProfileEnum GetNumberFormatProfileByID(string providerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNumberFormatProfileByID", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var allNumberFormatProfiles = new IpPbx.Configuration.Controller.Adapter.ProfileDataAdapter().GetNumberProfiles(providerID);
                return new TNumberProfileEnum(allNumberFormatProfiles.ToDataSet());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetNumberFormatProfileByID", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Get the static PSK of the given Port with its secure value hidden
        /// </summary>
        /// <param name="PortID">ID of the port</param>
        public byte[] GetStaticPSK(int PortID)
        {
            ClassTrace.TraceInfo("GetStaticPSK", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetStaticPSK", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var DM = new DMPortBundle();
                // get the PSK
                DataSetPortBundle DS = new DataSetPortBundle();
                // Loads only this port's static PSK row into a fresh data set; no other table is
                // filled.
                DM.FillDataSetWithPSK(DS, PortID, PSKType.Static);

                // A missing PSK is reported as ErrParameterNotFound. The catch below traces it at
                // info level, not as an error, but still returns it as a fault.
                if (DS.PortPSK.Rows.Count == 0)
                {
                    throw new SConfigDataException(SMessageResources.ErrParameterNotFound);
                }

                // hide the PSK
                byte[] PSK = DS.PortPSK[0].PSK;
                // The client receives the hidden form. SetStaticPSK reverts that form for the same
                // port, so a value sent back unchanged keeps the stored key.
                StringHide.HideSecureRelevantValues(ref PSK);

                return PSK;
            }
            catch (SConfigDataException ex)
            {
                // do not log config data exception as an error even though the client should not try to get a non existing psk
                ClassTrace.TraceInfo("GetStaticPSK", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("GetStaticPSK", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Set the static PSK of the given Port in cleartext.Handling with the value is very sensitive.
        /// Don't store it as a string and overwrite it with 0x0 asap.
        /// </summary>
        /// <param name="PortID">ID of the port</param>
        /// <param name="PSK">static PSK to set</param>
        public void SetStaticPSK(int PortID, byte[] PSK)
        {
            ClassTrace.TraceInfo("SetStaticPSK", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetStaticPSK", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                var DM = new DMPortBundle();

                // get the current entry (or an empty one if not exisiting)
                DataSetPortBundle DS = new DataSetPortBundle();
                // Returns the existing row, if there is one, so the code below either inserts or
                // updates.
                DM.FillDataSetWithPSK(DS, PortID, PSKType.Static);

                // revert hex value placeholders to actual PSK value
                StringHide.RevertSecureRelevantValues(PortID, ref PSK, true);

                // compare with the current value (or prepare all for an insert)
                bool entryChanged = false;
                // With no row yet, a static-type row is added for this port and counts as a
                // change; otherwise the stored value is replaced when the comparison finds a
                // difference.
                if (DS.PortPSK.Rows.Count == 0)
                {
                    entryChanged = true; // insert will change
                    DS.PortPSK.AddPortPSKRow(PortID, (short)PSKType.Static, PSK);
                }
                else if (DS.PortPSK[0].PSK != PSK)
                {
                    // update the value
                    DS.PortPSK[0].PSK = PSK;
                    entryChanged = true;
                }

                // one button change
                DM.UpdateDataSetWithPSK(DS);

                // notify the port change if required
                if (entryChanged)
                {
                    // Listeners are told only about the PortPSK part of this port, and only when a
                    // change was made above.
                    ChangeManager.NotifyPortChanged(PortID, "PortPSK");
                }
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("SetStaticPSK", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Delete the static PSK of the given Port.
        /// </summary>
        /// <param name="PortID">ID of the port</param>
        public bool DeleteStaticPSK(int PortID)
        {
            ClassTrace.TraceInfo("DeleteStaticPSK", "()");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteStaticPSK", SPerformanceCounterManager.CounterName.WSCallCount1, false);

                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                DMPortBundle DM = new DMPortBundle();

                // get the current entry
                DataSetPortBundle DS = new DataSetPortBundle();
                DM.FillDataSetWithPSK(DS, PortID, PSKType.Static);

                // Returns false without writing or notifying when the port has no static PSK. It
                // returns true only after the row has been deleted, saved and announced.
                if (DS.PortPSK.Rows.Count == 0)
                {
                    return false;  // entry does not exist
                }

                // mark it as deleted
                DS.PortPSK[0].Delete();
                DM.UpdateDataSetWithPSK(DS);

                // notify the port change
                ChangeManager.NotifyPortChanged(PortID, "PortPSK");
                return true;
            }
            catch (Exception ex)
            {
                // Anything failed -> send SoapException
                ClassTrace.TraceError("DeleteStaticPSK", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// A read through TrunkDataAdapter; the collection is returned as the adapter builds it.
        /// </summary>
        public ICollection<TrunkInfo> GetAllTrunkInfos()
        {
            ClassTrace.TraceVerbose("GetAllTrunkInfos", "");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllTrunkInfos", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dataAdapter = new TrunkDataAdapter();
                return dataAdapter.GetAllTrunkInfos();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllTrunkInfos", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(
                        SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Single-entry check. It starts from null so ApplyToChannelLicenseList loads every
        /// unmanaged trunk from the database, overlays this entry's ports, and asks the licence
        /// broker whether the result can be enabled. It throws SArgumentException when it cannot.
        /// The caller filters out AudioCodes and VelvodexAccessLink bundles first.
        /// </summary>
        private void ValidateChannelLicense(TPortEnum portEnum)
        {
            List<TrunkChannelInfo> trunkChannelInfos = null;

            this.ApplyToChannelLicenseList(portEnum, ref trunkChannelInfos);

            if (!CloudLicenseBroker.Get().CanEnableAndSetVoiceChannels(trunkChannelInfos))
            {
                throw new SArgumentException(SMessageResources.ErrInsufficientVoiceChannelLicenses);
            }
        }

        /// <summary>
        /// Enum check. An enum without live entries skips it, even if it holds deletions. One list
        /// gathers the ports of every unmanaged bundle in the enum, and the broker judges the
        /// combined result.
        /// </summary>
        private void ValidateChannelLicense(TPortBundleEnum tEnum)
        {
            // validation only required if any port is included
            if (tEnum.PortBundleEntries.Length == 0)
            {
                return;
            }

            // Starts empty, so the first ApplyToChannelLicenseList call loads the stored trunks
            // and later calls keep working on the same list while it has items.
            List<TrunkChannelInfo> trunkChannelInfos = new List<TrunkChannelInfo>();

            // Note: only trunks without managed AddOn settings are relevant here
            // Exclude trunks of types AudioCodes and VelvodexAccessLink, which are managed AddOn settings
            foreach (var portBundle in tEnum.PortBundleEntries)
            {
                if ((portBundle.m_PortBundleType != (short)PortBundleType.AudioCodes)
                    && (portBundle.m_PortBundleType != (short)PortBundleType.VelvodexAccessLink))
                {
                    this.ApplyToChannelLicenseList(portBundle.m_TPortEnum, ref trunkChannelInfos);
                }
            }

            // When every bundle is a managed type, the list stays empty and the broker is asked
            // about that empty list.
            if (!CloudLicenseBroker.Get().CanEnableAndSetVoiceChannels(trunkChannelInfos))
            {
                throw new SArgumentException(SMessageResources.ErrInsufficientVoiceChannelLicenses);
            }
        }

        /// <summary>
        /// Creates or updates the list of existing trunks and channels
        /// </summary>
        private void ApplyToChannelLicenseList(TPortEnum portEnum, ref List<TrunkChannelInfo> channelInfos)
        {
            // A null or empty list is filled with the stored channel infos of every trunk except
            // AudioCodes and VelvodexAccessLink. A list that already has items is kept, so several
            // port enums can be merged into it.
            if (channelInfos == null || channelInfos.Count == 0)
            {
                var trunkDataAdapter = new TrunkDataAdapter();
                channelInfos =
                    trunkDataAdapter.GetTrunkChannelInfos().Where(
                        x => x.TrunkType != PortBundleType.VelvodexAccessLink && x.TrunkType != PortBundleType.AudioCodes)
                        .ToList(); // except for managed trunk types AudioCodes and VelvodexAccessLink
            }

            // Ignore trunks that will be deleted
            var deletedPortIds = portEnum.PortDeletedEntries.Where(x => x.m_PortID_Is_Null == false).Select(x => x.m_PortID).ToList();
            // Ports being deleted in this request stop counting: ids are taken from deleted
            // entries that have a port id, and stored trunks with those ids are removed. A stored
            // trunk with a null TrunkId is compared as 0. For example, stored trunks 4 and 7 with
            // port 7 deleted leave trunk 4.
            channelInfos = channelInfos.Where(x => deletedPortIds.Contains(x.TrunkId.GetValueOrDefault()) == false).ToList();

            // Add newly created trunks
            foreach (var portEntry in portEnum.PortEntries.Where(x => x.m_PortID_Is_Null || x.m_PortID == 0))
            {
                // A port with no id, or id 0, is new and adds a trunk with a null TrunkId, its
                // enabled flag, and m_MaxCalls as its channel count.
                channelInfos.Add(new TrunkChannelInfo
                {
                    TrunkId = null,
                    Enabled = portEntry.m_Enabled,
                    ChannelCount = portEntry.m_MaxCalls,
                });
            }

            // Update trunks that have been changed
            foreach (var existingPortEntry in portEnum.PortEntries.Where(x => x.m_PortID_Is_Null == false && x.m_PortID > 0))
            {
                // Existing ports overwrite the stored enabled flag and channel count with the
                // requested values. For example, trunk 4 stored as enabled with 10 channels, sent
                // as disabled with m_MaxCalls 30, is now listed as disabled with 30. A port id
                // missing from the list is not added.
                var existingTrunkInRequest =
                    channelInfos.FirstOrDefault(x => x.TrunkId == existingPortEntry.m_PortID);
                if (existingTrunkInRequest != null)
                {
                    existingTrunkInRequest.Enabled = existingPortEntry.m_Enabled;
                    existingTrunkInRequest.ChannelCount = existingPortEntry.m_MaxCalls;
                }
            }
        }

        /// <summary>
        /// Checks if the license allows the creation of the given amount of channels. Throws an exception if the check fails.
        /// </summary>
        public void VerifyCanCreateVoiceChannels(int amount)
        {
            // Compares the licence count with the channels in use plus the requested amount. For
            // example, 50 licences and 45 used gives 0 for amount 5, which passes, and -1 for
            // amount 6, which throws SArgumentException. Only the lookup of used channels is
            // wrapped into a fault; the licence query and the shortfall exception leave the method
            // as they are.
            int currentlyUsedChannels;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllTrunkInfos", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dataAdapter = new TrunkDataAdapter();
                currentlyUsedChannels = dataAdapter.GetAllLicenseRelevantTrunkChannels();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("VerifyCanCreateVoiceChannels", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

            int availableLicenses = CloudLicenseBroker.Get().GetVoiceChannelsAvailableLicenses();

            if (availableLicenses - (currentlyUsedChannels + amount) < 0)
            {
                throw new SArgumentException(SMessageResources.ErrInsufficientVoiceChannelLicenses);
            }
        }

        /// <summary>
        /// No diagnostics or role check comes before construction; a failure in the constructor is
        /// returned as a fault.
        /// </summary>
        public TPortBundleEnum.TPortBundleEntry GetNewBundleEntryWithDefaults(PortBundleType portBundleType)
        {
            try
            {
                return new TPortBundleEnum.TPortBundleEntry();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetNewBundleEntryWithDefaults", "Failed with {0}", ex.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// A read through TrunkDataAdapter under the usual read roles.
        /// </summary>
        public List<BotLinkInfo> GetBotLinkInfos()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetBotLinkInfos", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var dataAdapter = new TrunkDataAdapter();
                return dataAdapter.GetBotLinkInfos();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetBotLinkInfos", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        
        /// <summary>
        /// The routing-entry id is also part of the diagnostics name recorded for this call.
        /// </summary>
        public BotLinkInfo GetBotLinkInfoById(int routingEntryId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, $"GetBotLinkInfoById ({routingEntryId})", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var dataAdapter = new TrunkDataAdapter();
                return dataAdapter.GetBotLinkInfoById(routingEntryId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetBotLinkInfoById", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Runs AudioCodes day-one provisioning again without any data change. It needs one of
        /// writeRoles and returns true whenever no exception occurs.
        /// </summary>
        public bool ReprovisionTeamsTrunkInAudioCodes()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,"ReprovisionTeamsTrunkInAudioCodes()", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                PortProvisioningTasks.OnAudioCodesDayOneConfigChanged();
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ReprovisionTeamsTrunkInAudioCodes", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Uses the first AudioCodes port the adapter lists. It returns null when there is none,
        /// and otherwise that port's provisioning info.
        /// </summary>
        public ProvisioningTaskDto GetProvisioningInfoTeamsTrunk()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProvisioningInfoTeamsTrunk()", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var portAdapter = new IpPbx.Configuration.Controller.Adapter.PortDataAdapter();
                var allTrunksOicType = portAdapter.GetPortList(PortBundleType.AudioCodes);
                if (allTrunksOicType == null || allTrunksOicType.Count == 0)
                {
                    return null;
                }

                var portId = allTrunksOicType.First().PortID;
                var adapter = new IpPbx.Configuration.Controller.Adapter.ProvisioningTasksDataAdapter();
                var provisioningInfo = adapter.GetProvisioningInfoForPort(portId);

                return provisioningInfo;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProvisioningInfoTeamsTrunk", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The order of checks matters. The add-on feature must have a positive licence count,
        /// MsApplicationId must be set, and service credentials, when given, are validated against
        /// the app registration. A missing public IP is then filled in, and only after that is the
        /// configuration stored with the default encryption certificate. The changes the adapter
        /// reports go into a ChangeLog, which is written before day-one provisioning is triggered.
        /// </summary>
        public bool PutAudioCodesLivePlatformConfiguration(AudioCodesLivePlatformConfiguration config)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "PutAudioCodesLivePlatformConfiguration()", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                int count;
                // A missing feature entry and a count of zero or less both reject the request
                // before anything is stored.
                if (!CloudLicenseBroker.Get().GetTotalAddOnFeaturesCounts(DateTime.Now)
                        .TryGetValue(FeatureListBase.SClVelvodexDirect4MSTeams, out count) || count <= 0)
                {
                    throw new SArgumentException("No valid licenses available for SClVelvodexDirect4MSTeams");
                }

                var federationAdapter = new IpPbx.Configuration.Controller.Adapter.FederationDataAdapter();

                // validate App Registration
                if (!config.MsApplicationId.HasValue)
                {
                    throw new SArgumentException("MsApplicationId is not set");
                }

                // Validation of a Service Account is necessary only if Service Credentials are provided
                // For example, combined clients don't need to provide Service Account credentials
                if (config.ServiceCredentials != null)
                {
                    PortProvisioningTasks.ValidateEntraIdAppRegistration(config.MsApplicationId.Value, config.ServiceCredentials);
                }

                // An empty address from the client is replaced by the server's own public address,
                // which can itself be null when the lookup finds nothing.
                if (string.IsNullOrEmpty(config.PublicIpAddress))
                {
                    config.PublicIpAddress = GetPublicIpAddress();
                }

                var changeLog = new ChangeLog();
                var adapter = new IpPbx.Configuration.Controller.Adapter.ProvisioningTasksDataAdapter();

                var serviceCertificate = EncryptionCertificateProvider.GetDefault();

                // The callback adds each change the adapter reports to changeLog, so the log
                // reflects the store operation.
                adapter.PutAudioCodesLivePlatform(serviceCertificate, config, info => { changeLog.Add(info); });
                if (changeLog.Count >= 0 || config.PostNewDayOneTask)
                {
                    changeLog.WriteChangeLog();

                    PortProvisioningTasks.OnAudioCodesDayOneConfigChanged();
                }

                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutAudioCodesLivePlatformConfiguration", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Looks the address up once and reuses it. .Result blocks the calling thread until the
        /// lookup finishes. A null result is stored as null, so the next call tries again.
        /// </summary>
        private string GetPublicIpAddress()
        {
            if (string.IsNullOrEmpty(_publicIpAddress))
            {
                var pa = new PublicAddress();
                _publicIpAddress = pa.GetPublicIpAddress().Result?.ToString();
            }

            return _publicIpAddress;
        }

        /// <summary>
        /// Builds the configuration with the cached public IP. When both a configuration and an
        /// AudioCodes port exist, the first port's provisioning info and trunk device info are
        /// attached. The current add-on licence count is added when the broker reports one. It
        /// returns null when the adapter returns no configuration.
        /// </summary>
        public AudioCodesLivePlatformConfiguration GetAudioCodesLivePlatformConfiguration()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAudioCodesLivePlatformConfiguration()", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var portAdapter = new IpPbx.Configuration.Controller.Adapter.PortDataAdapter();
                var allTrunksOicType = portAdapter.GetPortList(PortBundleType.AudioCodes);
                // FirstOrDefault gives null when there are no AudioCodes ports, which skips
                // attaching provisioning and device info below.
                var firstPortOfType = allTrunksOicType.FirstOrDefault();

                var adapter = new IpPbx.Configuration.Controller.Adapter.ProvisioningTasksDataAdapter();
                var config = adapter.GetAudioCodesLivePlatformConfiguration(GetPublicIpAddress());

                if (firstPortOfType != null && config != null)
                {
                    config.ProvisioningTaskInfo = adapter.GetProvisioningInfoForPort(firstPortOfType.PortID);
                    config.TrunkDeviceInfo = DeviceListManager.GetTrunkDeviceInfo(firstPortOfType.PortID);
                }

                int countO;
                if (config != null && CloudLicenseBroker
                        .Get().GetTotalAddOnFeaturesCounts(DateTime.Now)
                        .TryGetValue(FeatureListBase.SClVelvodexDirect4MSTeams, out countO))
                {
                    config.MsTeamsDirectLicenseCount = countO;
                }

                return config;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAudioCodesLivePlatformConfiguration", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns what RemoveAudioCodesLivePlatform reports, so false means no AudioCodes trunks
        /// were found, even though the platform entity was deleted.
        /// </summary>
        public bool DeleteAudioCodesLivePlatformConfiguration()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteAudioCodesLivePlatformConfiguration()", SPerformanceCounterManager.CounterName.WSCallCount1, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);


                var changeLog = new ChangeLog();
                var result = RemoveAudioCodesLivePlatform(changeLog);
                if (!result)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteAudioCodesLivePlatformConfiguration", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deletes the live-platform entity first, then every port bundle that owns an AudioCodes
        /// port, one load-delete-save cycle per bundle. It tells listeners that each of those ports
        /// is now disabled, signals removal of the day-one configuration, and writes the change
        /// log. With no AudioCodes ports it returns false right after deleting the entity, so
        /// neither the removal signal nor the change log is written.
        /// </summary>
        internal static bool RemoveAudioCodesLivePlatform(ChangeLog changeLog)
        {
            // delete entity AudioCodesLivePlatform
            var adapter = new IpPbx.Configuration.Controller.Adapter.ProvisioningTasksDataAdapter();
            adapter.DeleteAudioCodesLivePlatform(info => { changeLog.Add(info); });

            // remove the AudioCodes trunks
            var portAdapter = new IpPbx.Configuration.Controller.Adapter.PortDataAdapter();
            List<IpPbx.Configuration.Controller.Model.Port> portCol = portAdapter.GetPortList(PortBundleType.AudioCodes);

            // Several ports can share a bundle, so the ids are made distinct. For example, ports
            // in bundles 3, 3 and 8 lead to two bundle deletions.
            var portBundleIdList = portCol.Select(p => p.PortBundleID).Distinct().ToList();
            if (!portBundleIdList.Any())
            {
                return false;
            }

            var dm = new DMPortBundle();
            var ds = new DataSetPortBundle();
            portBundleIdList.ForEach(id =>
            {
                // The same ds is refilled for each id, the first PortBundle row present is marked
                // deleted, and the set is saved with the flag true, as on updateEntry's delete
                // path.
                dm.fillDataSetByID(ref ds, new OrderBy[] { }, id, DMPortBundle.SubtableNames.all);
                ds.PortBundle.FirstOrDefault()?.Delete();
                dm.updateDataSet(ds, true);
            });

            // The notifications use the port list read before the deletions, so each port's host,
            // name and bundle type are still at hand.
            foreach (var port in portCol)
            {
                // trigger port updates
                ChangeManager.NotifyPortChanged(port.PortID, new TPortHostEnabled
                {
                    Enabled = false, Host = port.Host, Name = port.Name, PortBundleType = port.PortBundle.PortBundleType,
                    PortID = port.PortID
                }, true, false);
            }

            // Signalled only after all bundles are deleted and every port change has been
            // announced, and before the change log is written.
            PortProvisioningTasks.OnAudioCodesDayOneConfigRemoved();
            changeLog.WriteChangeLog();
            return true;
        }

        #endregion
    }
}
