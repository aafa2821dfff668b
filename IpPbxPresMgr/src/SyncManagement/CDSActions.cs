/*
 * Makes single calls to the data store's presence manager facade as queued sync actions. Each
 * action stores its arguments when it is built. PerformAction opens a fresh client from
 * ConnectionFactory and lets the subclass make its one call. It then closes the client, or aborts
 * it and rethrows on failure. Phonebook status changes are batched: the static Enqueue methods add
 * entries to shared lists under one lock and schedule at most one delayed action through
 * SyncMessageManager, and that action's Call takes and clears both lists and sends them in one
 * SetMultiplePhonebookStatus request.
 */
using System.Collections.Generic;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.WCFPresMgrFacade;

namespace IpPbxPresMgr.SyncManagement
{
    /// <summary>An action that makes one call to the data store's presence manager facade.</summary>
    internal abstract class CDSAction : SyncAction
    {
        /// <summary>
        /// Close runs only after Call has returned. On any exception the client is aborted instead,
        /// since closing a faulted WCF channel throws again, and the bare throw passes the original
        /// exception and stack trace to whoever runs the action.
        /// </summary>
        internal override void PerformAction()
        {
            WCFPresenceManagerFacadeClient client = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
            try
            {
                Call(client);
                client.Close();
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        protected abstract void Call(WCFPresenceManagerFacadeClient client);
    }

    internal class AddUserDeviceToCDSAction : CDSAction
    {
        private readonly string m_sDeviceSessionID;
        private readonly TUserDevice m_tUserDevice;

        public AddUserDeviceToCDSAction(string sDeviceSessionID, TUserDevice tUserDevice)
        {
            m_sDeviceSessionID = sDeviceSessionID;
            m_tUserDevice = tUserDevice;
        }

        protected override void Call(WCFPresenceManagerFacadeClient client) => client.AddUserDevice(m_sDeviceSessionID, m_tUserDevice);
    }

    internal class RemoveUserDeviceToFromCDSAction : CDSAction
    {
        private readonly int m_iUserID;
        private readonly string m_sDeviceSessionID;
        private readonly string m_sIpAddress;

        public RemoveUserDeviceToFromCDSAction(int iUserID, string sDeviceSessionID, string sIpAddress)
        {
            m_iUserID = iUserID;
            m_sDeviceSessionID = sDeviceSessionID;
            m_sIpAddress = sIpAddress;
        }

        /// <summary>
        /// The facade takes the IP address before the session id, so the fields are passed in that
        /// order, not in the constructor's order.
        /// </summary>
        protected override void Call(WCFPresenceManagerFacadeClient client) => client.RemoveUserDevice(m_iUserID, m_sIpAddress, m_sDeviceSessionID);
    }

    internal class AddTrunkDeviceToCDSAction : CDSAction
    {
        private readonly string m_sDeviceSessionID;
        private readonly TTrunkDevice m_tTrunkDevice;

        public AddTrunkDeviceToCDSAction(string sDeviceSessionID, TTrunkDevice tTrunkDevice)
        {
            m_sDeviceSessionID = sDeviceSessionID;
            m_tTrunkDevice = tTrunkDevice;
        }

        protected override void Call(WCFPresenceManagerFacadeClient client) => client.AddTrunkDevice(m_sDeviceSessionID, m_tTrunkDevice);
    }

    /// <summary>The trunk device is already gone locally, so its address is not known any more.</summary>
    internal class RemoveTrunkDeviceToFromCDSAction : CDSAction
    {
        private readonly int m_iTrunkID;
        private readonly string m_sDeviceSessionID;

        public RemoveTrunkDeviceToFromCDSAction(int iTrunkID, string sDeviceSessionID)
        {
            m_iTrunkID = iTrunkID;
            m_sDeviceSessionID = sDeviceSessionID;
        }

        /// <summary>
        /// The address argument is always empty here; the trunk id and the session id name the
        /// device.
        /// </summary>
        protected override void Call(WCFPresenceManagerFacadeClient client) => client.RemoveTrunkDevice(m_iTrunkID, string.Empty, m_sDeviceSessionID);
    }

    /// <summary>Tells the data store that this server became active (as master or standby) or inactive.</summary>
    internal class SetIFBStateAction : CDSAction
    {
        private readonly bool m_bIsMasterOrStandalone;
        private readonly bool m_bIsActive;

        public SetIFBStateAction(bool bIsMasterOrStandalone, bool bIsActive)
        {
            m_bIsMasterOrStandalone = bIsMasterOrStandalone;
            m_bIsActive = bIsActive;
        }

        protected override void Call(WCFPresenceManagerFacadeClient client)
        {
            // When active, the master-or-standalone flag goes to OnActivate; when inactive,
            // OnDeactivate is called and the flag is not sent.
            if (m_bIsActive)
                client.OnActivate(m_bIsMasterOrStandalone);
            else
                client.OnDeactivate();
        }
    }

    /// <summary>
    /// Sends the phonebook status changes of users to the data store. Changes are collected and
    /// one delayed action sends all that were collected until it runs, in their order.
    /// </summary>
    internal class NotifyPhonebookStateToCDSAction : CDSAction
    {
        /// <summary>
        /// Guards the two lists and ms_bQueued; every read and write of them happens inside a lock
        /// on this object.
        /// </summary>
        private static readonly object ms_Sync = new object();
        private static List<UserPhonebookStatus> ms_StatusList = new List<UserPhonebookStatus>();
        private static List<UserPhonebookRichStatus> ms_RichStatusList = new List<UserPhonebookRichStatus>();
        /// <summary>
        /// True from the moment a flush action is scheduled until that action takes the lists, so
        /// at most one such action is pending at a time.
        /// </summary>
        private static bool ms_bQueued;

        internal static void EnqueueUserStatus(int iSiteID, int iUserID, PhonebookStatus eOldStatus, PhonebookStatus eNewStatus)
        {
            lock (ms_Sync)
            {
                ms_StatusList.Add(new UserPhonebookStatus { iSiteID = iSiteID, iUserID = iUserID, eOldStatus = eOldStatus, eStatus = eNewStatus });
                Queue();
            }
        }

        /// <summary>
        /// Fields of busyInfo are read while the entry is built, so a null busyInfo throws inside
        /// the lock before anything is added or queued.
        /// </summary>
        internal static void EnqueueUserStatus(int iSiteID, int iUserID, PhonebookStatus eOldStatus, PhonebookStatus eNewStatus,
            string sAwayText, bool bFwdToVoiceMail, bool bFwdToNumber, string sFwdNumber, BusyInfoAppointmentList busyInfo)
        {
            lock (ms_Sync)
            {
                ms_RichStatusList.Add(new UserPhonebookRichStatus
                {
                    iSiteID = iSiteID,
                    iUserID = iUserID,
                    eOldStatus = eOldStatus,
                    eStatus = eNewStatus,
                    sAwayText = sAwayText,
                    bFwdToVoiceMail = bFwdToVoiceMail,
                    bFwdToNumber = bFwdToNumber,
                    sFwdNumber = sFwdNumber,
                    eCurrentBusyState = busyInfo.CurrentBusyInfo,
                    dCurrentBusyStateTill = busyInfo.CurrentBusyTill,
                    eNextBusyState = busyInfo.NextBusyInfo,
                    dNextBusyStateTill = busyInfo.NextBusyTill
                });
                Queue();
            }
        }

        /// <summary>
        /// Called only while ms_Sync is held. The rate counter counts every enqueued change, but a
        /// new delayed action is created only for the first change after the last flush: three
        /// changes before the action runs give one action that sends all three.
        /// </summary>
        private static void Queue()
        {
            if (PresenceManager.ms_NotifyPhonebookStatePerSecond != null)
                PresenceManager.ms_NotifyPhonebookStatePerSecond.Increment();
            if (!ms_bQueued)
            {
                ms_bQueued = true;
                SyncMessageManager.AddActionWithDelay(new NotifyPhonebookStateToCDSAction());
            }
        }

        protected override void Call(WCFPresenceManagerFacadeClient client)
        {
            UserPhonebookStatus[] aStatus;
            UserPhonebookRichStatus[] aRichStatus;
            // Copying, clearing and resetting the flag happen together under the lock, so a change
            // enqueued during the remote call lands in the empty lists and schedules a new action
            // instead of being sent twice.
            lock (ms_Sync)
            {
                aStatus = ms_StatusList.ToArray();
                aRichStatus = ms_RichStatusList.ToArray();
                ms_StatusList.Clear();
                ms_RichStatusList.Clear();
                ms_bQueued = false;
            }
            // The remote call runs outside the lock, so enqueuing threads are not blocked while it
            // is in flight; either array may be empty.
            client.SetMultiplePhonebookStatus(aStatus, aRichStatus);
        }
    }
}
