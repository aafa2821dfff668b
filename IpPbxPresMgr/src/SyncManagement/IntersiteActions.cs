using System;
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.WCFPresenceSyncFacade;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.SyncManagement
{
    /// <summary>
    /// An action that calls the presence sync facade of the presence manager of other sites. A
    /// site is reached through its trunk: at the callback address its calls came from, else at
    /// the trunk's remote master, else at the remote standby server.
    /// </summary>
    internal abstract class IntersiteActionWCF : SyncAction
    {
        protected static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_ROUTING, typeof(IntersiteActionWCF));

        /// <summary>The sites a message has passed: here only this site.</summary>
        protected static Guid[] LocalSiteHistory => new[] { SipRealmList.GetGuidSiteID(PresentitiySiteManager.LocalPresentitySiteManager.iSiteID) };

        /// <summary>Calls every nearby site's facade (port 0) or the one of the given port, if its trunk is used for the data.</summary>
        protected static void SendToPorts(int iPortID, Func<TPresenceConfiguration.TTrunk, bool> useTrunk, Action<IWCFPresenceSyncFacade, string> call)
        {
            IEnumerable<int> ports = iPortID == 0 ? RoutingManager.GetAllRoutingPortIDs() : new List<int> { iPortID };
            foreach (int port in ports)
            {
                TPresenceConfiguration.TTrunk trunk = TrunkDeviceManager.GetTrunk(port);
                if (trunk == null || !useTrunk(trunk))
                {
                    ClassTrace.TraceVerbose("SendToPorts", "Port {0} skipped", port);
                    continue;
                }
                Send(new[] { RoutingManager.GetCallbackAddressByRoutingPortId(port), trunk.sRemoteMaster, trunk.sRemoteStandby }, facade => call(facade, trunk.sName));
            }
        }

        /// <summary>Tries the hosts in order until one call succeeds.</summary>
        protected static void Send(IEnumerable<string> hosts, Action<IWCFPresenceSyncFacade> call)
        {
            Exception lastError = null;
            foreach (string sHost in hosts.Where(x => !string.IsNullOrEmpty(x)))
            {
                IWCFPresenceSyncFacade facade = ConnectionFactory.GetPresenceSyncFacade(sHost);
                try
                {
                    call(facade);
                    ConnectionFactory.Close(facade);
                    return;
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning("Send", "Calling {0} failed: {1}", sHost, ex.Message);
                    ((System.ServiceModel.ICommunicationObject)facade).Abort();
                    lastError = ex;
                }
            }
            if (lastError != null)
            {
                throw lastError;
            }
        }
    }

    /// <summary>
    /// Sends user states to other sites. Local state changes are collected by AddStatus (the
    /// latest per user) and sent by one delayed action to all nearby sites.
    /// </summary>
    internal class SendIntersiteStatusActionWCF : IntersiteActionWCF
    {
        private static readonly object ms_Sync = new object();
        private static readonly Dictionary<QualilifiedEntityID, TRichUserStatus> ms_Pending = new Dictionary<QualilifiedEntityID, TRichUserStatus>();
        private static bool ms_bQueued;

        private readonly int m_iPortID;
        private TRichUserStatus[] m_aStatus;

        /// <summary>Port 0 sends to all nearby sites; a null list sends the collected changes.</summary>
        public SendIntersiteStatusActionWCF(int iPortID, TRichUserStatus[] aStatus)
        {
            m_iPortID = iPortID;
            m_aStatus = aStatus;
        }

        internal static void AddStatus(QualilifiedEntityID cEntityID, TRichUserStatus tStatus)
        {
            lock (ms_Sync)
            {
                ms_Pending[cEntityID] = tStatus;
                if (!ms_bQueued)
                {
                    ms_bQueued = true;
                    SyncMessageManager.AddActionWithDelay(new SendIntersiteStatusActionWCF(0, null));
                }
            }
        }

        internal override void PerformAction()
        {
            if (m_aStatus == null)
            {
                lock (ms_Sync)
                {
                    m_aStatus = ms_Pending.Values.ToArray();
                    ms_Pending.Clear();
                    ms_bQueued = false;
                }
            }
            if (m_aStatus.Length == 0)
            {
                return;
            }
            SendToPorts(m_iPortID, trunk => trunk.bUseForPresenceData, (facade, sTrunkName) => facade.IntersiteUserStatus2(LocalSiteHistory, sTrunkName, m_aStatus));
            if (PresenceManager.ms_IntersiteNotifiesPerSecond != null)
                PresenceManager.ms_IntersiteNotifiesPerSecond.IncrementBy(m_aStatus.Length);
        }
    }

    /// <summary>Sends avatar bitmaps to all nearby sites whose trunk carries bitmap updates.</summary>
    internal class SendIntersiteBitmapActionWCF : IntersiteActionWCF
    {
        private readonly TAvatarBitmap[] m_aBitmaps;

        public SendIntersiteBitmapActionWCF(TAvatarBitmap[] aBitmaps)
        {
            m_aBitmaps = aBitmaps;
        }

        internal override void PerformAction()
        {
            SendToPorts(0, trunk => trunk.bUseUpdateBitmaps, (facade, sTrunkName) => facade.IntersiteAvatarBitmaps(LocalSiteHistory, sTrunkName, m_aBitmaps));
        }
    }

    /// <summary>Sends a sync message of the data store to one receiving site.</summary>
    internal class BroadcastSyncMessageActionWCF : IntersiteActionWCF
    {
        private readonly TSyncMessageReceiver m_cReceiver;
        private readonly string m_sMessage;

        public BroadcastSyncMessageActionWCF(TSyncMessageReceiver cReceiver, string sMessage)
        {
            m_cReceiver = cReceiver;
            m_sMessage = sMessage;
        }

        internal override void PerformAction()
        {
            string sTrunkName = TrunkDeviceManager.GetTrunk(m_cReceiver.iPortID)?.sName ?? string.Empty;
            Send(new[] { m_cReceiver.CallbackIpAddress, m_cReceiver.sRemoteServer, m_cReceiver.sRemoteStandbyServer }, facade => facade.IntersiteSyncMessage(sTrunkName, m_sMessage));
        }
    }
}
