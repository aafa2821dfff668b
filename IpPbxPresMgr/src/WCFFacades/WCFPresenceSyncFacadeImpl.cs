/*
 * Entry points that other sites' presence managers call over WCF. Sync and avatar messages are
 * passed on through CallCDS, which opens one data store client per call, traces any failure and
 * turns it into a FaultException for the caller. The sending trunk is identified by its port id
 * from TrunkDeviceManager, and sync messages also carry the caller's remote address. User states
 * are queued per presentity as a SetExternalUserStateAction; plain states are first widened to the
 * rich form.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.PresentityManagement.ActionItems;
using IpPbxPresMgr.SyncManagement;
using IpPbxPresMgr.WCFPresMgrFacade;
using IpPbxPresMgr.WCFPresenceSyncFacade;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.WCFFacades
{
    /// <summary>
    /// The presence sync facade that the presence managers of other sites call: sync messages and
    /// avatar bitmaps go on to the local data store (with the port of the trunk they came over),
    /// user states go to the presentities of the sending site.
    /// </summary>
    [ServiceBehavior(MaxItemsInObjectGraph = int.MaxValue)]
    public class WCFPresenceSyncFacadeImpl : IWCFPresenceSyncFacade
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_ROUTING, typeof(WCFPresenceSyncFacadeImpl));

        public void IntersiteSyncMessage(string sTrunkName, string sSyncMessage)
        {
            // A null message throws here, before any data store call is made.
            ClassTrace.TraceInfo("IntersiteSyncMessage", "({0}, length: {1})", sTrunkName, sSyncMessage.Length);
            // The lambda runs synchronously inside CallCDS, still on the service thread, so
            // GetCallerAddress sees this request's OperationContext.
            CallCDS("IntersiteSyncMessage", client => client.ReceiveSyncMessage(GetPortID(sTrunkName), sSyncMessage, GetCallerAddress()));
        }

        public void IntersiteAvatarBitmaps(Guid[] SiteHistory, string sTrunkName, TAvatarBitmap[] bitmaps)
        {
            ClassTrace.TraceInfo("IntersiteAvatarBitmaps", "({0}, {1} bitmaps)", sTrunkName, bitmaps.Length);
            CallCDS("IntersiteAvatarBitmaps", client => client.ReceiveAvatarBitmapsMessage(GetPortID(sTrunkName), bitmaps));
        }

        public void IntersiteUserStatus(Guid[] SiteHistory, string sTrunkName, TUserStatus[] aUserStatus)
        {
            // Each plain state is copied into a rich one with only site, user, status, time and
            // away text set; the other rich fields keep their defaults.
            IntersiteUserStatus2(SiteHistory, sTrunkName, aUserStatus.Select(x => new TRichUserStatus
            {
                gSiteID = x.gSiteID,
                iUserID = x.iUserID,
                eStatus = x.eStatus,
                cDateTime = x.cDateTime,
                sAwayText = x.sAwayText
            }).ToArray());
        }

        /// <summary>
        /// States of this site's own users, and messages that already passed this site, are
        /// ignored. A state of an unknown user is traced and skipped.
        /// </summary>
        public void IntersiteUserStatus2(Guid[] SiteHistory, string sTrunkName, TRichUserStatus[] aUserStatus)
        {
            ClassTrace.TraceInfo("IntersiteUserStatus2", "({0}, {1} states)", sTrunkName, aUserStatus.Length);
            PresenceManager cPresMgr = PresenceManager.GetPresentitiyManager();
            // The history holds guids, so the numeric id of the local site manager is first turned
            // into one through SipRealmList.
            Guid gLocalSiteID = SipRealmList.GetGuidSiteID(PresentitiySiteManager.LocalPresentitySiteManager.iSiteID);
            // A null history skips this check; if the local guid is found, the whole batch is
            // dropped, not just some of its states.
            if (SiteHistory != null && SiteHistory.Contains(gLocalSiteID))
            {
                ClassTrace.TraceInfo("IntersiteUserStatus2", "Skipped, message passed this site before");
                return;
            }
            // States whose site is the local one are filtered out before any lookup.
            foreach (TRichUserStatus tStatus in aUserStatus.Where(x => x.gSiteID != gLocalSiteID))
            {
                try
                {
                    // An ArgumentException from looking up or queuing one state is traced and the
                    // loop goes on with the next state; any other exception ends the loop and
                    // reaches the caller.
                    PresentitiyContext cContext = cPresMgr.GetPresentityContext(tStatus.gSiteID, tStatus.iUserID);
                    // The state is queued on the site manager, not applied here, so this call can
                    // return before the presentity changes.
                    cContext.PresentitiySiteManager.AddAction(new SetExternalUserStateAction(cContext, tStatus));
                    if (PresenceManager.ms_IntersiteNotifiesPerSecond != null)
                        PresenceManager.ms_IntersiteNotifiesPerSecond.Increment();
                }
                catch (ArgumentException e)
                {
                    ClassTrace.TraceWarning("IntersiteUserStatus2", "User {0} of site {1}: {2}", tStatus.iUserID, tStatus.gSiteID, e.Message);
                }
            }
        }

        public System.Version GetPresMgrVersion(out System.Version cFileVersion)
        {
            cFileVersion = new System.Version(FileVersionInfo.GetVersionInfo(typeof(WCFPresenceSyncFacadeImpl).Assembly.Location).FileVersion ?? "0.0.0.0");
            return typeof(WCFPresenceSyncFacadeImpl).Assembly.GetName().Version;
        }

        /// <summary>Port of the trunk with that name; 0 if no trunk has it.</summary>
        private static int GetPortID(string sTrunkName)
        {
            return TrunkDeviceManager.GetTrunk(sTrunkName)?.iPortID ?? 0;
        }

        /// <summary>The address the calling site's request came from.</summary>
        private static string GetCallerAddress()
        {
            // Without a current operation context, or when the property is not a
            // RemoteEndpointMessageProperty, an empty string is returned.
            RemoteEndpointMessageProperty remote = OperationContext.Current?.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            return remote?.Address ?? string.Empty;
        }

        private static void CallCDS(string sMethod, Action<WCFPresenceManagerFacadeClient> call)
        {
            try
            {
                // Disposing closes the client, so an exception thrown then, or by the call itself,
                // reaches the same handler.
                using (WCFPresenceManagerFacadeClient client = ConnectionFactory.GetPresencePresMgrFacadeFromCDS())
                {
                    call(client);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(sMethod, "Failed with {0}", e.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceException(e, true);
                // Only the message reaches the remote caller; the full exception is traced only
                // when the switch is verbose.
                throw new FaultException(e.Message);
            }
        }
    }
}
