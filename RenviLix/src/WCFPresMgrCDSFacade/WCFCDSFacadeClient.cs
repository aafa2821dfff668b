/*
 * Implements the presence manager's facade contract as a WCF client whose methods each forward to
 * the channel unchanged. Before ClientBase is built, the constructor passes the binding and
 * address through two static helpers. Only on Mono and only with a named-pipe binding, these swap
 * in an equivalent net.tcp binding and a matching tcp address; otherwise both pass through as
 * given. Both helpers call UseTcp with the same binding, so the binding and the address always
 * agree on the transport.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RenviLix.WCFPresMgrCDSFacade
{
    /// <summary>
    /// Client of the presence manager's CDS facade (017 WCFCDSFacadeImpl). The callers address it over a
    /// named pipe; Mono's named-pipe clients can't connect, so there the same contract is used over net.tcp
    /// at the address the presence manager serves it (WCFHosting): net.tcp://{WCFHostingMachineName or
    /// localhost}:{WCFHostingTcpPort.{service} or 9093}/{hosting name}/{service}, or the setting
    /// WCFCDSFacadeTcpAddress.
    /// </summary>
    public class WCFCDSFacadeClient : ClientBase<IWCFCDSFacade>, IWCFCDSFacade
    {
        public WCFCDSFacadeClient(Binding binding, EndpointAddress remoteAddress)
            : base(MonoBinding(binding), MonoAddress(binding, remoteAddress))
        {
        }

        /// <summary>
        /// Mono is recognised by the Mono.Runtime type, which only that runtime defines; any
        /// binding other than a named pipe is never replaced.
        /// </summary>
        private static bool UseTcp(Binding binding) => binding is NetNamedPipeBinding && Type.GetType("Mono.Runtime") != null;

        private static Binding MonoBinding(Binding binding)
        {
            if (!UseTcp(binding))
            {
                return binding;
            }
            // Only the pipe's message size and string length limits are carried over, so messages
            // the pipe accepted aren't rejected by tcp defaults; the tcp binding runs without
            // security.
            var pipe = (NetNamedPipeBinding)binding;
            var tcp = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = pipe.MaxReceivedMessageSize };
            tcp.ReaderQuotas.MaxStringContentLength = pipe.ReaderQuotas.MaxStringContentLength;
            // Mono's transaction flow channel factory leaves a transaction of its own as the calling thread's ambient
            // one (the sync manager's worker: its next database write would enlist in it and keep the database
            // locked); no transaction flows to the presence manager.
            BindingElementCollection elements = tcp.CreateBindingElements();
            // The custom binding is built from the tcp elements minus the transaction-flow one, so
            // the rest of the tcp stack stays as configured above.
            elements.Remove<TransactionFlowBindingElement>();
            return new CustomBinding(elements);
        }

        private static EndpointAddress MonoAddress(Binding binding, EndpointAddress remoteAddress)
        {
            if (!UseTcp(binding))
            {
                return remoteAddress;
            }
            // An explicit WCFCDSFacadeTcpAddress setting overrides everything derived below; an
            // empty value counts as unset.
            string configured = ConfigurationManager.AppSettings["WCFCDSFacadeTcpAddress"];
            if (!string.IsNullOrEmpty(configured))
            {
                return new EndpointAddress(configured);
            }
            string path = remoteAddress.Uri.AbsolutePath;
            string service = path.Substring(path.LastIndexOf('/') + 1);
            string machine = ConfigurationManager.AppSettings["WCFHostingMachineName"] ?? "localhost";
            // The port setting is looked up under the service name, so each service can be given
            // its own port; only a missing setting falls back to 9093.
            string port = ConfigurationManager.AppSettings["WCFHostingTcpPort." + service] ?? "9093";
            return new EndpointAddress(string.Format("net.tcp://{0}:{1}{2}", machine, port, path));
        }

        /// <summary>
        /// This and every method below pass their arguments to the channel as given. ClientBase
        /// opens the channel on the first call, and faults or communication errors reach the caller
        /// as thrown.
        /// </summary>
        public void BroadcastSyncMessage(IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TSyncMessageReceiver[] aReceivers, string msg) => Channel.BroadcastSyncMessage(aReceivers, msg);

        public void UpdateRoutingConfig(IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting[] acRoutings) => Channel.UpdateRoutingConfig(acRoutings);

        public void SendAllUserIntersiteStatusOnAllTrunks() => Channel.SendAllUserIntersiteStatusOnAllTrunks();

        public void SendUserBitmapsOnTrunks(IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TAvatarBitmap[] bitmaps) => Channel.SendUserBitmapsOnTrunks(bitmaps);

        public void SetRichStatus(int iUserID, bool bIsAway, bool bDoNotDisturb, string sAwayText, DateTime dAwayExpirationDate, string sAppointmentText, DateTime dAppointmentExpirationDate, bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText)
            => Channel.SetRichStatus(iUserID, bIsAway, bDoNotDisturb, sAwayText, dAwayExpirationDate, sAppointmentText, dAppointmentExpirationDate, bShowMeAwayByFederatedAppointment, bShowFederatedAppointmentAsAwayText);

        public void SetAppointments(int iUserID, bool processBusyInfo, IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.TAppointment[] newAppointments, int[] removedAppointments)
            => Channel.SetAppointments(iUserID, processBusyInfo, newAppointments, removedAppointments);

        public void SetDetectedAwayStatus(int iUserID, string sDeviceSessionID, bool bIsAway) => Channel.SetDetectedAwayStatus(iUserID, sDeviceSessionID, bIsAway);

        public void RegisterMobileDevice(int userID, string deviceName, string deviceSessionId, string ipAddress, string privateIPAddress, long loginTime, string version, string language, string os, string osVersion)
            => Channel.RegisterMobileDevice(userID, deviceName, deviceSessionId, ipAddress, privateIPAddress, loginTime, version, language, os, osVersion);

        public void UnregisterMobileDevice(int userId, string deviceSessionId) => Channel.UnregisterMobileDevice(userId, deviceSessionId);

        public void UnregisterAllMobileDevices(int userId) => Channel.UnregisterAllMobileDevices(userId);

        public void ReloadUserAndTrunks() => Channel.ReloadUserAndTrunks();

        public void UpdateUserGroupSignallingConfig(IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration cConfig) => Channel.UpdateUserGroupSignallingConfig(cConfig);

        public void AddOrUpdateSingleUser(IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TUser user) => Channel.AddOrUpdateSingleUser(user);

        /// <summary>
        /// The one call here that returns a value: whatever the presence manager answers for the
        /// site and user.
        /// </summary>
        public bool PresentityExits(int siteId, int userId) => Channel.PresentityExits(siteId, userId);

        public void SetNumberAvailableStatus(int iUserID, string sDeviceSessionID, IpPbxCDSSharedServiceLib.CDS.DataContracts.TNumberStatus[] acNumbers, bool bResetAllOldStatusInformation, int iSecondsToLife)
            => Channel.SetNumberAvailableStatus(iUserID, sDeviceSessionID, acNumbers, bResetAllOldStatusInformation, iSecondsToLife);

        public void SetDeviceStateAvailable(int iUserID, string sSessionID, bool bAvailable) => Channel.SetDeviceStateAvailable(iUserID, sSessionID, bAvailable);

        public void SetBusyLineInfo(int iUserID, string sDeviceSessionID, bool value) => Channel.SetBusyLineInfo(iUserID, sDeviceSessionID, value);

        public void UpdateTrunkConfig(IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TTrunk[] aTrunks) => Channel.UpdateTrunkConfig(aTrunks);

        public void UpdateSingleUserConfig(IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID cEntityID, int eLoginDeviceType, bool bFwdToVoiceMail, bool bFwdToNum, string sFwdNum)
            => Channel.UpdateSingleUserConfig(cEntityID, eLoginDeviceType, bFwdToVoiceMail, bFwdToNum, sFwdNum);

        public void AddRegLessPublication(IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication publication) => Channel.AddRegLessPublication(publication);

        public void AddRegLessPublications(IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication[] publications) => Channel.AddRegLessPublications(publications);
    }
}
