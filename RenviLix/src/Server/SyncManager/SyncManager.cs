/*
 * Runs background synchronisation of site and presence data. One worker thread drains a FIFO queue
 * of SyncAction objects; each action pushes configuration to the presence manager over WCF,
 * rewrites the connected-sites and sync-ports tables, or relays sync messages to neighbouring
 * sites. Static entry points create the single instance on demand under ms_oSyncMutex, enqueue
 * actions and set an event that wakes the worker. Queued actions wait until Start launches the
 * worker. The instance also maps local site IDs to global site GUIDs, tracks the newest timestamp
 * accepted from each site, and issues increasing message timestamps that queued actions persist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;

using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.Sync;

using SWConfigDataSharedLib.Tracing;

using RenviLix.WCFPresMgrCDSFacade;

using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing.Diagnostics;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Xml.Serialization;
using Microsoft.IdentityModel.Tokens;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Timers;

namespace RenviLix.Server.SyncManager
{
    /// <summary>
    /// Every public member is static. The one instance, held in m_sSingleton, owns the action
    /// queue, the worker thread, the two site maps and the message timestamp counter. The nested
    /// action classes reach its private members directly.
    /// </summary>
    public class SyncManager
    {

        #region Types

        #region SyncAction

        /// <summary>
        /// Unit of queued work. AddAction puts an instance on the queue, and the worker thread
        /// calls ProcessAction on each one in turn, in the order they were enqueued. An action may
        /// enqueue further actions; these go to the end of the same queue and run later in the same
        /// drain.
        /// </summary>
        internal abstract class SyncAction
        {
            /// <summary>
            /// Every implementation in this file catches and traces its own exceptions. The
            /// worker's own catch around this call is therefore a second layer that only traces the
            /// failure and moves on to the next action.
            /// </summary>
            public abstract void ProcessAction();
        }
        #endregion
        #region PersistMetaDataAction

        /// <summary>
        /// Writes the message timestamp counter to global config. One of these is queued for every
        /// timestamp handed out. Each run writes whatever value the counter holds when it runs, not
        /// the value it had when the action was queued.
        /// </summary>
        internal class PersistMetaDataAction : SyncAction
        {

            #region Constructors

            public PersistMetaDataAction()
            {
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("PersistMetaDataAction", "()");
                    // m_sSingleton cannot be null here. The action could only reach the queue
                    // through AddAction, which creates the singleton before it enqueues anything.
                    m_sSingleton.PersistMetaData();
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("PersistMetaDataAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region UpdateRoutingDataAction

        /// <summary>
        /// Pushes a routing table that whoever enqueued this action has already built.
        /// CheckSyncPortTable and ReceivePortCallbackUpdateAction both fill it from every row of
        /// the sync-ports table, so each push carries the whole routing set, not a delta.
        /// </summary>
        internal class UpdateRoutingDataAction : SyncManager.SyncAction
        {

            #region Fields

            /// <summary>
            /// Captured at construction and sent unchanged. The push reflects the sync-ports table
            /// as it was when the action was queued, even if a later change has already reached the
            /// database.
            /// </summary>
            private IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting[] m_aRoutings;
            #endregion

            #region Constructors

            public UpdateRoutingDataAction(IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting[] aRoutings)
            {
                m_aRoutings = aRoutings;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("UpdateRoutingDataAction", "()");

                    // A new facade client is opened for this one call and closed afterwards. No
                    // proxy is shared between actions or threads.
                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    p.UpdateRoutingConfig(m_aRoutings);
                    p.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    // An unreachable presence manager endpoint is traced only as a warning,
                    // without a stack trace, and the routing array is dropped. Nothing in this
                    // action queues a retry, so the next routing push has to come from a later
                    // table change.
                    ClassTrace.TraceWarning("UpdateRoutingDataAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("UpdateRoutingDataAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region RemoveDisconnectedSitesAction

        /// <summary>
        /// Cleans up links that run through ports configured as disconnected. Their sync-port rows
        /// are deleted, and every non-local site left with no sync-port rows is queued for full
        /// removal through RemoveSiteAction.
        /// </summary>
        internal class RemoveDisconnectedSitesAction : SyncManager.SyncAction
        {

            #region Constructors

            public RemoveDisconnectedSitesAction()
            {
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("RemoveDisconnectedSitesAction", "()");

                    DataSetPortManager dsPM = new DataSetPortManager();
                    DMPortManager dmPM = new DMPortManager();
                    // Ports are read for the machine name and then for "localhost" into the same
                    // dataset, so a port can appear twice; liPortIDs keeps each disconnected port
                    // ID only once.
                    dmPM.fillDataSetWithPorts(ref dsPM, PortBundleType.TrunkSyncCDS5, Environment.MachineName, true);
                    dmPM.fillDataSetWithPorts(ref dsPM, PortBundleType.TrunkSyncCDS5, "localhost", false);
                    List<int> liPortIDs = new List<int>();
                    // Only the connection type is tested here. A disconnected port is collected
                    // whether or not it is enabled.
                    foreach (DataSetPortManager.PortRow prow in dsPM.Port)
                        if (prow.SiteConnectionType == (int)SiteConnectionType.Disconnect && !liPortIDs.Contains(prow.PortID))
                            liPortIDs.Add(prow.PortID);

                    // All connected sites and their sync ports are loaded into one dataset. The
                    // parent-child accessor GetSyncPortsRows and the deletes below therefore act
                    // on the same rows that UpdateDataSet writes back.
                    DataSetSyncManager pDataSync = new DataSetSyncManager();
                    DMSyncManager pManager = new DMSyncManager();
                    pManager.fillDataSetWithConnectedSitesAndSyncPorts(pDataSync, true);

                    bool bUpdate = false;
                    List<RemoveSiteAction> liSiteRemoveActions = new List<RemoveSiteAction>();
                    foreach (DataSetSyncManager.ConnectedSitesRow site in pDataSync.ConnectedSites)
                    {
                        foreach (DataSetSyncManager.SyncPortsRow syncp in site.GetSyncPortsRows())
                        {
                            if (liPortIDs.Contains(syncp.PortID))
                            {
                                // Deleted rows are not returned by GetSyncPortsRows, so the count
                                // check below sees only the links that remain for the site.
                                syncp.Delete();
                                bUpdate = true;
                            }
                        }
                        // Example: a site with links on ports 3 and 8, both disconnected, has both
                        // rows deleted and now counts 0, so it is queued for removal. A site that
                        // still has a link on an active port 5 is kept. A remote site that had no
                        // sync-port rows even before this run is also queued, although nothing was
                        // deleted for it.
                        if (site.GetSyncPortsRows().Length == 0)
                        {
                            ClassTrace.TraceInfo("RemoveDisconnectedSitesAction", "Site {0} is disconnected all site data will be removed", site.MasterServer);
                            // A site with no remaining sync links is removed unless it is the
                            // local site, which must always remain in the table.
                            if (!site.IsLocalSite)
                            {
                                liSiteRemoveActions.Add(new RemoveSiteAction(site.ConnectedIpPbxID));
                            }
                        }
                    }
                    // The database is written only when at least one link row was marked deleted.
                    // Sites queued for removal without any deletion cause no write in this action.
                    if (bUpdate)
                    {
                        pManager.UpdateDataSet(pDataSync);
                    }

                    // Removals are enqueued only after the port deletions are written, so
                    // RemoveSiteAction reloads a table that no longer holds those links.
                    foreach (RemoveSiteAction act in liSiteRemoveActions)
                    {
                        // This action is running on the worker, so the removals queued here run
                        // after it returns, in the same drain. Each removal reloads its site from
                        // the database, which by then no longer holds the deleted links.
                        SyncManager.AddAction(act);
                    }

                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("RemoveDisconnectedSitesAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }

            #endregion
        }
        #endregion
        #region RemoveSiteAction

        /// <summary>
        /// Deletes one remote site together with all its dependent data and its avatar bitmaps,
        /// rebuilds the site maps through ReInit and flags the phonebook as dirty. The local site
        /// is refused.
        /// </summary>
        internal class RemoveSiteAction : SyncAction
        {

            #region Fields

            /// <summary>
            /// Local integer site ID, the ConnectedIpPbxID of the row to remove.
            /// </summary>
            private int m_iSiteID;
            #endregion

            #region Constructors

            public RemoveSiteAction(int iSiteID)
            {
                m_iSiteID = iSiteID;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("RemoveSiteAction", "({0})", m_iSiteID);

                    DataSetSyncManager pDataSync = new DataSetSyncManager();
                    DMSyncManager pManager = new DMSyncManager();
                    // Loads the site row for m_iSiteID into a fresh dataset. The dependent tables
                    // cleared below are the ones this load fills for that site.
                    pManager.fillDataSetWithConnectedSites(pDataSync, m_iSiteID, true, true, false);
                    // Anything other than exactly one row means the ID is unknown, and nothing is
                    // deleted.
                    if (pDataSync.ConnectedSites.Count == 1)
                    {
                        // The local site is checked here as well, although
                        // RemoveDisconnectedSitesAction never queues it, because the constructor
                        // accepts any site ID.
                        if (pDataSync.ConnectedSites[0].IsLocalSite)
                        {
                            ClassTrace.TraceWarning("RemoveSiteAction", "Cannot delete local site");
                            return;
                        }
                        //Delete Sync Port Entries, Signal Relations, ExternalNumbers, ExternalUsers and ExternalGroups
                        foreach (DataSetSyncManager.SyncPortsRow o in pDataSync.SyncPorts)
                            o.Delete();
                        foreach (DataSetSyncManager.SignalRelationsRow o in pDataSync.SignalRelations)
                            o.Delete();
                        foreach (DataSetSyncManager.ExternalNumbersRow o in pDataSync.ExternalNumbers)
                            o.Delete();
                        foreach (DataSetSyncManager.ExternalMembershipRow o in pDataSync.Membership.Rows)
                            o.Delete();
                        foreach (DataSetSyncManager.ExternalGroupRow o in pDataSync.ExternalGroup)
                            o.Delete();
                        foreach (DataSetSyncManager.ExternalUsersRow o in pDataSync.ExternalUsers)
                            o.Delete();
                        // Child rows are marked deleted before the site row, and the single
                        // UpdateDataSet call below writes all of them. If that call throws, the
                        // catch traces the failure, and neither the avatar bitmaps nor the site
                        // maps are touched.
                        pDataSync.ConnectedSites[0].Delete();
                        pManager.UpdateDataSet(pDataSync);
                        AvatarBitmapManager.DeleteAvatarBitmaps(m_iSiteID);
                        ClassTrace.TraceInfo("RemoveSiteAction", "Succeeded");
                        // ReInit rebuilds the ID and GUID maps so the removed site no longer
                        // resolves; it pauses the worker, which is safe here because the call
                        // comes from an action already running on that worker.
                        ReInit();

                        // The phonebook is only marked dirty here; this action does not rebuild
                        // it.
                        PhonebookManager.PhonebookManager.SetDirty();
                    }
                    else
                    {
                        ClassTrace.TraceWarning("RemoveSiteAction", "Failed Site not found");
                    }

                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("RemoveSiteAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region UpdateUserGroupSignallingDataAction

        /// <summary>
        /// Full push of the user, group and signalling configuration to the presence manager. The
        /// constructor is private, so instances come only from the timer callback that Enqueue
        /// arms. This is how requests are throttled: callers request a push, and they never create
        /// or queue the action themselves.
        /// </summary>
        internal class UpdateUserGroupSignallingDataAction : SyncManager.SyncAction
        {
            /// <summary>
            /// True from a successful Enqueue until the action runs or the worker next goes idle.
            /// While it is set, further Enqueue calls return false.
            /// </summary>
            private static bool ms_Enqueued = false;
            /// <summary>
            /// Time the last push started, set at the top of ProcessAction. MinValue makes the
            /// first request count as long overdue, so it takes the short default delay.
            /// </summary>
            private static DateTime ms_LastUpdateTime = DateTime.MinValue;
            /// <summary>
            /// Single one-shot timer shared by all requests. Enqueue creates it lazily under
            /// ms_lock.
            /// </summary>
            private static System.Timers.Timer ms_EnqueueTimer = null;
            private static Object ms_lock = new Object();
            /// <summary>
            /// Minimum gap of 10 s that Enqueue keeps between the starts of two pushes.
            /// </summary>
            private static TimeSpan ms_MaxUpdateInterval = new TimeSpan(0, 0, 0, 10);

            #region Constructors

            private UpdateUserGroupSignallingDataAction()
            {
            }
            #endregion

            #region Methods
            /// <summary>
            /// Only the pending flag is cleared. A timer that is already armed is not stopped, and
            /// it still enqueues its action when it fires.
            /// </summary>
            internal static void Reset()
            {
                ms_Enqueued = false;
            }

            /// <summary>
            /// Runs on a timer thread, not on the worker, so the action reaches the worker only
            /// through AddAction. The Stop call afterwards keeps the non-repeating timer idle until
            /// Enqueue starts it again.
            /// </summary>
            private static void ms_EnqueueTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                SyncManager.AddAction(new UpdateUserGroupSignallingDataAction());
                ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "Delayed enqueue done");
                ms_EnqueueTimer.Stop();
            }

            /// <summary>
            /// Returns true when this call armed the timer. It returns false when a push is already
            /// pending, and the request is then covered by that pending push, which rebuilds the
            /// whole configuration anyway.
            /// </summary>
            public static bool Enqueue()
            {
                ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "Enqueue()");
                lock (ms_lock)
                {
                    // The timer is created lazily once under ms_lock and reused; AutoReset is
                    // false, so each Start fires exactly one enqueue.
                    if (ms_EnqueueTimer == null)
                    {
                        ms_EnqueueTimer = new System.Timers.Timer();
                        ms_EnqueueTimer.AutoReset = false;
                        ms_EnqueueTimer.Enabled = true;
                        ms_EnqueueTimer.Elapsed += new ElapsedEventHandler(ms_EnqueueTimer_Elapsed);
                    }

                    // Only one signalling update is pending at a time; the flag is cleared when
                    // the action runs or when the worker goes idle, so bursts of changes collapse
                    // into a single full configuration push.
                    if (ms_Enqueued)
                    {
                        ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "Enqueue skipped");
                        return false;
                    }
                    ms_Enqueued = true;

                    /* check when last update was performed */
                    TimeSpan sinceLastUpdateTime = DateTime.Now - ms_LastUpdateTime;
                    // The elapsed time is clamped to the maximum interval, so the delay is always
                    // between 0 and 10 s. Example: last update 3 s ago gives a delay of 7000 ms;
                    // last update 25 s ago clamps to 10 s and gives a delay of 0, which takes the
                    // 1500 ms branch.
                    if (sinceLastUpdateTime > ms_MaxUpdateInterval)
                        sinceLastUpdateTime = ms_MaxUpdateInterval;
                    TimeSpan delayTimeSpan = ms_MaxUpdateInterval - sinceLastUpdateTime;
                    if (delayTimeSpan.TotalMilliseconds > 0)
                    {
                        // Setting Interval and calling Start arm the one-shot timer for the part
                        // of the 10 s gap that is still left.
                        ms_EnqueueTimer.Interval = delayTimeSpan.TotalMilliseconds;
                        ms_EnqueueTimer.Start();
                        ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "Enqueue delayed for {0} ms", delayTimeSpan.TotalMilliseconds);
                    }
                    else
                    {
                        // Even an overdue update waits 1500 ms. Changes arriving within that
                        // window find the flag set and share this push.
                        ms_EnqueueTimer.Interval = 1500;
                        ms_EnqueueTimer.Start();
                        ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "Enqueue with default delay");
                    }

                    return true;
                }
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "()");
                    // The timestamp and flag are set before the push, so a change arriving during
                    // a slow WCF call still schedules a fresh update, delayed relative to this
                    // run.
                    ms_LastUpdateTime = DateTime.Now;
                    ms_Enqueued = false;

                    // The whole presence configuration is rebuilt from the database on every run,
                    // so coalesced requests lose nothing.
                    IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration cfg = new RenviLix.PresMgr.Transport.TPresenceConfigurationServerImpl().Clone();
                    // The user list goes to NumberList before the WCF call, so NumberList is
                    // updated even when the presence manager cannot be reached.
                    NumberList.SetNumberList(cfg.colUserList);
                    ClassTrace.TraceVerbose("UpdateUserGroupSignallingDataAction", "{0} routings", cfg.lcRoutings.Count);
                    ClassTrace.TraceVerbose("UpdateUserGroupSignallingDataAction", "{0} relations", cfg.colSignalRelationList.Count);
                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // If this call fails, ms_Enqueued is already false and ms_LastUpdateTime
                    // already records this attempt. The next Enqueue therefore waits out the rest
                    // of the 10 s counted from this attempt, and nothing retries the push on its
                    // own.
                    p.UpdateUserGroupSignallingConfig(cfg);
                    p.Close();
                    ClassTrace.TraceInfo("UpdateUserGroupSignallingDataAction", "() done");
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("UpdateUserGroupSignallingDataAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("UpdateUserGroupSignallingDataAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region UpdateTrunkDataAction

        /// <summary>
        /// Rebuilds the trunk list and the routing list and pushes both over one proxy, trunks
        /// first. An action created before one that was already processed is dropped without
        /// pushing anything.
        /// </summary>
        internal class UpdateTrunkDataAction : SyncManager.SyncAction
        {

            #region Fields

            /// <summary>
            /// Creation time of this action. This value is compared and stored for coalescing, not
            /// the time the action is processed.
            /// </summary>
            private DateTime m_dInDate;
            /// <summary>
            /// Creation time of the latest action that passed the check. It is shared by every
            /// instance, and ms_cSync guards it.
            /// </summary>
            private static DateTime ms_dLastUpdateDate = DateTime.MinValue;
            private static Object ms_cSync = new Object();
            #endregion

            #region Constructors

            public UpdateTrunkDataAction()
            {
                m_dInDate = DateTime.Now;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("UpdateTrunkDataAction", "()");


                    //Prevent additional updates
                    lock (ms_cSync)
                    {
                        // Coalesces trunk updates: an action created before the most recent
                        // processed one is dropped, because that later run already read the
                        // current trunk and routing tables. The check and the store happen under
                        // one lock so two workers could not both pass.
                        if (ms_dLastUpdateDate > m_dInDate)
                        {
                            // Example: the last processed action was created at second 5. An
                            // action created at second 3 is dropped here, while one created
                            // exactly at second 5 still runs, because the comparison is strict.
                            ClassTrace.TraceInfo("UpdateTrunkDataAction", "Action skipped because update action was already performed.");
                            return;
                        }
                        // The creation time, not the processing time, is stored; an action
                        // enqueued after this one began still runs.
                        ms_dLastUpdateDate = m_dInDate;
                    }


                    // Both lists are built at processing time, so the push reflects the trunk and
                    // routing tables as they are when the action runs, not when it was queued.
                    List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TTrunk> trunklist = PresMgr.Transport.TPresenceConfigurationServerImpl.CreateTrunkList();
                    List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting> routinglist = PresMgr.Transport.TPresenceConfigurationServerImpl.CreateRoutingList();
                    //Provide Trunk Configuration

                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // The trunk list is sent before the routing list. If the trunk call throws,
                    // the routing list is not sent in this run, and the failure is traced by one
                    // of the handlers below.
                    p.UpdateTrunkConfig(trunklist.ToArray());
                    p.UpdateRoutingConfig(routinglist.ToArray());
                    p.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("UpdateTrunkDataAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("UpdateTrunkDataAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region UpdateUserDataAction
        /// <summary>
        /// Pushes the login device and call forwarding of one user of this site to the presence
        /// manager.
        /// </summary>
        internal class UpdateUserDataAction : SyncManager.SyncAction
        {

            #region Fields

            private int m_iUserID;
            private LoginDeviceType m_eDeviceType;
            private bool m_bFwdToNum, m_bFowToVoiceMail;
            private string m_sFwdNum;
            #endregion

            #region Constructors

            /// <summary>
            /// Example: bFwd true with "voicemail" sets only the voicemail flag and leaves the
            /// number empty. "VoiceMail" does not match, because Equals compares ordinally and is
            /// case-sensitive, so it becomes number forwarding to that text. bFwd false, or a null
            /// or empty number, leaves everything cleared.
            /// </summary>
            public UpdateUserDataAction(int iUserID, LoginDeviceType eLoginDeviceType, bool bFwd, string sFwdNum)
            {
                m_iUserID = iUserID;
                m_eDeviceType = eLoginDeviceType;
                // All three forwarding fields start cleared, so the branches below only set what
                // applies.
                m_bFwdToNum = false;
                m_bFowToVoiceMail = false;
                m_sFwdNum = string.Empty;
                // Forwarding is sent to the presence manager as two flags plus a number. The
                // literal "voicemail" selects voicemail forwarding; any other non-empty number
                // selects number forwarding; a disabled or empty target clears both and sends an
                // empty number.
                if (bFwd && !string.IsNullOrEmpty(sFwdNum))
                    if (sFwdNum.Equals("voicemail"))
                        m_bFowToVoiceMail = true;
                    else
                    {
                        m_bFwdToNum = true;
                        m_sFwdNum = sFwdNum;
                    }
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("UpdateUserDataAction", "({0})", m_iUserID);
                    // The local LoginDeviceType is converted to the data-contract enum by its
                    // numeric value.
                    IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType deviceType = (IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType)m_eDeviceType;
                    // Default is resolved to the server-wide login device type here, so the
                    // presence manager never receives Default.
                    if ((IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType)m_eDeviceType == IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType.Default)
                    {
                        // The server default is read when the action runs, so a change of the
                        // default made after the action was queued is picked up.
                        deviceType = PresMgr.Transport.TPresenceConfigurationServerImpl.GetServerDefaultLoginDeviceType();
                    }

                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // The user is qualified with this site's local ID as iSideID reads it when the
                    // action runs, not when the action was queued.
                    p.UpdateSingleUserConfig(new IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID(SyncManager.iSideID, m_iUserID, IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityType.User),
                                             (int)deviceType,
                                             m_bFowToVoiceMail,
                                             m_bFwdToNum,
                                             m_sFwdNum);
                    p.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("UpdateUserDataAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("UpdateUserDataAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region AddRegLessPublicationAction

        /// <summary>
        /// Forwards one register-less presence publication to the presence manager unchanged. Its
        /// user and type are only traced.
        /// </summary>
        internal class AddRegLessPresencePublicationAction : SyncAction
        {
            private readonly IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication _regLessPublication;

            #region Constructors

            public AddRegLessPresencePublicationAction(IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication regLessPublication)
            {
                _regLessPublication = regLessPublication;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("AddRegLessPresencePublicationAction", "(UserId: {0}, Type: {1})", _regLessPublication.UserId, _regLessPublication.PublicationType);
                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    p.AddRegLessPublication(_regLessPublication);
                    p.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("AddRegLessPresencePublicationAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("AddRegLessPresencePublicationAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Batch form of the action above: the whole array goes to the presence manager in one
        /// call.
        /// </summary>
        internal class AddManyRegLessPresencePublicationsAction : SyncAction
        {
            private readonly IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication[] _regLessPublications;

            public AddManyRegLessPresencePublicationsAction(IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication[] regLessPublications)
            {
                _regLessPublications = regLessPublications;
            }

            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("AddManyRegLessPresencePublicationsAction", "()");
                    WCFCDSFacadeClient proxy = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    proxy.AddRegLessPublications(_regLessPublications);
                    proxy.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("AddManyRegLessPresencePublicationsAction", "Failed with: " + e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("AddManyRegLessPresencePublicationsAction", "Failed with: " + e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(e, true);
                    }
                }
            }
        }

        #region ReceiveSyncMessageAction

        /// <summary>
        /// Processes an incoming sync message on the worker thread, so its effects on the site and
        /// sync-port tables are serialised with every other queued action.
        /// </summary>
        internal class ReceiveSyncMessageAction : SyncManager.SyncAction
        {

            #region Fields

            /// <summary>
            /// Raw message text as received. It is deserialised only when the action runs.
            /// </summary>
            private string m_sMessage;
            private int m_iPortID;
            private readonly IPAddress _callbackAddress;

            #endregion

            #region Constructors

            public ReceiveSyncMessageAction(int iPortID, string strMessage, IPAddress callbackAddress)
            {
                m_sMessage = strMessage;
                m_iPortID = iPortID;
                _callbackAddress = callbackAddress;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("ReceiveSyncMessageAction", "()");
                    SyncMessage pMessage = SyncMessage.Deserialize(m_sMessage);
                    pMessage.Process(m_iPortID, _callbackAddress);
                    // The event log entry is written only after Process returns. A message that
                    // fails to deserialise or to process is traced and leaves no event log entry.
                    SEventLog.Log(SEventLog.IpPbxService.RenviLix, EventLogEntryType.Information, SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.ReceivedPresenceSynchronizationMessageFromServer, pMessage.SenderSide.MasterServer);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("ReceiveSyncMessageAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region ReceivePortCallbackUpdateAction
        /// <summary>
        /// Stores a new callback address for a sync port. When the adapter reports a change, it
        /// queues a routing push rebuilt from the whole sync-ports table.
        /// </summary>
        internal class ReceivePortCallbackUpdateAction : SyncAction
        {

            private readonly int _portId;
            private readonly IPAddress _callbackAddress;
            #region Constructors

            public ReceivePortCallbackUpdateAction(int portId, IPAddress callbackAddress)
            {
                _portId = portId;
                _callbackAddress = callbackAddress;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("ReceivePortCallbackUpdateAction", "()");
                    IpPbx.Configuration.Controller.Adapter.PortDataAdapter adapter = new IpPbx.Configuration.Controller.Adapter.PortDataAdapter();
                    // When the adapter returns false nothing else happens, so an address that did
                    // not change causes no routing push.
                    if (adapter.UpdateSyncPortCallbackAddress(_portId, _callbackAddress))
                    {
                        ClassTrace.Trace("ReceivePortCallbackUpdateAction", string.Format("callback address chnaged port: {0} callbackAddress: {1}", _portId, _callbackAddress));
                        DMSyncManager pManager = new DMSyncManager();
                        DataSetSyncManager pDataSync = new DataSetSyncManager();
                        // The table is read after the adapter's write, so the rebuilt routing list
                        // already carries the new address.
                        pManager.fillDataSetWithConnectedSitesAndSyncPorts(pDataSync, false);

                        List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting> liRoutingInfo = new List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting>(pDataSync.SyncPorts.Count);
                        foreach (DataSetSyncManager.SyncPortsRow port in pDataSync.SyncPorts)
                        {
                            // A null callback address is sent as an empty string.
                            liRoutingInfo.Add(new RenviLix.PresMgr.Transport.TRoutingServerImpl(port.ConnectedIpPbxID, port.RoutingIpPbxID, port.PortID, port.Hops, port.IsCallbackIpAddressNull() ? "" : port.CallbackIpAddress).Clone());
                        }
                        // The push is queued instead of sent inline, so it runs on the worker
                        // after this action returns.
                        SyncManager.AddAction(new SyncManager.UpdateRoutingDataAction(liRoutingInfo.ToArray()));
                    }
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("ReceivePortCallbackUpdateAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(e, true);
                    }
                }
            }
            #endregion
        }
        #endregion
        #region ReceiveBitmapMessageAction
        /// <summary>
        /// Hands avatar bitmaps received from another site to AvatarBitmapManager for storage.
        /// </summary>
        internal class ReceiveBitmapMessageAction : SyncAction
        {

            #region Fields

            private IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[] bitmaps;
            private int m_iPortID;
            #endregion

            #region Constructors

            public ReceiveBitmapMessageAction(int iPortID, IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[] bitmaps)
            {
                this.bitmaps = bitmaps;
                m_iPortID = iPortID;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("ReceiveBitmapMessageAction", "()");
                    AvatarBitmapManager.UpdateAvatarBitmaps(bitmaps);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("ReceiveBitmapMessageAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region BroadcastSyncMessageAction
        /// <summary>
        /// Sends a full sync message to every direct neighbour. A separate message is built for
        /// each receiver, because the content depends on that receiver's flags and port.
        /// </summary>
        internal class BroadcastSyncMessageAction : SyncManager.SyncAction
        {

            #region Fields

            /// <summary>
            /// Passed unchanged into every message this action builds.
            /// </summary>
            private bool m_bRequestFullSyncFromReceiver;
            #endregion



            #region Constructors

            public BroadcastSyncMessageAction(bool bRequestFullSyncFromReceiver)
            {
                m_bRequestFullSyncFromReceiver = bRequestFullSyncFromReceiver;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("CreateAndSendFullSyncMessage", "()");
                    // Receivers are computed with this site as the source, from the current port
                    // configuration and sync-ports table.
                    List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> liReceiver = SyncManager.GetBroadcastReceiverList(SyncManager.iSideID);
                    // With no receivers nothing is built or sent, and no proxy is opened.
                    if (liReceiver.Count == 0)
                    {
                        ClassTrace.TraceVerbose("CreateAndSendFullSyncMessage", "Skip sending SyncMessage because no receivers exist.");
                        return;
                    }
                    foreach (IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver pReceiver in liReceiver)
                    {
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceVerbose("CreateAndSendFullSyncMessage", "Create Message for Receiver: {0}", pReceiver.sRemoteServer);

                            StringBuilder sInfo = new StringBuilder("");
                            sInfo.AppendFormat("\tbSyncAllUsersAndGroups: {0}\n", pReceiver.bSyncAllUsersAndGroups);
                            sInfo.AppendFormat("\tbIncludeInternalNumbers: {0}\n", pReceiver.bIncludeInternalNumbers);
                            sInfo.AppendFormat("\tbIncludePublicNumbers: {0}\n", pReceiver.bIncludePublicNumbers);
                            sInfo.AppendFormat("\tsRemoteStandbyServer: {0}\n", pReceiver.sRemoteStandbyServer);

                            STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sInfo.ToString());
                        }
                        SyncMessage pMessage;
                        // Fully synchronised receivers get every user and group, which is
                        // requested by passing port 0; other receivers get only the numbers
                        // relevant to their own port.
                        if (pReceiver.bSyncAllUsersAndGroups)
                        {
                            // sync everything
                            pMessage = SyncMessage.CreateFullSyncMessage(m_bRequestFullSyncFromReceiver, pReceiver.bIncludeInternalNumbers, pReceiver.bIncludePublicNumbers, 0, pReceiver.bIncludeAvatars);
                        }
                        else
                        {
                            /* Let the Receiver know own and aggregated public and internal numbers of ones own 
                             * Let the Receiver know all public and local numbers of all sites receiving syncs from it */
                            pMessage = SyncMessage.CreateFullSyncMessage(m_bRequestFullSyncFromReceiver, pReceiver.bIncludeInternalNumbers, pReceiver.bIncludePublicNumbers, pReceiver.iPortID, pReceiver.bIncludeAvatars);
                        }
                        // A proxy is opened and closed for each receiver. An exception for one
                        // receiver leaves the loop through the catch below, so later receivers get
                        // nothing in this run.
                        WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                        string sMessage = pMessage.Serialize();
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceVerbose("CreateAndSendFullSyncMessage", "Sending SyncMessage to PresMgr for Transport. Message length is: {0} chars.", sMessage.Length);
                            STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, pMessage.Verbose());
                        }
                        ClassTrace.TraceVerbose("CreateAndSendFullSyncMessage", "Init BroadcastSyncMessage for Receiver " + pReceiver.sRemoteServer);
                        // Each receiver gets its own message and its own proxy call, because the
                        // content depends on that receiver's flags.
                        p.BroadcastSyncMessage(new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver[1] { pReceiver }, sMessage);
                        // Each receiver is recorded in the event log only after its
                        // BroadcastSyncMessage call returns.
                        SEventLog.Log(SEventLog.IpPbxService.RenviLix, EventLogEntryType.Information, SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.SendPresenceSynchronizationMessageToServer, pReceiver.sRemoteServer);

                        p.Close();
                    }
                    ClassTrace.TraceInfo("CreateAndSendFullSyncMessage", "() done");
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("CreateAndSendFullSyncMessage", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("CreateAndSendFullSyncMessage", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region RouteBroadcastSyncMessageAction
        /// <summary>
        /// Relays a received sync message to the other direct neighbours that synchronise all users
        /// and groups. It never sends the message back through the port it came in on.
        /// </summary>
        internal class RouteBroadcastSyncMessageAction : SyncManager.SyncAction
        {

            #region Fields

            private SyncMessage m_cMessage;
            /// <summary>
            /// Port the message arrived on. The receiver on this port is excluded so the message is
            /// not echoed back.
            /// </summary>
            private int m_iIncommingPortID;
            /// <summary>
            /// Source site of the message. It is passed to GetBroadcastReceiverList so the
            /// forwarded receivers keep the original source.
            /// </summary>
            private int m_iSourceSiteID;
            #endregion

            #region Constructors

            public RouteBroadcastSyncMessageAction(SyncMessage cMessage, int iIncommingPortID, int iSourceSiteID)
            {
                m_cMessage = cMessage;
                m_iIncommingPortID = iIncommingPortID;
                m_iSourceSiteID = iSourceSiteID;
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("RouteBroadcastSyncMessageAction", "()");
                    List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> liReceiver = SyncManager.GetBroadcastReceiverList(m_iSourceSiteID);
                    List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> aExclude = new List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver>(1);
                    // Example: receivers are on ports 4, 5 and 6, the message came in on port 5,
                    // and port 6 does not synchronise all users and groups. Only port 4 receives
                    // the relay.
                    foreach (IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver pReceiver in liReceiver)
                        if (pReceiver.iPortID == m_iIncommingPortID)
                        {
                            ClassTrace.TraceInfo("RouteBroadcastSyncMessageAction", "Skip reveiver {0} because is latest sender", pReceiver.sRemoteServer);
                            aExclude.Add(pReceiver);
                        }
                        else if (!pReceiver.bSyncAllUsersAndGroups)
                        {
                            ClassTrace.TraceInfo("RouteBroadcastSyncMessageAction", "Skip reveiver {0} because of no tight connection", pReceiver.sRemoteServer);
                            aExclude.Add(pReceiver);
                        }
                    // Exclusions are removed after the loop, because a List cannot be changed
                    // while foreach is walking it.
                    foreach (IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver pReceiver in aExclude)
                        liReceiver.Remove(pReceiver);
                    if (liReceiver.Count == 0)
                    {
                        ClassTrace.TraceVerbose("RouteBroadcastSyncMessageAction", "Skip sending SyncMessage because no receivers exist.");
                        return;
                    }
                    List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> liMessagesAvatars = new List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver>(liReceiver.Count);
                    List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> liMessagesNoAvatars = new List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver>(liReceiver.Count);
                    foreach (IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver pReceiver in liReceiver)
                    {
                        // Receivers fall into two groups, so the message is serialised at most
                        // twice: once with avatars and once without, for receivers that do not
                        // want avatars or when the message carries none.
                        if (pReceiver.bIncludeAvatars && m_cMessage.m_FullPayLoad.m_bIncludeBitmaps)
                        {
                            liMessagesAvatars.Add(pReceiver);
                        }
                        else
                        {
                            liMessagesNoAvatars.Add(pReceiver);
                        }
                    }

                    // One proxy serves both sends and is closed only after both groups have been
                    // sent.
                    WCFCDSFacadeClient proxy = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    if (liMessagesAvatars.Count > 0)
                    {
                        // The with-avatars group receives the message serialised exactly as it was
                        // received.
                        String sMessage = m_cMessage.Serialize();
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceVerbose("RouteBroadcastSyncMessageAction", "Sending SyncMessage with Avatars to PresMgr for Transport. Message length is: {0} chars.", sMessage.Length);
                            STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sMessage);
                        }
                        proxy.BroadcastSyncMessage(liMessagesAvatars.ToArray(), sMessage);
                    }
                    if (liMessagesNoAvatars.Count > 0)
                    {
                        bool bIncludeAvatars = m_cMessage.m_FullPayLoad.m_bIncludeBitmaps;
                        SyncAvatarBitmap[] pOldBitmapTables = m_cMessage.m_FullPayLoad.AvatarBitmaps;
                        // The shared message is changed in place to strip the avatars for
                        // serialisation; the finally block always puts the original values back,
                        // so this action is never left holding a message without its bitmaps.
                        m_cMessage.m_FullPayLoad.m_bIncludeBitmaps = false;
                        m_cMessage.m_FullPayLoad.AvatarBitmaps = null;
                        try
                        {
                            String sMessage = m_cMessage.Serialize();
                            if (ClassTrace.TraceSwitch.TraceVerbose)
                            {
                                ClassTrace.TraceVerbose("RouteBroadcastSyncMessageAction", "Sending SyncMessage without Avatars to PresMgr for Transport. Message length is: {0} chars.", sMessage.Length);
                                STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sMessage);
                            }
                            proxy.BroadcastSyncMessage(liMessagesNoAvatars.ToArray(), sMessage);
                        }
                        finally
                        {
                            m_cMessage.m_FullPayLoad.m_bIncludeBitmaps = bIncludeAvatars;
                            m_cMessage.m_FullPayLoad.AvatarBitmaps = pOldBitmapTables;
                        }

                    }

                    ClassTrace.TraceInfo("RouteBroadcastSyncMessageAction", "() done");
                    proxy.Close();
                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("RouteBroadcastSyncMessageAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("RouteBroadcastSyncMessageAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #region SendAvatarUpdateMessageAction
        /// <summary>
        /// Sends avatar bitmaps over the trunks to the other sites in one presence-manager call.
        /// </summary>
        internal class SendAvatarUpdateMessageAction : SyncManager.SyncAction
        {

            #region Fields

            private IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[] bitmaps;
            #endregion

            #region Constructors

            public SendAvatarUpdateMessageAction()
            {
                // An empty array is still sent; how the presence manager treats an empty list is
                // decided on its side.
                bitmaps = new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[0];
            }

            /// <summary>
            /// Wraps a single bitmap in a one-element array.
            /// </summary>
            public SendAvatarUpdateMessageAction(IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap bitmap)
            {
                bitmaps = new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[1] { bitmap };
            }
            #endregion

            #region Methods
            public override void ProcessAction()
            {
                try
                {
                    ClassTrace.TraceInfo("SendAvatarUpdateMessageAction", "()");
                    WCFCDSFacadeClient p = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    p.SendUserBitmapsOnTrunks(bitmaps);
                    p.Close();

                }
                catch (EndpointNotFoundException e)
                {
                    ClassTrace.TraceWarning("SendAvatarUpdateMessageAction", "Failed with: {0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("SendAvatarUpdateMessageAction", "Failed with: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            #endregion
        }
        #endregion
        #endregion

        #region Fields

        //singeltone
        private static SyncManager m_sSingleton;

        //Globalsiteid
        private Guid m_gThisIpPbxSiteID;
        /// <summary>
        /// Local integer ID of this site. It stays 0 until Init finds or creates the local site
        /// row.
        /// </summary>
        private int m_iThisIpPbxSiteID;

        //Timestamps
        private long m_VTimestamp;
        /// <summary>
        /// False until Init succeeds, and false again after a failed Init or a failed persist. The
        /// timestamp getters check it before handing out values.
        /// </summary>
        private bool m_bValid;

        //Id mappings
        private Dictionary<int, Guid> m_dSiteGuidList;
        /// <summary>
        /// Reverse of m_dSiteGuidList, mapping a global site GUID to its local ID. Init rebuilds
        /// both maps together, and CheckOrAddSite extends both together.
        /// </summary>
        private Dictionary<Guid, int> m_dSiteIntList;
        /// <summary>
        /// Newest timestamp accepted from each sending site. Init creates a new empty map, so after
        /// ReInit the next message from every site is accepted again.
        /// </summary>
        private Dictionary<Guid, long> m_dSiteTimeStampList;

        /// <summary>
        /// Trace source shared by the manager and all nested actions.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo((TraceModules)SWConfigDataSharedLib.Tracing.TraceModule.SyncManager, typeof(SyncManager));

        #region Worker Thread

        private bool m_Stop;
        /// <summary>
        /// Set by ReInit while Init rebuilds the maps. The worker dequeues nothing while it is
        /// true.
        /// </summary>
        private bool m_Pause;
        /// <summary>
        /// Queue of SyncAction objects. Any thread may add to it; only the worker removes from it.
        /// </summary>
        private Queue m_Queue;
        /// <summary>
        /// Auto-reset event that AddAction, Stop and ReInit set to wake the worker.
        /// </summary>
        protected AutoResetEvent m_WaitEvent;
        private Thread m_WorkerThread;
        #endregion

        //static sync objects
        private static Object ms_oSyncMutex = new Object();
        /// <summary>
        /// Serialises increments of m_VTimestamp, so two callers never receive the same value.
        /// </summary>
        private static Object m_sTimeStampMutex = new Object();

        /// <summary>
        /// Host name resolved at construction. It is empty when the lookup failed, and
        /// CheckLocalSite then leaves the stored name alone.
        /// </summary>
        private string m_FQDN;
        private object m_cUpdateMessageSync = new object();
        /// <summary>
        /// True while the broadcast timer is armed. Later requests are ignored until the timer
        /// fires.
        /// </summary>
        private bool m_bUpdateMessageEnqueued = false;
        private System.Timers.Timer m_cUpdateMessageTimer;
        /// <summary>
        /// Delay before a requested broadcast, set to 30 s by the constructor.
        /// </summary>
        private static TimeSpan m_tsUpdateDelay;
        #endregion

        /// <summary>
        /// Building an XmlSerializer is costly, so one serializer per payload type is created once
        /// and shared.
        /// </summary>
        internal static System.Xml.Serialization.XmlSerializer ms_MessageUpdatePayLoadXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(UpdateSyncMessagePayLoad));
        internal static System.Xml.Serialization.XmlSerializer ms_MessageFullPayLoadXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FullSyncMessagePayLoad));
        internal static System.Xml.Serialization.XmlSerializer ms_MessageXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(SyncMessage));

        //delayed update message
        private Dictionary<Guid, DateTime> m_RemovedRelations;
        /// <summary>
        /// Guards m_RemovedRelations, which maps each removed signal relation GUID to the time it
        /// was recorded.
        /// </summary>
        private object m_RemovedRelationsLock = new object();

        #region Constructors
        /// <summary>
        /// The private constructor is initializing running the worker thread if started with Start()
        /// </summary>
        private SyncManager()
        {
            ClassTrace.Trace("SyncManager", "()");
            // The queue is wrapped with Queue.Synchronized because AddAction is called from timer
            // threads, WCF handlers and actions running on the worker, while only the worker
            // dequeues; the initial capacity of 100 is only a starting size and the queue grows
            // beyond it.
            m_Queue = Queue.Synchronized(new Queue(100));
            m_Stop = false;
            m_Pause = false;
            m_WaitEvent = new AutoResetEvent(false);
            m_WorkerThread = null;
            Xceed.Compression.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";
            try
            {
                // The DNS entry for the machine name supplies the fully qualified host name. A
                // failed lookup leaves an empty string instead of failing construction.
                IPHostEntry h = Dns.GetHostEntry(System.Environment.MachineName);
                m_FQDN = h.HostName;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SyncManager.ctor", "Cannot get FQDN of this machine: {0}", e.Message);
                m_FQDN = string.Empty;
            }
            m_bUpdateMessageEnqueued = false;
            // One-shot timer for delayed broadcasts. With AutoReset false, each Start produces a
            // single Elapsed event.
            m_cUpdateMessageTimer = new System.Timers.Timer();
            m_cUpdateMessageTimer.AutoReset = false;
            m_cUpdateMessageTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_cUpdateMessageTimer_Elapsed);
            m_tsUpdateDelay = new TimeSpan(0, 0, 30);
            // Initial capacity only; the dictionary grows as needed.
            m_RemovedRelations = new Dictionary<Guid, DateTime>(100);
            ClassTrace.Trace("SyncManager", "() Init ...");
            // Init runs inside the constructor, which InitStatic calls while holding
            // ms_oSyncMutex. Init takes the same lock again, which Monitor allows on the same
            // thread, so the maps are filled before any static lookup can reach the new instance.
            Init();
        }

        /// <summary>
        /// Creates and starts a new foreground worker thread. This thread keeps the process alive
        /// until Stop lets it leave its loop.
        /// </summary>
        private void _Start()
        {
            ClassTrace.Trace("_Start", "()");
            m_Stop = false;
            m_Pause = false;
            m_WorkerThread = new Thread(new ThreadStart(worker));
            m_WorkerThread.Name = "SyncManager.Worker";
            m_WorkerThread.Start();
        }

        #endregion
        #region Worker Thread

        /// <summary>
        /// Worker loop: sleep while the queue is empty, then run queued actions one at a time until
        /// the queue is empty, a pause is requested or Stop is called.
        /// </summary>
        private void worker()
        {
            ClassTrace.TraceInfo("worker", "starting");

            do
            {
                try
                {
                    ClassTrace.TraceVerbose("worker", "outer loop");
                    if ((m_Queue.Count == 0) && (!m_Stop))
                    {
                        ClassTrace.TraceVerbose("worker", "Start Waiting");
                        // The worker resets the user/group signalling throttle flag whenever the
                        // queue is drained, so a flag left set by a skipped or failed enqueue
                        // cannot block later signalling updates forever.
                        UpdateUserGroupSignallingDataAction.Reset();
                        // Resetting before WaitOne discards a Set that arrived while the queue was
                        // being drained, so the queue is checked again after the Reset.
                        m_WaitEvent.Reset();
                        // The wait is bounded at 100000 ms, so the loop wakes at least that often
                        // to recheck m_Stop and the queue even if no Set arrives.
                        if ((m_Queue.Count == 0) && (!m_Stop))
                            m_WaitEvent.WaitOne(100000, false);
                        ClassTrace.TraceVerbose("worker", "Stop Waiting");
                    }
                    // While paused, nothing is dequeued; the outer loop repeats until ReInit
                    // clears the flag.
                    if (m_Pause)
                    {
                        ClassTrace.Trace("worker", "paused");
                    }
                    // The drain stops as soon as m_Pause is set, so ReInit can swap the site
                    // dictionaries without an action reading them half-built; remaining items stay
                    // queued and run once the pause is lifted.
                    while ((m_Queue.Count > 0) && (!m_Stop) && (!m_Pause))
                    {
                        ClassTrace.TraceVerbose("worker", "innerloop: Queue size {0}", m_Queue.Count);
                        // Dequeue returns object, because the queue is the non-generic Queue;
                        // hence the cast.
                        SyncManager.SyncAction a = (SyncManager.SyncAction)(m_Queue.Dequeue());
                        try
                        {
                            // Each action is isolated in its own try so one failing action never
                            // kills the worker thread or drops the rest of the queue.
                            a.ProcessAction();
                        }
                        catch (Exception e)
                        {
                            ClassTrace.TraceError("worker", "action failed: {0}, {1}", a.ToString(), e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures outside a single action are traced and the outer loop continues, so
                    // only m_Stop ends the thread.
                    ClassTrace.TraceError("worker", "Error in Queue management: {0}", e.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(e, true);
                }
            }
            while (!m_Stop);

            ClassTrace.TraceInfo("worker", "stopped");
        }
        #endregion

        /// <summary>
        /// Runs on a timer thread. The flag is cleared before the broadcast is queued, so any
        /// request from this point on arms a fresh 30 s wait.
        /// </summary>
        private void m_cUpdateMessageTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ClassTrace.TraceInfo("EnqueueSendUpdateMessage", "BroadcastSyncMessageAction enqueued for update reason.");
            m_bUpdateMessageEnqueued = false;
            AddAction(new BroadcastSyncMessageAction(false));
        }

        /// <summary>
        /// Debounces broadcasts. The first request arms the 30 s timer, and later requests return
        /// at once until it fires, without postponing it. Example: requests at 0, 5 and 20 s
        /// produce one broadcast at about 30 s.
        /// </summary>
        private void _EnqueueSendUpdateMessage()
        {
            lock (m_cUpdateMessageSync)
            {
                if (m_bUpdateMessageEnqueued)
                {
                    return;
                }
                m_bUpdateMessageEnqueued = true;
                m_cUpdateMessageTimer.Interval = m_tsUpdateDelay.TotalMilliseconds;
                m_cUpdateMessageTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing before the singleton exists. Unlike AddAction, it does not create the
        /// singleton.
        /// </summary>
        public static void EnqueueSendUpdateMessage()
        {
            if (m_sSingleton != null)
            {
                m_sSingleton._EnqueueSendUpdateMessage();
            }
        }

        /// <summary>
        /// Builds the list of direct neighbours that receive sync messages, keyed by port ID.
        /// Confirmed links from the sync-ports table come first, with every include flag set. The
        /// port configuration then drops disabled ports, overrides the flags of tight ports, and
        /// adds tight ports that have a RemoteServer parameter but no confirmed link yet.
        /// </summary>
        public static List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> GetBroadcastReceiverList(int iSourceSiteID)
        {
            ClassTrace.TraceInfo("GetBroadcastReceiverList", "()");

            //get all Receivers from SWLinks
            DataSetPortManager dsPM = new DataSetPortManager();
            DMPortManager pmPM = new DMPortManager();
            pmPM.fillDataSetWithPorts(ref dsPM, PortBundleType.TrunkSyncCDS5, "%", false);
            ClassTrace.TraceInfo("GetBroadcastReceiverList", "Loading {0} SWLinks", dsPM.Port.Count);
            DMSyncManager pDMSyncManager = new DMSyncManager();
            DataSetSyncManager pDataSync = new DataSetSyncManager();
            pDMSyncManager.fillDataSetWithConnectedSitesAndSyncPorts(pDataSync, true);
            // Keyed by port ID, so each port yields at most one receiver.
            Dictionary<int, IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver> dlReceiver = new Dictionary<int, IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver>(dsPM.Port.Count);
            foreach (DataSetSyncManager.SyncPortsRow prow in pDataSync.SyncPorts)
            {
                // Only direct neighbours are taken: one hop, with the site reached through itself.
                // Links routed through another site are left out, so messages travel hop by hop.
                if (prow.Hops == 1 && prow.ConnectedIpPbxID == prow.RoutingIpPbxID)
                {
                    ClassTrace.TraceInfo("GetBroadcastReceiverList", "Adding Receiver from sync ports: {0}, PortID: {1}, Hops: {2}, connected SiteID: {3}, routed SiteID: {4}",
                        prow.ConnectedSitesRow.MasterServer, prow.PortID, prow.Hops, prow.ConnectedIpPbxID, prow.RoutingIpPbxID);
                    // The three include flags start true. For tight ports they are replaced below
                    // from the port settings.
                    IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver receiver = new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver(prow.ConnectedSitesRow.MasterServer, prow.PortID, true, true, iSourceSiteID, true, prow.IsCallbackIpAddressNull() ? "" : prow.CallbackIpAddress);
                    receiver.sRemoteStandbyServer = prow.ConnectedSitesRow.StandbyServer;
                    receiver.CallbackIpAddress = prow.IsCallbackIpAddressNull() ? "" : prow.CallbackIpAddress;
                    // Several sync rows can share a port; the first row for a port wins.
                    if (!dlReceiver.ContainsKey(prow.PortID))
                    {
                        ClassTrace.TraceVerbose("GetBroadcastReceiverList", "Added Receiver from sync ports: {0}, PortID: {1}, Hops: {2}", receiver.sRemoteServer, receiver.iPortID, prow.Hops);
                        dlReceiver.Add(prow.PortID, receiver);
                    }
                }
            }
            foreach (DataSetPortManager.PortRow prow in dsPM.Port)
            {
                ClassTrace.TraceVerbose("GetBroadcastReceiverList", "Check Port {0} ,{1}, {2}", prow.PortID, (PortBundleType)prow.PortBundleType, (SiteConnectionType)prow.SiteConnectionType);
                // Disabled ports are dropped even when the sync table lists them as live links.
                if (!prow.Enabled)
                {
                    if (dlReceiver.ContainsKey(prow.PortID))
                        dlReceiver.Remove(prow.PortID);
                    continue;
                }
                // Enabled ports of any other connection type add no receiver. A sync-table
                // receiver on such a port keeps its all-true flags.
                if (prow.SiteConnectionType == (int)SiteConnectionType.TightP2P || prow.SiteConnectionType == (int)SiteConnectionType.TightTransit)
                {
                    IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver receiver = null;
                    string sRemoteStandbyServer = string.Empty;
                    // If a port has several RemoteServer or standby parameters, the last one read
                    // wins.
                    foreach (DataSetPortManager.PortParametersRow prow2 in prow.GetPortParametersRows())
                    {
                        //Trunk Sync via Remote Server
                        if (prow2.Name.Equals("RemoteServer"))
                        {
                            // A receiver built from port parameters has no callback address yet.
                            // Its include flags come straight from the SyncDataType bits. Example:
                            // with only the IncludePublicNumbers bit set, public numbers are
                            // included, and internal numbers and avatars are not.
                            receiver = new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver(prow2.ValueString, prow.PortID, ((prow.SyncDataType & (int)TrunkSyncInfoType.IncludeInternalNumbers) > 0), ((prow.SyncDataType & (int)TrunkSyncInfoType.IncludePublicNumbers) > 0), iSourceSiteID, ((prow.SyncDataType & (int)TrunkSyncInfoType.IncludeAvatars) > 0), "");
                        }
                        if (prow2.Name.Equals("RemoteVelvodexStandByServer"))
                        {
                            sRemoteStandbyServer = prow2.ValueString;
                        }
                    }

                    if (dlReceiver.ContainsKey(prow.PortID))
                    {//TightConnection
                        // For links already known from the sync table, the port configuration
                        // replaces the defaults of all-true with the port's SyncDataType bit flags
                        // and its connection type. Only TightP2P means that all users and groups
                        // are synchronised.
                        dlReceiver[prow.PortID].bIncludeInternalNumbers = (prow.SyncDataType & (int)TrunkSyncInfoType.IncludeInternalNumbers) > 0;
                        dlReceiver[prow.PortID].bIncludePublicNumbers = (prow.SyncDataType & (int)TrunkSyncInfoType.IncludePublicNumbers) > 0;
                        // A TightTransit port gets false here. BroadcastSyncMessageAction then
                        // sends it only port-specific numbers, and RouteBroadcastSyncMessageAction
                        // does not relay to it.
                        dlReceiver[prow.PortID].bSyncAllUsersAndGroups = (prow.SiteConnectionType == (int)SiteConnectionType.TightP2P);
                        dlReceiver[prow.PortID].bIncludeAvatars = (prow.SyncDataType & (int)TrunkSyncInfoType.IncludeAvatars) > 0;

                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceInfo("GetBroadcastReceiverList", "Adding Port Attributes to Receiver:");
                            StringBuilder sInfo = new StringBuilder();
                            sInfo.AppendFormat("\t Port SyncDataType {0}, Reveiver bIncludeInternalNumbers {1}, bIncludePublicNumbers {2}, bIncludeAvatars {3}\n", prow.SyncDataType, dlReceiver[prow.PortID].bIncludeInternalNumbers, dlReceiver[prow.PortID].bIncludePublicNumbers, dlReceiver[prow.PortID].bIncludeAvatars);
                            sInfo.AppendFormat("\t Port SiteConnectionType {0}, Reveiver bSyncAllUsersAndGroups {1}\n", prow.SiteConnectionType, dlReceiver[prow.PortID].bSyncAllUsersAndGroups);
                            STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sInfo.ToString());
                        }
                    }
                    // A tight port without a RemoteServer parameter adds nothing here.
                    if (receiver != null)
                    {
                        receiver.sRemoteStandbyServer = sRemoteStandbyServer;
                        // A receiver built from port parameters is added only when the sync table
                        // has no entry for that port, so a link that has been confirmed keeps the
                        // master and standby servers the remote site reported.
                        if (!dlReceiver.ContainsKey(receiver.iPortID))
                        {//TightConnection
                            dlReceiver.Add(receiver.iPortID, receiver);
                            ClassTrace.TraceInfo("GetBroadcastReceiverList", "Adding Receiver from Ports: {0}", receiver.sRemoteServer);
                        }
                    }
                }
            }
            ClassTrace.TraceInfo("GetBroadcastReceiverList", "() returning {0} receivers", dlReceiver.Values.Count);
            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                int i = 1;
                foreach (IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver pReceiver in dlReceiver.Values)
                    ClassTrace.TraceInfo("GetBroadcastReceiverList", "{0}: PortID: {1}, Remote Master: {2}, CallbackIpAddress: {3} ", i++, pReceiver.iPortID, pReceiver.sRemoteServer, pReceiver.CallbackIpAddress);
            }
            // A new list is returned, so callers may remove entries from it, as
            // RouteBroadcastSyncMessageAction does.
            return new List<IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver>(dlReceiver.Values);
        }

        /// <summary>
        /// Finds a one-hop link to the given site, using the sync-ports table only. Unlike
        /// GetBroadcastReceiverList, it does not require the site to route through itself and does
        /// not consult the port configuration, so disabled ports are not filtered out.
        /// </summary>
        public static IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver GetReceiver(int iSourceSiteID, int iDestinationSiteID)
        {
            ClassTrace.TraceInfo("GetReceiver", "()");

            //get all Receivers from SWLinks
            DMSyncManager pDMSyncManager = new DMSyncManager();
            DataSetSyncManager pDataSync = new DataSetSyncManager();
            pDMSyncManager.fillDataSetWithConnectedSitesAndSyncPorts(pDataSync, true);
            IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver receiver = null;

            foreach (DataSetSyncManager.SyncPortsRow prow in pDataSync.SyncPorts)
            {
                // If several one-hop links reach the destination, the last one found wins; null is
                // returned when none exist.
                if (prow.Hops == 1 && prow.ConnectedIpPbxID == iDestinationSiteID)
                {
                    // All three include flags are true for this receiver.
                    receiver = new IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver(prow.ConnectedSitesRow.MasterServer, prow.PortID, true, true, iSourceSiteID, true, prow.IsCallbackIpAddressNull() ? "" : prow.CallbackIpAddress);
                    receiver.sRemoteStandbyServer = prow.ConnectedSitesRow.StandbyServer;
                    ClassTrace.TraceInfo("GetReceiver", "Found Receiver from sync ports: {0}", receiver.sRemoteServer);
                }
            }

            return receiver;
        }

        public static void Start()
        {
            InitStatic();
            // InitStatic creates the singleton first, so a Start issued before any other call
            // still has an instance; calling it twice would start a second worker on the same
            // queue.
            m_sSingleton._Start();
        }

        /// <summary>
        /// Only requests the end: it sets the flag and wakes the worker without waiting for it. The
        /// running action finishes, and actions still queued are left unprocessed. Before the
        /// singleton exists the call does nothing.
        /// </summary>
        public static void Stop()
        {
            ClassTrace.TraceInfo("Stop", "()");
            if (m_sSingleton != null)
            {
                m_sSingleton.m_Stop = true;
                m_sSingleton.m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// Null actions are ignored. Several Set calls before the worker wakes collapse into one
        /// signal, which is enough, because once awake the worker drains everything queued.
        /// </summary>
        internal static void AddAction(SyncAction action)
        {
            if (action != null)
            {
                InitStatic();

                m_sSingleton.m_Queue.Enqueue(action);
                m_sSingleton.m_WaitEvent.Set();
            }
        }

        internal static void AddRemovedSignalRelationEntry(Guid gID)
        {
            // Creates the singleton if needed before taking the list lock.
            InitStatic();
            ClassTrace.TraceVerbose("AddRemovedSignalRelationEntry", "Adding relation {0} to removed list", gID);
            lock (m_sSingleton.m_RemovedRelationsLock)
            {
                // Dictionary.Add throws on a duplicate GUID, so the same relation cannot be
                // recorded as removed twice.
                m_sSingleton.m_RemovedRelations.Add(gID, DateTime.Now);
            }
        }

        internal static Guid[] GetRemovedSignalRelationEntries()
        {
            InitStatic();
            Guid[] aIDS = null;
            lock (m_sSingleton.m_RemovedRelationsLock)
            {
                // A copy of the keys is returned, so later additions do not change the array. It
                // is empty when nothing has been recorded.
                aIDS = new Guid[m_sSingleton.m_RemovedRelations.Count];
                m_sSingleton.m_RemovedRelations.Keys.CopyTo(aIDS, 0);
            }
            return aIDS;
        }

        /// <summary>
        /// Every call takes ms_oSyncMutex, so two threads racing here create only one instance.
        /// </summary>
        public static void InitStatic()
        {
            lock (ms_oSyncMutex)
            {
                if (m_sSingleton == null)
                {
                    m_sSingleton = new SyncManager();
                }
            }
        }

        /// <summary>
        /// Does nothing before the singleton exists. Because ms_oSyncMutex is held for the whole
        /// rebuild, the static lookups block until the new maps are in place.
        /// </summary>
        public static void ReInit()
        {
            lock (ms_oSyncMutex)
            {
                ClassTrace.Trace("ReInit", "()");
                if (m_sSingleton != null)
                {
                    // The pause stops the drain loop between actions, but Init runs without
                    // waiting for the action that is currently running to finish.
                    m_sSingleton.m_Pause = true;
                    m_sSingleton.m_WaitEvent.Set();
                    try
                    {
                        m_sSingleton.Init();
                    }
                    finally
                    {
                        m_sSingleton.m_Pause = false;
                        m_sSingleton.m_WaitEvent.Set();
                    }
                    ClassTrace.TraceVerbose("ReInit", "() done");
                }
            }
        }

        /// <summary>
        /// Rebuilds the site ID maps and the local site identity from the connected-sites table,
        /// creating a local site row when none exists, and loads the stored message timestamp. Any
        /// failure is caught and marks the manager invalid instead of propagating to the caller.
        /// </summary>
        private void Init()
        {
            try
            {
                ClassTrace.Trace("Init", "Init started");
                DMSyncManager pManager = new DMSyncManager();
                DMGlobalConfig pGUDM = new DMGlobalConfig();
                DataSetSyncManager pDataSync = new DataSetSyncManager();

                // The dictionaries are replaced with new instances while ms_oSyncMutex is held, so
                // lookups under the same lock never see a half-filled map.
                lock (ms_oSyncMutex)
                {
                    pManager.fillDataSetWithConnectedSites(pDataSync, 0, false, true, true);

                    m_dSiteGuidList = new Dictionary<int, Guid>(pDataSync.ConnectedSites.Count);
                    m_dSiteIntList = new Dictionary<Guid, int>(pDataSync.ConnectedSites.Count);
                    m_dSiteTimeStampList = new Dictionary<Guid, long>(pDataSync.ConnectedSites.Count);

                    m_gThisIpPbxSiteID = Guid.Empty;
                    m_iThisIpPbxSiteID = 0;

                    ClassTrace.TraceVerbose("Init", "Loading Sites...");
                    foreach (DataSetSyncManager.ConnectedSitesRow pSite in pDataSync.ConnectedSites)
                    {
                        ClassTrace.Trace("Init", "Site ConnectedIpPbxID: {0}, SiteGUID: {1}, SIPRealm: {2}, LastConfirmation: {3}, IsLocalSite: {4}, Master/Standby Server: {5}/{6}", pSite.ConnectedIpPbxID, pSite.SiteGUID, pSite.SIPRealm, pSite.LastConfirmation, pSite.IsLocalSite, pSite.MasterServer, pSite.StandbyServer);
                        if (pSite.IsLocalSite)
                        {
                            // If several rows are marked local, the one with the smallest ID is
                            // kept and the others are traced as obsolete. Example: rows 7 and 3
                            // both local, so 3 becomes this site and 7 is reported.
                            if (m_gThisIpPbxSiteID == Guid.Empty)
                            {
                                m_gThisIpPbxSiteID = pSite.SiteGUID;
                                m_iThisIpPbxSiteID = pSite.ConnectedIpPbxID;
                            }
                            else
                            {
                                if (m_iThisIpPbxSiteID > pSite.ConnectedIpPbxID)
                                {
                                    ClassTrace.TraceError("Init", "Found obsolete local site with id: {0}", m_iThisIpPbxSiteID);
                                    m_gThisIpPbxSiteID = pSite.SiteGUID;
                                    m_iThisIpPbxSiteID = pSite.ConnectedIpPbxID;
                                }
                                else
                                {
                                    ClassTrace.TraceError("Init", "Found obsolete local site with id: {0}", pSite.ConnectedIpPbxID);
                                }
                            }
                        }
                        // Add throws on a repeated ID or GUID. The outer catch then leaves
                        // m_bValid false, and the new maps hold only the sites read before the
                        // failure.
                        m_dSiteGuidList.Add(pSite.ConnectedIpPbxID, pSite.SiteGUID);
                        m_dSiteIntList.Add(pSite.SiteGUID, pSite.ConnectedIpPbxID);
                    }
                    ClassTrace.TraceVerbose("Init", "Sites added to GuidList and IntList");

                    //Init Site database
                    if (m_gThisIpPbxSiteID == Guid.Empty)
                    {
                        ClassTrace.TraceWarning("Init", "IpPbxSiteID is empty. Create a new local Site ID.");
                        try
                        {
                            // A fresh dataset holds only the new row, so UpdateDataSet inserts it
                            // without touching the rows read above.
                            pDataSync = new DataSetSyncManager();
                            DataSetSyncManager.ConnectedSitesRow pSite = pDataSync.ConnectedSites.NewConnectedSitesRow();
                            pSite.SiteGUID = Guid.NewGuid();
                            pSite.SIPRealm = string.Empty;
                            pSite.MasterServer = m_FQDN; //default
                            pSite.StandbyServer = string.Empty;
                            pSite.LastConfirmation = DateTime.UtcNow;
                            pSite.IsLocalSite = true;
                            pDataSync.ConnectedSites.AddConnectedSitesRow(pSite);
                            pManager.UpdateDataSet(pDataSync);
                            m_gThisIpPbxSiteID = pSite.SiteGUID;
                            // The local ID is taken from the row after UpdateDataSet has written
                            // it, and both maps receive the new site.
                            m_iThisIpPbxSiteID = pSite.ConnectedIpPbxID;
                            m_dSiteGuidList.Add(pSite.ConnectedIpPbxID, pSite.SiteGUID);
                            m_dSiteIntList.Add(pSite.SiteGUID, pSite.ConnectedIpPbxID);
                        }
                        catch (Exception e)
                        {
                            // A failed insert is only traced. Init continues, sets m_bValid, and
                            // leaves the local site GUID empty and the local ID 0.
                            ClassTrace.TraceError("Init", "Creating local site entry failed with {0}", e.Message);
                            ClassTrace.TraceException(e, true);
                        }
                    }

                    ClassTrace.Trace("Init", "LocalSiteID : {0}, LocalSiteGUID: {1} ", m_iThisIpPbxSiteID, m_gThisIpPbxSiteID);
                    //Init Time Stamp
                    ClassTrace.TraceVerbose("Init", "Reading last Timestamp...");
                    // The message clock resumes from the persisted value, with 1 when no value is
                    // stored, so timestamps keep increasing across restarts.
                    long lStoredTimestamp = (Int64)pGUDM.ReadGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", (long)1L, false);
                    // Math.Max keeps the in-memory counter from going backwards on ReInit.
                    // Example: a counter of 120 in memory with 100 stored stays 120.
                    m_VTimestamp = Math.Max(m_VTimestamp, lStoredTimestamp);
                    m_bValid = true;
                    ClassTrace.TraceVerbose("Init", "Last Timestamp: {0}", m_VTimestamp.ToString());
                }
            }
            catch (Exception e)
            {
                // m_bValid stays false after a failure; the timestamp getters retry Init and throw
                // if it fails again.
                m_bValid = false;
                ClassTrace.TraceWarning("Init", "Init Failed with {0}", e.Message);
            }
        }

        public static int GetLocalSiteID(Guid gGlobalSiteID)
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                // The indexer throws KeyNotFoundException for an unknown GUID; call IsKnownSiteID
                // first if the site may be absent.
                return m_sSingleton.m_dSiteIntList[gGlobalSiteID];
            }
        }

        public static bool IsKnownSiteID(Guid gGlobalSiteID)
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                // Taking the lock before InitStatic works because InitStatic re-enters the same
                // lock on this thread.
                return m_sSingleton.m_dSiteIntList.ContainsKey(gGlobalSiteID);
            }
        }

        public static bool IsNewMessage(Guid gMessageSiteID, long lMessageTimeStamp)
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                // A site seen for the first time starts at Int64.MinValue, so its first message is
                // always accepted. Only strictly larger timestamps count as new, which rejects
                // duplicates and replays; the values are held in memory only.
                if (!m_sSingleton.m_dSiteTimeStampList.ContainsKey(gMessageSiteID))
                    m_sSingleton.m_dSiteTimeStampList.Add(gMessageSiteID, Int64.MinValue);
                // Example: the last value accepted from a site is 5. A message with 5 is rejected,
                // while one with 6 is accepted and becomes the new mark.
                if (m_sSingleton.m_dSiteTimeStampList[gMessageSiteID] < lMessageTimeStamp)
                {
                    m_sSingleton.m_dSiteTimeStampList[gMessageSiteID] = lMessageTimeStamp;
                    return true;
                }
                else
                {
                    ClassTrace.TraceInfo("IsNewMessage", "returning false, Message TimeStamp: {0}, Last TimeStamp {1}, SiteID: {2}", lMessageTimeStamp, m_sSingleton.m_dSiteTimeStampList[gMessageSiteID], gMessageSiteID);
                    return false;
                }
            }
        }

        /// <summary>
        /// Ensure the current local site with config site DB.
        /// Master: Local site must get MasterServer data from site DB
        /// Standby: Local site must get StandbyServer data from site DB
        /// </summary>
        /// <param name="bIsMaster">Identify whether local site is the master</param>
        public static void CheckLocalSite(bool bIsMaster)
        {
            lock (ms_oSyncMutex)
            {
                ClassTrace.TraceInfo("CheckLocalSite", "()");
                InitStatic();
                DMSyncManager pManager = new DMSyncManager();
                DataSetSyncManager pDataSync = new DataSetSyncManager();
                // Reads only the local site row, by the ID Init found. When no row exists, nothing
                // changes.
                pManager.fillDataSetWithConnectedSites(pDataSync, m_sSingleton.m_iThisIpPbxSiteID, false, true, false);
                if (pDataSync.ConnectedSites.Count > 0)
                {
                    string sOldServer;
                    // The Equals check below is ordinal, so a stored name that differs only in
                    // letter case is rewritten.
                    if (bIsMaster) sOldServer = pDataSync.ConnectedSites[0].MasterServer;
                    else sOldServer = pDataSync.ConnectedSites[0].StandbyServer;
                    // The stored name is rewritten only when it differs and the FQDN could be
                    // resolved, so a DNS failure never overwrites the stored name with an empty
                    // string.
                    if (!sOldServer.Equals(m_sSingleton.m_FQDN) && m_sSingleton.m_FQDN != string.Empty)
                    {
                        /* Ensure the current local site with config site DB. */
                        if (bIsMaster)
                        {
                            pDataSync.ConnectedSites[0].MasterServer = m_sSingleton.m_FQDN;
                            ClassTrace.TraceInfo("CheckLocalSite", "Set MasterServer of local site to {0}", m_sSingleton.m_FQDN);
                        }
                        else
                        {
                            ClassTrace.TraceInfo("CheckLocalSite", "Set StandbyServer of local site to {0}", m_sSingleton.m_FQDN);
                            pDataSync.ConnectedSites[0].StandbyServer = m_sSingleton.m_FQDN;
                        }
                        // Only the one column chosen by bIsMaster is changed before the write.
                        pManager.UpdateDataSet(pDataSync);
                    }
                }
                ClassTrace.TraceInfo("CheckLocalSite", "() done");
            }
        }

        public static SyncServerItem GetThisSite()
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                DMSyncManager pManager = new DMSyncManager();
                DataSetSyncManager pDataSync = new DataSetSyncManager();
                pManager.fillDataSetWithConnectedSites(pDataSync, m_sSingleton.m_iThisIpPbxSiteID, false, false, false);
                // This throws when the local site row is missing from the database.
                return new SyncServerItem(pDataSync.ConnectedSites[0]);
            }
        }

        public static void WriteLocalInstanceId(string instanceid, byte[] signature)
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                DMSyncManager pManager = new DMSyncManager();
                DataSetSyncManager pDataSync = new DataSetSyncManager();
                pManager.fillDataSetWithConnectedSites(pDataSync, m_sSingleton.m_iThisIpPbxSiteID, false, false, false);
                // FirstOrDefault gives null when the local row is missing, and nothing is written
                // then.
                DataSetSyncManager.ConnectedSitesRow row = pDataSync.ConnectedSites.FirstOrDefault();
                if (row != null)
                {
                    row.InstanceId = instanceid;
                    row.InstanceIdSignature = signature;
                    pManager.UpdateDataSet(pDataSync);
                }
            }
        }

        /// <returns>siteID</returns>
        public static int CheckOrAddSite(SyncServerItem site, long lTS, int iPortID, int iRoutingSiteID, int iHops, System.Net.IPAddress callbackAddress)
        {
            // Makes sure a sending site is known. A known site has its stored instance ID
            // reconciled with the link type; an unknown site is inserted and added to both maps.
            // In both cases the sync-port link is checked afterwards, and the site's local ID is
            // returned.
            ClassTrace.TraceInfo("CheckOrAddSite", "({0})", site.MasterServer);
            lock (ms_oSyncMutex) {
                InitStatic();


                var trafficManager = new IpPbx.Cloud.Configuration.Controller.TrunkDataAdapter();
                // The link type of the incoming port decides below whether the remote instance ID
                // is kept.
                var siteType = trafficManager.GetTrunkSiteConnectionType(iPortID);
                int siteid;

                if (m_sSingleton.m_dSiteIntList.TryGetValue(site.IpPbxSiteID,out siteid)) {

                    // Site is  know ....

                    ClassTrace.TraceInfo("CheckOrAddSite", "Site is known");
                    DataSetSyncManager pDataSync = new DataSetSyncManager();
                    DMSyncManager pManager = new DMSyncManager();
                    pManager.fillDataSetWithConnectedSites(pDataSync, siteid, false, true, false); {
                        // When the row is missing from the database despite the map entry, neither
                        // instance ID branch runs.
                        var siteRow = pDataSync.ConnectedSites.FirstOrDefault(x => x.ConnectedIpPbxID == siteid);
                        // InstanceId is kept only for TightP2P links. Any other link type clears a
                        // stored ID and signature; a TightP2P link stores the received pair when
                        // either value is missing or differs. Each change refreshes the federation
                        // config.
                        if (siteRow != null && siteType != IpPbx.Configuration.Controller.Model.TrunkSiteConnectionType.TightP2P && !siteRow.IsInstanceIdNull()) {

                            // clear InstanceId
                            siteRow.SetInstanceIdNull();
                            siteRow.SetInstanceIdSignatureNull();
                            pManager.UpdateDataSet(pDataSync);
                            ClassTrace.Trace("CheckOrAddSite", "InstanceId set to null because of no tight connection");
                            Server.Licensing.RemoteStatus.UpdateFederationConfig();
                            
                        } else  if (siteRow != null && siteType == IpPbx.Configuration.Controller.Model.TrunkSiteConnectionType.TightP2P && (siteRow.IsInstanceIdNull() || string.CompareOrdinal(siteRow.InstanceId, site.InstanceId) != 0 || siteRow.IsInstanceIdSignatureNull() || !siteRow.InstanceIdSignature.SequenceEqual(site.InstanceIdSignature))) {

                            // update InstanceId
                            siteRow.InstanceId = site.InstanceId;
                            // Example: on a TightP2P link whose stored instance ID matches but
                            // whose signature bytes differ, both values are rewritten.
                            siteRow.InstanceIdSignature = site.InstanceIdSignature;
                            pManager.UpdateDataSet(pDataSync);
                            ClassTrace.Trace("CheckOrAddSite", string.Format("InstanceId added to site {0}, InstanceId='{1}'", siteid, site.InstanceId) );
                            Server.Licensing.RemoteStatus.UpdateFederationConfig();
                        }

                    }


                } else {

                    // Site is unknown, must be added

                    ClassTrace.TraceInfo("CheckOrAddSite", "Site is unknown and will be added");

                    DataSetSyncManager pDataSync = new DataSetSyncManager();
                    DMSyncManager pManager = new DMSyncManager();

                    // The new site is always added as non-local, and the maps are updated after
                    // the insert has produced its local ID.
                    var siteRow = pDataSync.ConnectedSites.AddConnectedSitesRow(site.SipRealm, DateTime.UtcNow, site.IpPbxSiteID, false, site.MasterServer, site.StandbyServer, site.InstanceId, site.InstanceIdSignature);
                    pManager.UpdateDataSet(pDataSync);
                    ClassTrace.TraceInfo("CheckOrAddSite", "Site added with local ID {0}", siteRow.ConnectedIpPbxID);
                    m_sSingleton.m_dSiteGuidList.Add(siteRow.ConnectedIpPbxID, siteRow.SiteGUID);
                    m_sSingleton.m_dSiteIntList.Add(siteRow.SiteGUID, siteRow.ConnectedIpPbxID);
                    Server.Licensing.RemoteStatus.UpdateFederationConfig();
                }
                // The sync-port check runs for both known and new sites while the lock is still
                // held, so the GUID lookup inside it succeeds.
                CheckSyncPortTable(site, lTS, iPortID, iRoutingSiteID, iHops, callbackAddress);
                // The local ID is read from the map, which for a new site was filled right after
                // the insert.
                return m_sSingleton.m_dSiteIntList[site.IpPbxSiteID];
            }
        }

        /// <summary>
        /// update last confirmation time and master and standby server name
        /// </summary>
        public static void UpdateSyncDate(SyncServerItem site)
        {
            ClassTrace.TraceInfo("UpdateSyncDate", "({0})", site.MasterServer);
            lock (ms_oSyncMutex)
            {
                try
                {
                    InitStatic();
                    // Unknown sites are ignored, and every exception is traced and swallowed, so
                    // callers never see a failure.
                    if (m_sSingleton.m_dSiteIntList.ContainsKey(site.IpPbxSiteID))
                    {
                        ClassTrace.TraceInfo("UpdateSyncDate", "Site is known");
                        DataSetSyncManager pDataSync = new DataSetSyncManager();
                        DMSyncManager pManager = new DMSyncManager();
                        pManager.fillDataSetWithConnectedSites(pDataSync, m_sSingleton.m_dSiteIntList[site.IpPbxSiteID], false, true, false);
                        foreach (DataSetSyncManager.ConnectedSitesRow row in pDataSync.ConnectedSites)
                        {
                            // The confirmation time is refreshed on every call, while the server
                            // names are assigned only when they differ.
                            row.LastConfirmation = DateTime.UtcNow;
                            if (!site.MasterServer.Equals(row.MasterServer))
                                row.MasterServer = site.MasterServer;
                            if (!site.StandbyServer.Equals(row.StandbyServer))
                                row.StandbyServer = site.StandbyServer;
                        }
                        pManager.UpdateDataSet(pDataSync);
                    }
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("UpdateSyncDate", "Failed with {0}", e.Message);
                }
            }
        }

        private static void CheckSyncPortTable(SyncServerItem site, long lTS, int iPortID, int iRoutingSiteID, int iHops, IPAddress address)
        {
            // Called by CheckOrAddSite while ms_oSyncMutex is held and after the site is in the
            // maps. GetLocalSiteID throws for a site that is not in the map.
            ClassTrace.TraceInfo("CheckSyncPortTable", "({0} over {1} with {2} hops from {3})", site.MasterServer, iPortID, iHops, address);
            bool bUpdate = false;
            int iIpPbxSiteID = GetLocalSiteID(site.IpPbxSiteID);
            // A routing site ID of 0 means a direct link: the site routes through itself.
            if (iRoutingSiteID == 0)
                iRoutingSiteID = iIpPbxSiteID;
            // A null address is stored as an empty string.
            string callbackAddress = address != null ? address.ToString() : String.Empty;
            if (iIpPbxSiteID > 0)
            {
                DMSyncManager pManager = new DMSyncManager();
                DataSetSyncManager pDataSync = new DataSetSyncManager();
                // Reloads every site and sync port, so the routing push below can be rebuilt from
                // the whole table.
                pManager.fillDataSetWithConnectedSitesAndSyncPorts(pDataSync, false);
                bool bFound = false;
                foreach (DataSetSyncManager.SyncPortsRow prow in pDataSync.SyncPorts)
                {//Find the own link and update it if needed
                    if (prow.ConnectedIpPbxID == iIpPbxSiteID && prow.PortID == iPortID)
                    {
                        bFound = true;
                        // A link is updated only by a message newer than the stored row, so a
                        // late, older message cannot overwrite routing data. The stored Timestamp
                        // advances to the newest accepted message.
                        if (lTS > prow.Timestamp)
                        {
                            prow.Timestamp = lTS;
                            // Example: the stored row has Timestamp 100 and Hops 2. A message with
                            // timestamp 150 and Hops 1 updates the row and triggers a routing
                            // push. The same message with Hops 2, an unchanged route and the same
                            // address only advances Timestamp, which the HasChanges branch writes
                            // without a push.
                            if (prow.Hops != iHops || prow.RoutingIpPbxID != iRoutingSiteID || prow.IsCallbackIpAddressNull() || !callbackAddress.Equals(prow.CallbackIpAddress))
                            {
                                prow.Hops = iHops;
                                prow.RoutingIpPbxID = iRoutingSiteID;
                                prow.CallbackIpAddress = callbackAddress;
                                bUpdate = true;
                                ClassTrace.TraceInfo("CheckSyncPortTable", "Updating Entry");
                            }
                        }
                    }
                }
                // A missing link is added once for the matching site row and stores the message
                // timestamp.
                if (!bFound)
                    foreach (DataSetSyncManager.ConnectedSitesRow current in pDataSync.ConnectedSites)
                    {
                        if (current.ConnectedIpPbxID == iIpPbxSiteID)
                        {//Add Link if not found 
                            ClassTrace.TraceInfo("CheckSyncPortTable", "Add New Entry");
                            // The new row records the message timestamp, hop count, routing site
                            // and callback address.
                            pDataSync.SyncPorts.AddSyncPortsRow(iPortID, current, iHops, lTS, iRoutingSiteID, callbackAddress);
                            bUpdate = true;
                        }
                    }
                if (bUpdate)
                {
                    pManager.UpdateDataSet(pDataSync);

                    List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting> liRoutingInfo = new List<IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting>(pDataSync.SyncPorts.Count);
                    foreach (DataSetSyncManager.SyncPortsRow port in pDataSync.SyncPorts)
                    {
                        liRoutingInfo.Add(new RenviLix.PresMgr.Transport.TRoutingServerImpl(port.ConnectedIpPbxID, port.RoutingIpPbxID, port.PortID, port.Hops, port.IsCallbackIpAddressNull() ? "" : port.CallbackIpAddress).Clone());
                    }
                    // Routing is pushed only when a link was added or its route or address
                    // changed.
                    SyncManager.AddAction(new UpdateRoutingDataAction(liRoutingInfo.ToArray()));
                }
                else if (pDataSync.HasChanges())
                {
                    pManager.UpdateDataSet(pDataSync);
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the local ID is not in the map.
        /// </summary>
        public static Guid GetGlobalSiteID(int iLocalSiteID)
        {
            lock (ms_oSyncMutex)
            {
                InitStatic();
                return m_sSingleton.m_dSiteGuidList[iLocalSiteID];
            }
        }

        #region static timestamp functions

        private void PersistMetaData()
        {
            try
            {
                // Reading the counter and writing it both happen while ms_oSyncMutex is held, so
                // the write cannot interleave with Init.
                DMGlobalConfig pGUDM = new DMGlobalConfig();
                lock (ms_oSyncMutex)
                {
                    // The write happens on the worker thread; every timestamp issued queues a
                    // persist, but each one writes the latest value, so the stored counter trails
                    // the in-memory one only until the queue drains.
                    pGUDM.WriteGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", this.m_VTimestamp);
                }
            }
            catch (Exception e)
            {
                m_bValid = false;
                // A failed persist marks the manager invalid, so the next timestamp request first
                // runs Init again and reloads the counter from the database.
                ClassTrace.TraceWarning("Init", "Init Failed with {0}", e.Message);
            }
        }

        private string _DefaultSIPRealm
        {
            get
            {
                DMGlobalConfig pGUDM = new DMGlobalConfig();
                DataSetGlobalConfig ds = new DataSetGlobalConfig();
                pGUDM.fillDataSet(ref ds);
                // Only the first global config row is read. A null DefaultSIPRealm throws
                // SArgumentException instead of returning an empty value.
                if (!ds.GlobalConfig[0].IsDefaultSIPRealmNull())
                {
                    return ds.GlobalConfig[0].DefaultSIPRealm;
                }
                throw new SArgumentException("No valid Default SIPRealm");
            }
        }

        private long _Timestamp
        {
            get
            {
                // An invalid manager gets one Init attempt per call. If that attempt also fails,
                // the call throws.
                if (!m_bValid)
                {
                    Init();
                }
                if (!m_bValid)
                {
                    throw new SSystemException("SyncManager is not yet initialized");
                }
                lock (m_sTimeStampMutex)
                {
                    // The persist action is queued before the increment, but it runs later on the
                    // worker, so it writes this value or a newer one.
                    AddAction(new PersistMetaDataAction());
                    // Each call returns a value one higher than the last. Example: a stored 41
                    // gives 42 and then 43.
                    return ++m_VTimestamp;
                }
            }
        }

        private long _GetTimestamp(long externValue)
        {
            if (!m_bValid)
            {
                Init();
            }
            if (!m_bValid)
            {
                throw new SSystemException("SyncManager is not yet initialized");
            }
            lock (m_sTimeStampMutex)
            {
                // Lamport-style merge: the local counter jumps past a larger external value.
                // Example: local 10 with external 50 returns 51; local 60 with external 50 returns
                // 61.
                if (externValue > m_VTimestamp)
                    m_VTimestamp = externValue;
                AddAction(new PersistMetaDataAction());
                return ++m_VTimestamp;
            }
        }

        public static long GetTimestamp()
        {
            InitStatic();
            // Creates the singleton if needed, then returns the next local value.
            return m_sSingleton._Timestamp;
        }

        public static long GetTimestamp(long externTimestamp)
        {
            InitStatic();
            // This form is for messages from another site that carry a timestamp; the returned
            // value orders after that timestamp.
            return m_sSingleton._GetTimestamp(externTimestamp);
        }
        #endregion
        #region Properties

        public static Guid gSideID
        {
            get
            {
                InitStatic();
                // Guid.Empty when Init has not found or created a local site.
                return m_sSingleton.m_gThisIpPbxSiteID;
            }
        }

        public static int iSideID
        {
            get
            {
                InitStatic();
                // 0 when Init has not found or created a local site.
                return m_sSingleton.m_iThisIpPbxSiteID;
            }
        }
        #endregion
    }
}
