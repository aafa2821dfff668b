/*
 * Keeps the presence state of one user on one site and turns it into a rich user state and a
 * phonebook status. The state covers registered devices, manual away and do-not-disturb flags with
 * an expiry, appointment text, calendar appointments and subscriptions; for users of other sites
 * it also holds the last external status received. Setter methods ending in Sync update fields and
 * queue a NotifyAction on the owning PresentitiySiteManager. NotifySync then expires timed
 * settings, derives the state from devices and appointments, and pushes the result to
 * subscriptions, to other sites and to CDS. Two flags tie these methods together: m_bNotifyQueued
 * suppresses duplicate notifications until NotifySync clears it, and
 * m_bRichPresenceDataIsDirtyForPhoneBook makes the next phonebook update carry away text and
 * forwarding data. The PresentitiySiteManager property must be assigned before any method that
 * queues actions, because those methods use it without a null check.
 */
using IpPbxCDSSharedLib.CommonModules;
using IpPbxCDSSharedLib.Constants;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.CommonModules.Service;
using IpPbxCDSSharedServiceLib.Interfaces.CDS;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxDataAccessLayer;
using IpPbxPresMgr.PresentityManagement.ActionItems;
using IpPbxPresMgr.SyncManagement;
using IpPbxPresMgrSubs;
using IpPbxServiceLib;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace IpPbxPresMgr.PresentityManagement
{
    internal class PresentitiyContext
    {
        /// <summary>
        /// Static, so every context shares it; the nested ExternalUserStatus.SetStatus writes
        /// through it too.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo((TraceModules)TraceModuleSFR.PresentityContext, typeof(PresentitiyContext));

        private PresentitiySiteManager m_PresentitySiteManager;
        /// <summary>
        /// Starts empty. ProcessBusyInfo replaces it only on a call made with infoOnly false that
        /// finds a different list. Every full phonebook update and ResendUserStatus sends it to
        /// CDS.
        /// </summary>
        private BusyInfoAppointmentList m_BusyInfoAppointmentList = new BusyInfoAppointmentList();
        private int m_iSiteID;
        private int m_UserID;
        private string m_Name;
        private LoginDeviceType m_eLoginDeviceType;
        /// <summary>
        /// Holds the lower-cased numbers set by SetAddressNumbers. That method swaps in a new list
        /// instead of editing this one in place.
        /// </summary>
        private List<string> m_AddressNumbers;

        private SubscriptionList m_Subscriptions;
        /// <summary>
        /// Calendar entries keyed by their Id. SetAppointmentsSync upserts and deletes entries by
        /// that key, and clears them all when busy info processing is off.
        /// </summary>
        private Dictionary<int, TAppointment> m_Appointments;
        /// <summary>
        /// The appointment that last made the user away. InAppointment compares against it to
        /// report appointmentChanged, and resets it to null when nothing busy is ongoing.
        /// </summary>
        private TAppointment m_CurrentAppointment;
        /// <summary>
        /// When false, ProcessBusyInfo builds an empty busy list and SetAppointmentsSync empties
        /// m_Appointments.
        /// </summary>
        private bool m_ProcessBusyInfo;

        private bool m_bDoNotDisturb;
        private bool m_bIsAway;
        /// <summary>
        /// DateTime.MaxValue means the away or DND flags never expire. Away and DND share this
        /// single expiry.
        /// </summary>
        private DateTime m_dAwayExpirationDate = DateTime.MaxValue;
        /// <summary>
        /// DateTime.MinValue means no appointment text is active. NotifySync tells an expired text
        /// apart from "never set" by comparing against this value.
        /// </summary>
        private DateTime m_dAppointmentExpirationDate = DateTime.MinValue;
        /// <summary>
        /// Taken by GetAwayText, AddInterSiteStatusToListSync, SetAwayStatusSync and the
        /// status-building block of NotifySync, so that text and appointment expiry are read and
        /// written together.
        /// </summary>
        private object m_oLockAwayText = new object();
        private string m_sAwayText = string.Empty;
        private string m_sAppointmentText = string.Empty;
        private bool m_bShowMeAwayByFederatedAppointment = true;
        private bool m_bShowFederatedAppointmentAsAwayText = true;

        /// <summary>
        /// Set whenever away text, appointment data or forwarding settings change. While it is set,
        /// NotifySync broadcasts the rich status even if the state is unchanged, and sends the full
        /// phonebook payload. Only that full send clears it.
        /// </summary>
        private bool m_bRichPresenceDataIsDirtyForPhoneBook;

        /// <summary>
        /// Setters that check this flag skip queuing a second notify while one is pending.
        /// NotifySync resets it as soon as it starts.
        /// </summary>
        private bool m_bNotifyQueued;

        private bool m_bFwdToVoicemail;
        private bool m_bFwdToNumber;
        private string m_sFwdNumber;

        /// <summary>
        /// Set by the "reset" request in SetDetectedAwayStatusSync. It makes the next per-device
        /// away report queue a notify even when that device's away value did not change.
        /// </summary>
        private bool m_bDetectedAwayStateResetDone;
        /// <summary>
        /// Keyed by device session id, compared case-insensitively (see the constructor).
        /// </summary>
        private Dictionary<string, UserDevice> m_UserDevices;
        /// <summary>
        /// A snapshot refreshed only in NotifySync. GetBusyStatus and IsDeviceInStateAvailable read
        /// it, so it can lag behind SetDeviceStateAvailableSync until the queued notify runs.
        /// </summary>
        private List<string> m_UserDevicesNotInStateAvailable;

        /// <summary>
        /// The phonebook status last sent to CDS. It is passed as the "old" status in the next
        /// update.
        /// </summary>
        private PhonebookStatus m_LastPhonebookStatus;
        /// <summary>
        /// Used only for contexts whose site is not the local one. ExternalUserStatus.SetStatus
        /// keeps the entry with the newest status date.
        /// </summary>
        private ExternalUserStatus m_cExternalUserStatus;

        /// <summary>
        /// Per-number status aggregated over available devices. CreateNewNumberStatusList replaces
        /// the whole dictionary rather than editing it.
        /// </summary>
        private Dictionary<string, ENumberStatus> m_NumberStatusList;
        /// <summary>
        /// The rich state last broadcast. NotifySync compares against it to decide whether to send
        /// the status to other sites.
        /// </summary>
        private RichUserState m_LastUserStatus;
        /// <summary>
        /// The same state computed with ringing calls taken into account. NotifySync recomputes it
        /// on every local run.
        /// </summary>
        private RichUserState m_LastUserStatusInclAlerting;

        internal RichUserState LastUserStatus => m_LastUserStatus;
        internal RichUserState LastUserStatusInclAlerting => m_LastUserStatusInclAlerting;

        private bool m_bRemoved;
        /// <summary>
        /// A scratch list reused by RemoveInvalidSubscriptionsSync. It is emptied at both the start
        /// and the end of that method.
        /// </summary>
        private List<Subscription> m_RemovedSubscriptions;

        /// <summary>
        /// Copied from the broadcast status object in NotifySync, and reported by
        /// AddInterSiteStatusToListSync for local users.
        /// </summary>
        private DateTime m_dLastUserStatusChange = DateTime.MinValue;
        ///////////////////////////////////////////////////////////////////////
        // Presentity relevant informations
        ///////////////////////////////////////////////////////////////////////
        public PresentitiyContext (
            int iSiteID, 
            int UserID, 
            string Name, 
            LoginDeviceType eLoginDeviceType, 
            string sAwayText,
            bool bFwdToVoicemail,
            bool bFwdToNumber,
            string sFwdNumber,
            bool bIsAway,
            bool bDoNotDisturb,
            DateTime dAwayExpirationDate,
            string sAppointmentText,
            DateTime dAppointmentExpirationDate,
            bool processBusyInfo,
            List<TAppointment> appointments,
            bool bShowMeAwayByFederatedAppointment,
            bool bShowFederatedAppointmentAsAwayText)
        {
            // Traces the constructor arguments and each appointment before any state is set up.
            ClassTrace.TraceVerbose("PresentitiyContext", "SiteId: {0}, User: {1} ({2}), Away: {3}, DND: {4}, AwayExpDate: {5}, AppointmentExpDate: {6}, AppointmentListLength: {7}, showFedAway {8}, showFedAwayText: {9})",
                iSiteID, Name, UserID, bIsAway, bDoNotDisturb,
                dAwayExpirationDate.Ticks,
                dAppointmentExpirationDate.Ticks,
                appointments?.Count,
                bShowMeAwayByFederatedAppointment,
                bShowFederatedAppointmentAsAwayText);

            appointments?.ForEach(x => { ClassTrace.TraceVerbose("PresentitiyContext", $"Appointment: {x.Header} from {x.StartTime} to {x.EndTime}"); });

            m_bRemoved = false;

            m_AddressNumbers = new List<string>(10);
            m_iSiteID = iSiteID;
            m_UserID = UserID;
            m_Name = Name;
            m_eLoginDeviceType = eLoginDeviceType;

            m_Subscriptions = new SubscriptionList();
            PublicationList = new PublicationList();

            m_bNotifyQueued = false;

            m_UserDevices = new Dictionary<string, UserDevice>(4, StringComparer.InvariantCultureIgnoreCase);
            m_UserDevicesNotInStateAvailable = new List<string>();


            m_LastPhonebookStatus = PhonebookStatus.Undefined;
            m_cExternalUserStatus = new ExternalUserStatus();

            m_RemovedSubscriptions = new List<Subscription>(4);

            m_LastUserStatus = RichUserState.RichUserState_NA;
            m_LastUserStatusInclAlerting = RichUserState.RichUserState_NA;

            m_sAwayText = sAwayText ?? string.Empty;
            m_bFwdToVoicemail = bFwdToVoicemail;
            m_bFwdToNumber = bFwdToNumber;
            m_sFwdNumber = sFwdNumber;

            // Away and DND are accepted only when their shared expiry lies in the future. For
            // example, bIsAway true with an expiry one hour in the past leaves m_bIsAway false and
            // the expiry at MaxValue.
            m_bIsAway = false;
            m_bDoNotDisturb = false;
            m_dAwayExpirationDate = DateTime.MaxValue;
            m_dAppointmentExpirationDate = DateTime.MinValue;

            // ToDictionary throws ArgumentException if two appointments carry the same Id.
            m_Appointments = appointments.ToDictionary(x => x.Id);
            m_ProcessBusyInfo = processBusyInfo;
            m_bShowMeAwayByFederatedAppointment = bShowMeAwayByFederatedAppointment;
            m_bShowFederatedAppointmentAsAwayText = bShowFederatedAppointmentAsAwayText;

            if (bIsAway && dAwayExpirationDate > DateTime.UtcNow)
            {
                m_bIsAway = true;
                m_dAwayExpirationDate = dAwayExpirationDate;
            }
            if (bDoNotDisturb && dAwayExpirationDate > DateTime.UtcNow)
            {
                m_bDoNotDisturb = true;
                m_dAwayExpirationDate = dAwayExpirationDate;
            }

            // An appointment text whose expiry has already passed is dropped. The text then stays
            // empty and the expiry stays MinValue.
            if(dAppointmentExpirationDate > DateTime.UtcNow)
            {
                m_sAppointmentText = sAppointmentText;
                m_dAppointmentExpirationDate = dAppointmentExpirationDate;
            }
            

            m_NumberStatusList = new Dictionary<string, ENumberStatus>();

            // Called with infoOnly false, so it stores the current appointment and the busy list.
            // The first NotifySync then reports a calendar change only if something actually
            // differs.
            InAppointment(out string _, out ShowAs _, out bool _, infoOnly: false);

            // Marked dirty so that the first phonebook update carries the full away text and
            // forwarding data.
            m_bRichPresenceDataIsDirtyForPhoneBook = true;

            TraceFederatedPresenceInfo("PresentitiyContext");
        }

        /// <summary>
        /// After this call, SubscribeSync, NotifySync, PublicateSync and most setter methods return
        /// early without touching state.
        /// </summary>
        internal void MarkRemoved()
        {
            m_bRemoved = true;
        }

        /// <summary>
        /// Dereferences the site manager, so reading this before PresentitiySiteManager is set
        /// throws NullReferenceException.
        /// </summary>
        internal PresenceManager PresentitiyManager => m_PresentitySiteManager.PresenceManager;

        internal PresentitiySiteManager PresentitiySiteManager
        {
            get => m_PresentitySiteManager;
            // Assigning the manager is the first point where a local context can schedule its
            // away/DND expiry trigger and its next appointment trigger. CreateSyncTriggers refuses
            // to run while the manager is null.
            set
            {
                m_PresentitySiteManager = value;
                if (IsLocalPresentitiy)
                {
                    CreateSyncTriggers();
                    CreateAppointmentTriggers();
                }
            }
        }

        /// <summary>
        /// The name is always taken over without queuing a notify. A change of login device type
        /// queues a notify but does not dirty the phonebook data. Forwarding changes do both. Any
        /// change queues a delayed notify.
        /// </summary>
        internal void UpdateConfigData(string Name, LoginDeviceType eDeviceType, bool bFwdToVoiceMail, bool bFwdToNumber, string sFwdNum)
        {
            ClassTrace.TraceInfo("UpdateConfigData", "({0},{1},{2},{3},{4})", Name, (int)eDeviceType, bFwdToVoiceMail, bFwdToNumber, sFwdNum);

            bool bChanged = false;
            m_Name = Name;
            if (m_eLoginDeviceType != eDeviceType)
            {
                m_eLoginDeviceType = eDeviceType;
                bChanged = true;
            }

            if (m_bFwdToNumber != bFwdToNumber)
            {
                m_bFwdToNumber = bFwdToNumber;
                m_bRichPresenceDataIsDirtyForPhoneBook = true;
                bChanged = true;
            }

            if (m_bFwdToVoicemail != bFwdToVoiceMail)
            {
                m_bFwdToVoicemail = bFwdToVoiceMail;
                m_bRichPresenceDataIsDirtyForPhoneBook = true;
                bChanged = true;
            }

            if (!m_sFwdNumber.Equals(sFwdNum))
            {
                m_sFwdNumber = sFwdNum;
                m_bRichPresenceDataIsDirtyForPhoneBook = true;
                bChanged = true;
            }

            if (bChanged)
            {
                EnqueueNotify(true);
            }
        }

        /// <summary>
        /// A context is local when its site manager's site id equals that of the local site
        /// manager. Both managers must already be set.
        /// </summary>
        internal bool IsLocalPresentitiy
        {
            get
            {
                if (PresentitiySiteManager.LocalPresentitySiteManager.iSiteID == this.PresentitiySiteManager.iSiteID)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Numbers are stored in lower case. For example, "Abc12" becomes "abc12". They are
        /// registered with PresenceManager only when the site manager and its PresenceManager
        /// exist, but the local list is updated in either case.
        /// </summary>
        internal void SetAddressNumbers(List<string> addressNumbers)
        {
           
            List<string> lowerCaseAdressNumbers = new List<string>(addressNumbers.Count);
            foreach (string number in addressNumbers)
            {
                lowerCaseAdressNumbers.Add(number.ToLowerInvariant());
            }

            if ((null != m_PresentitySiteManager) && (null != m_PresentitySiteManager.PresenceManager))
            {
                m_PresentitySiteManager.PresenceManager.SetPresentityContextAdressNumbers(this, lowerCaseAdressNumbers);
            }

            // A list obtained earlier from CurrentAdressNumbers is this same object, so it is
            // emptied here. The field then receives a fresh copy.
            m_AddressNumbers.Clear();
            m_AddressNumbers = new List<string>(lowerCaseAdressNumbers);
        }

        internal List<string> CurrentAdressNumbers
        {
            get =>  m_AddressNumbers;
        }

        /// <summary>
        /// The duplicate check compares lower-cased values. A new number goes through
        /// SetAddressNumbers with a copied list, so the PresenceManager registration is refreshed
        /// together with the local list.
        /// </summary>
        internal void AddAddressNumber(string number)
        {
            if (m_AddressNumbers.Contains(number.ToLowerInvariant()) == false)
            {
                var newNumbers = new List<string>(m_AddressNumbers);
                newNumbers.Add(number.ToLowerInvariant());
                SetAddressNumbers(newNumbers);
            }
        }

        /// <summary>
        /// A device with an existing session id replaces the old entry. The delayed notify is
        /// queued only when no notify is pending and the caller did not ask to skip it. The
        /// aggregated number status is rebuilt, and the CDS action is queued even when the notify
        /// is skipped.
        /// </summary>
        internal void AddUserDeviceSync(string sDeviceSessionId, TUserDevice tUserDevice, bool skipNotify = false)
        {
            UserDevice cUserDevice = new UserDevice(sDeviceSessionId, tUserDevice);
            m_UserDevices[sDeviceSessionId] = cUserDevice;
            if (!skipNotify && !m_bNotifyQueued)
            {
                m_bNotifyQueued = true;
                EnqueueNotify(true);
            }
            PresentitiySiteManager.AddDeviceSync(sDeviceSessionId, m_UserID, cUserDevice);
            CreateNewNumberStatusList();

            SyncMessageManager.AddActionWithDelay(new AddUserDeviceToCDSAction(sDeviceSessionId, tUserDevice));
        }

        internal void RemoveAllMobileDevicesSync()
        {

            // The matching devices are copied into a list first. Removing entries from
            // m_UserDevices while enumerating it directly would throw InvalidOperationException.
            var deviceToRemove = m_UserDevices.Where(i => i.Value.DeviceType == DeviceType.MobileApplication).ToList();

            foreach(KeyValuePair<string, UserDevice> x in deviceToRemove)
            {
                string sDeviceSessionId = x.Key;
                string ap = x.Value.IpAddress;

                m_UserDevices.Remove(sDeviceSessionId);

                PresentitiySiteManager.RemoveDeviceSync(sDeviceSessionId);
                // The IP address is read before removal so that the CDS removal action can carry
                // it.
                SyncMessageManager.AddActionWithDelay(new RemoveUserDeviceToFromCDSAction(UserID, sDeviceSessionId, ap));
            }

            // Queues an immediate notify if none is pending, even when no mobile device was found.
            if (!m_bNotifyQueued)
            {
                m_bNotifyQueued = true;
                EnqueueNotify(false);
            }
            CreateNewNumberStatusList();
        }

        /// <summary>
        /// The IP address is read before removal. An unknown session id still triggers site-manager
        /// and CDS removal, with an empty IP address.
        /// </summary>
        internal void RemoveUserDeviceSync(string sDeviceSessionId, bool skipNotify = false)
        {
            string sIpAddress = string.Empty;
            if (m_UserDevices.ContainsKey(sDeviceSessionId))
            {
                sIpAddress = m_UserDevices[sDeviceSessionId].IpAddress;
            }
            m_UserDevices.Remove(sDeviceSessionId);
            PresentitiySiteManager.RemoveDeviceSync(sDeviceSessionId);
            if (!skipNotify && !m_bNotifyQueued)
            {
                m_bNotifyQueued = true;
                EnqueueNotify(false);
            }
            CreateNewNumberStatusList();

            SyncMessageManager.AddActionWithDelay(new RemoveUserDeviceToFromCDSAction(UserID, sDeviceSessionId, sIpAddress));
        }

        public string Name => m_Name;

        public int iSiteID => m_iSiteID;

        public Guid gSiteID => SipRealmList.GetGuidSiteID(m_iSiteID);

        internal QualilifiedEntityID GetEntityID()
        {
            return new QualilifiedEntityID(m_iSiteID, m_UserID, QualilifiedEntityType.QETUnknown);
        }

        public int UserID => m_UserID;

        public List<string> AdressList
        {
            get
            {
                List<string> list = new List<string>(m_AddressNumbers.Count + 4);
                list.Add(m_Name.ToLowerInvariant() + "@" + SipRealm);
                foreach (string lowerCaseNuber in m_AddressNumbers)
                {
                    list.Add(lowerCaseNuber.ToLowerInvariant() + "@" + SipRealm);
                }
                return list;
            }
        }


        /// <summary>
        /// Returns an empty string when the site is unknown or has no realm, and otherwise the
        /// realm in lower case.
        /// </summary>
        public string SipRealm
        {
            get
            {
                TPresenceConfiguration.TIpPbxSite site = SipRealmList.GetSite(m_iSiteID);
                if (null != site)
                {
                    if (null != site.sSipRealm)
                    {
                        return site.sSipRealm.ToLowerInvariant();
                    }
                }
                return string.Empty;
            }
        }
        
        /// <summary>
        /// bSignalAlertingState selects a CallbackOnBusySubscription instead of a
        /// SubscriptionForSimpleState. The object is returned at once, while adding it is left to
        /// the SubscribeAction queued with delay.
        /// </summary>
        public Subscription EnqueueSubscribe(ISubscription iSubscription, int iTimeOutInSeconds, QualilifiedEntityID SubscriberID, bool bSignalAlertingState)
        {
            Subscription cSubscription;
            if (!bSignalAlertingState)
            {
                cSubscription = new SubscriptionForSimpleState(this, iSubscription, iTimeOutInSeconds, SubscriberID);
            }
            else
            {
                cSubscription = new CallbackOnBusySubscription(this, iSubscription, iTimeOutInSeconds, SubscriberID);
            }
            PresentitiySiteManager.AddActionWithDelay(new SubscribeAction(this, cSubscription));
            return cSubscription;
        }

        /// <summary>
        /// The subscription counters move only when SubscriptionList.Add reports a new entry. A
        /// targeted notify is queued for the given subscription either way.
        /// </summary>
        internal void SubscribeSync(Subscription cSubscription)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SubscribeSync", "Skipped because context has been removed");
                return;
            }

            if (m_Subscriptions.Add(cSubscription))
            {
                if (null != PresenceManager.ms_SubsPerSecondsCounter)
                {
                    PresenceManager.ms_SubsPerSecondsCounter.Increment();
                }
                if (null != PresenceManager.ms_SubsCounter)
                {
                    PresenceManager.ms_SubsCounter.Increment();
                }
            }
            EnqueueNotify(cSubscription);
        }

        /// <summary>
        /// With delay the NotifyAction goes through AddActionWithDelay, otherwise through
        /// AddAction. Neither path checks m_bNotifyQueued; callers handle that themselves.
        /// </summary>
        internal void EnqueueNotify(bool bWithDelay)
        {
            if (bWithDelay)
            {
                PresentitiySiteManager.AddActionWithDelay(new NotifyAction(this));
            }
            else
            {
                PresentitiySiteManager.AddAction(new NotifyAction(this));
            }
        }

        /// <summary>
        /// A notify for a single subscription is queued without delay.
        /// </summary>
        internal void EnqueueNotify(Subscription cSubscription)
        {
            PresentitiySiteManager.AddAction(new NotifyAction(this, cSubscription));
        }

        /// <summary>
        /// Works in two passes because removing from m_Subscriptions while enumerating its Values
        /// would throw. The subscription counter is decremented once per removed entry.
        /// </summary>
        internal void RemoveInvalidSubscriptionsSync()
        {
            m_RemovedSubscriptions.Clear();
            foreach (Subscription cSub in m_Subscriptions.Values)
            {
                if (!cSub.IsValid)
                {
                    m_RemovedSubscriptions.Add(cSub);
                }
            }
            if (m_RemovedSubscriptions.Count > 0)
            {
                foreach (Subscription cSub in m_RemovedSubscriptions)
                {
                    m_Subscriptions.Remove(cSub.ID);
                    if (null != PresenceManager.ms_SubsCounter)
                    {
                        PresenceManager.ms_SubsCounter.Decrement();
                    }
                }
            }
            ClassTrace.TraceInfo("RemoveInvalidSubsciptionsSync", "[{0},{1}] Count: ({2})", iSiteID, m_UserID, m_RemovedSubscriptions.Count);
            m_RemovedSubscriptions.Clear();
        }

        /// <summary>
        /// Unknown ids and subscriptions that are still valid are left as they are.
        /// </summary>
        internal void RemoveInvalidSubscriptionSync(long lSubsID)
        {
            if(m_Subscriptions.ContainsKey(lSubsID))
            {
                Subscription cSub = m_Subscriptions[lSubsID];
                if(!cSub.IsValid)
                {
                    m_Subscriptions.Remove(cSub.ID);
                    if (null != PresenceManager.ms_SubsCounter)
                    {
                        PresenceManager.ms_SubsCounter.Decrement();
                    }
                    ClassTrace.TraceInfo("RemoveInvalidSubsciptionsSync", "[{0},{1}] SubID: ({2})", iSiteID, m_UserID, lSubsID);
                }
            }
        }

        internal void EnqueueRemoveInvalidSubscriptions()
        {
            PresentitiySiteManager.AddActionWithDelay(new RemoveInvalidSubscriptionsAction(this));
        }

        internal void EnqueueRemoveInvalidSubscriptions(long lSubsID)
        {
            PresentitiySiteManager.AddActionWithDelay(new RemoveInvalidSubscriptionsAction(this, lSubsID));
        }

        /// <summary>
        /// For a local user this reports the last computed state together with the appointment text
        /// while it is active, or the away text otherwise. A calendar header is not used here. For
        /// a remote user it reports the stored external state, its date and the away text.
        /// </summary>
        internal void AddInterSiteStatusToListSync(List<TRichUserStatus> list)
        {
            TRichUserStatus tStatus = new TRichUserStatus();
            tStatus.gSiteID = gSiteID;
            tStatus.iUserID = UserID;
            if (IsLocalPresentitiy)
            {
                tStatus.eStatus = m_LastUserStatus;
                tStatus.cDateTime = m_dLastUserStatusChange;
                lock (m_oLockAwayText)
                {
                    if (m_dAppointmentExpirationDate > DateTime.UtcNow)
                    {
                        tStatus.sAwayText = m_sAppointmentText;
                    }
                    else
                    {
                        tStatus.sAwayText = m_sAwayText;
                    }
                }
            }
            else
            {
                tStatus.eStatus = m_cExternalUserStatus.eUserState;
                tStatus.cDateTime = m_cExternalUserStatus.dStatusDate;
                lock (m_oLockAwayText)
                {
                    tStatus.sAwayText = m_sAwayText;
                }
            }
            list.Add(tStatus);
        }

        internal void NotifySync(Subscription cSubscription)
        {
            if (null == cSubscription)
            {
                ClassTrace.TraceInfo("NotifySync", "All [{0},{1}({2})]", iSiteID, m_UserID, Name);
            }
            else
            {
                ClassTrace.TraceInfo("NotifySync", "Single [{0},{1}({2})]", iSiteID, m_UserID, Name);
            }

            // Tracing happens before this check, so skipped runs on a removed context still show
            // up in the trace.
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("NotifySync", "Skipped because context has been removed");
                return;
            }

            // Expired publications are dropped first, so the state derived below reflects only
            // current publications.
            PublicationList.RemoveExpired(this); // Remove all publications that have a ExpirationDate in past.

            bool bAppointmentTextTimeout = false;
            bool bInAppointment = false;
            string appointmentText = string.Empty;
            // Clearing the flag here lets any setter that runs after this point queue a fresh
            // notify.
            m_bNotifyQueued = false;
            RichUserState eRichUserState = RichUserState.RichUserState_NA;

            // Logic for RichUserState and Phonebook
            if (IsLocalPresentitiy)
            {
                //////////////////////////////////////////////////////////////////////
                // Away Info und Appointment Text Expiration handling when local site
                //////////////////////////////////////////////////////////////////////
                if (m_dAwayExpirationDate <= DateTime.UtcNow)
                {
                    // DND and away share one expiry. For example, DND set until 10:00 is cleared
                    // by the first run after 10:00, along with away. The dirty flag is set only
                    // when one of the flags was actually on, and the expiry is then reset to
                    // MaxValue.
                    if (m_bDoNotDisturb)
                    {
                        ClassTrace.TraceInfo("NotifySync", "DoNotDisturb Status of user {0}({1}) timed out", m_Name, UserID);
                        m_bDoNotDisturb = false;
                        m_bIsAway = false;
                        m_bRichPresenceDataIsDirtyForPhoneBook = true;
                    }
                    else if (m_bIsAway)
                    {
                        ClassTrace.TraceInfo("NotifySync", "Away Status of user {0}({1}) timed out", m_Name, UserID);
                        m_bDoNotDisturb = false;
                        m_bIsAway = false;
                        m_bRichPresenceDataIsDirtyForPhoneBook = true;
                    }
                    m_dAwayExpirationDate = DateTime.MaxValue;
                }

                // The MinValue check separates an expired text from "no text".
                // bAppointmentTextTimeout lets the subscription loop below announce a user data
                // change for the user's own subscription.
                if (m_dAppointmentExpirationDate <= DateTime.UtcNow && !m_dAppointmentExpirationDate.Equals(DateTime.MinValue))
                {
                    ClassTrace.TraceInfo("NotifySync", "AppointmentText of user {0}({1}) timed out", m_Name, UserID);
                    m_dAppointmentExpirationDate = DateTime.MinValue;
                    bAppointmentTextTimeout = true;
                    m_bRichPresenceDataIsDirtyForPhoneBook = true;
                }
                else if (!m_dAppointmentExpirationDate.Equals(DateTime.MinValue))
                {
                    ClassTrace.TraceVerbose("NotifySync", "AppointmentText of user {0}({1}) is active until {2}", m_Name, UserID, m_dAppointmentExpirationDate);
                }

                // check weather the User is currently in an appointment
                // outlook calendar
                bInAppointment = InAppointment(out appointmentText, out var appointmentType, out bool appointmentChanged);
                if (appointmentChanged)
                {
                    ClassTrace.Trace("NotifySync",
                        $"User {m_Name}({m_UserID}) federated appointment publication changed: In appointment: {bInAppointment}, CurrentBusyInfo: {m_BusyInfoAppointmentList.CurrentBusyInfo} Till: {m_BusyInfoAppointmentList.CurrentBusyTill}, NextBusyInfo: {m_BusyInfoAppointmentList.NextBusyInfo} Till: {m_BusyInfoAppointmentList.NextBusyTill}");
                    m_bRichPresenceDataIsDirtyForPhoneBook = true;
                    CreateAppointmentTriggers();
                }

                ClassTrace.TraceVerbose("NotifySync", $"User {m_Name}({m_UserID}) is in away appointment {m_CurrentAppointment?.Id} from list: {bInAppointment} '{appointmentText}', appointmentChanged: {appointmentChanged}");

                m_BusyInfoAppointmentList.Trace(ClassTrace, "NotifySync", m_Name, m_UserID);

                ClassTrace.TraceVerbose("NotifySync", $"User {m_Name}({m_UserID}) CurrentBusyInfo: {m_BusyInfoAppointmentList.CurrentBusyInfo} Till: {m_BusyInfoAppointmentList.CurrentBusyTill}");
                ClassTrace.TraceVerbose("NotifySync", $"User {m_Name}({m_UserID}) NextBusyInfo: {m_BusyInfoAppointmentList.NextBusyInfo} Till: {m_BusyInfoAppointmentList.NextBusyTill}");
           
                // Refreshes the snapshot that GetBusyStatus and IsDeviceInStateAvailable read
                // between notifies.
                m_UserDevicesNotInStateAvailable = GetDeviceListNotInStateAvailable();

                // get rich state from device list
                eRichUserState = GetRichUserStateFromDeviceList();
                ClassTrace.TraceVerbose("NotifySync", "UserState from device list of user {0}({1}) is {2}", m_Name, UserID, eRichUserState);

                // user status
                if (eRichUserState == RichUserState.RichUserState_LoginWithOutCalls)
                {
                    if (m_bIsAway)
                    {
                        eRichUserState = RichUserState.RichUserState_Away;
                        ClassTrace.TraceVerbose("NotifySync", $"UserState of user {m_Name}({m_UserID}) is set to 'Away' because away status is manually set.");
                    }
                }

                // during appointment
                if (eRichUserState == RichUserState.RichUserState_LoginWithOutCalls && bInAppointment)
                {
                    eRichUserState = RichUserState.RichUserState_Away;
                    ClassTrace.TraceVerbose("NotifySync", $"UserState of user {m_Name}({m_UserID}) is set to 'Away' because user is in appointment {appointmentText}.");
                }

                if (eRichUserState == RichUserState.RichUserState_LoginWithOutCalls 
                    || eRichUserState == RichUserState.RichUserState_Away)
                {
                    if(m_bDoNotDisturb)
                    {
                        eRichUserState = RichUserState.RichUserState_DoNotDisturb;
                        ClassTrace.TraceVerbose("NotifySync", "UserState of user {0}({1}) is set to 'DoNotDisturb' because do no disturb status is manually set.", m_Name, UserID);
                    }
                }

                // device list in dialing
                m_LastUserStatusInclAlerting = GetRichStateFromDeviceListWithAlerting();

                if (m_LastUserStatusInclAlerting == RichUserState.RichUserState_LoginWithOutCalls)
                {
                    if (m_bIsAway)
                    {
                        m_LastUserStatusInclAlerting = RichUserState.RichUserState_Away;
                    }
                }

                if (m_LastUserStatusInclAlerting == RichUserState.RichUserState_LoginWithOutCalls
                    || m_LastUserStatusInclAlerting == RichUserState.RichUserState_Away)
                {
                    if (m_bDoNotDisturb)
                    {
                        m_LastUserStatusInclAlerting = RichUserState.RichUserState_DoNotDisturb;
                    }
                }
            }
            // Logic for others
            else
            {
                // Copies the external status into the local fields, so that the broadcast and
                // phonebook code below can use the same fields for both local and remote users.
                eRichUserState = m_cExternalUserStatus.eUserState;
                m_sAwayText = m_cExternalUserStatus.sAwayText ?? string.Empty;
                m_sFwdNumber = m_cExternalUserStatus.sFwdNumber;
                m_bFwdToNumber = m_cExternalUserStatus.bFwdToNumber;
                m_bFwdToVoicemail = m_cExternalUserStatus.bFwdToVoicemail;
                m_LastUserStatusInclAlerting = eRichUserState; 
            }

            // When Presentitiy is local, check and remove alle devices, if user has no residens devices any more
            if (IsLocalPresentitiy)
            {
                // Runs when no device outside the 3pcc, reg-less and MEU types remains, including
                // when there are no devices at all. In that case every subscription in which this
                // user is the subscriber is removed.
                if(!m_UserDevices.Any(x => x.Value.DeviceType != DeviceType._3pccVirtualDevice // Don't remove 3pcc (additional device) subscriptions
                && x.Value.DeviceType != DeviceType.RegLessApplicationPresenceOnly  // Don't remove App Only subscriptions
                && x.Value.DeviceType != DeviceType.RegLessApplication // Don't remove App subscriptions
                && x.Value.DeviceType != DeviceType.MEU)) // Don't remove MEU local usersubscriptions
                {
                    ClassTrace.TraceInfo("NotifySync", $"Removing all subscriptions of user {m_Name}({m_Subscriptions.Values.Count}), because the user has no registed devices any more");
                    PresentitiyManager.RemoveAllSubscriptionsBySubscriber(GetEntityID());
                }
            }

            // Info to other PresentitiySites
            if ((m_LastUserStatus != eRichUserState) || (m_bRichPresenceDataIsDirtyForPhoneBook))
            {

                // The status is broadcast when the state changed or the phonebook data is dirty.
                // Sending to other sites happens only for local users.
                PresenceManager.GetPresentitiyManager().TraceToServer(TraceLevel.Verbose, "PresentityContext",
                    "Rich status changed of user {0}({1}) from {2} to {3}", Name, GetEntityID(), m_LastUserStatus, eRichUserState);

                m_LastUserStatus = eRichUserState;
                TRichUserStatus tStatus = new TRichUserStatus();
                tStatus.gSiteID = gSiteID;
                tStatus.iUserID = UserID;
                // ActiceIllegalState is sent to other sites as DialingExternal.
                tStatus.eStatus = (eRichUserState == RichUserState.RichUserState_ActiceIllegalState) ? RichUserState.RichUserState_DialingExternal : eRichUserState;
                lock (m_oLockAwayText)
                {
                    // The away text sent is chosen in this order: the current calendar header,
                    // then the appointment text while its expiry lies ahead, then the plain away
                    // text.
                    if (bInAppointment)
                    {
                        tStatus.sAwayText = appointmentText;
                    }
                    else if (m_dAppointmentExpirationDate > DateTime.UtcNow)
                    {
                        tStatus.sAwayText = m_sAppointmentText;
                    }
                    else
                    {
                        tStatus.sAwayText = m_sAwayText;
                    }

                    tStatus.bFwdToVoiceMail = m_bFwdToVoicemail;
                    tStatus.bFwdToNumber = m_bFwdToNumber;
                    tStatus.sFwdNumber = m_sFwdNumber;
                }
                // This method never sets cDateTime on the status object. The value is whatever the
                // TRichUserStatus object carries.
                m_dLastUserStatusChange = tStatus.cDateTime;

                if (IsLocalPresentitiy)
                {
                    SendIntersiteStatusActionWCF.AddStatus(GetEntityID(), tStatus);
                }
            }

            // Notify Subscriptions of subscribers
            if (null == cSubscription)
            {
                foreach (Subscription cSub in m_Subscriptions.Values)
                {
                    if (cSub.IsValid)
                    {
                        // When the user's own subscription is found and the appointment text has
                        // just timed out, a facade client announces the user data change. A client
                        // is opened and closed for each such subscription.
                        if (((cSub.SubscriberID.iSiteID == m_iSiteID) && (cSub.SubscriberID.iEntityID == m_UserID)) && bAppointmentTextTimeout && IsLocalPresentitiy)
                        {
                            ClassTrace.TraceInfo("NotifySync", "Init UserDataChange event for user {0}({1}) >> RichPresenceData changed", m_Name, m_UserID);
                            WCFPresMgrFacade.WCFPresenceManagerFacadeClient cPresMgrFacade = ConnectionFactory.GetPresencePresMgrFacadeFromCDS(); 
                            cPresMgrFacade.AnnounceUserPresenceDataChange(m_UserID);
                            cPresMgrFacade.Close();
                        }
                        // Invalid subscriptions are skipped rather than removed; removal is left
                        // to RemoveInvalidSubscriptionsSync.
                        cSub.Notify(eRichUserState);
                    }
                }
            }
            else
            {
                cSubscription.Notify(eRichUserState);
            }
            // The phonebook status is computed only on a full notify, not on a notify for a single
            // subscription.
            if (null == cSubscription)
            {
                PhonebookStatus eNewPhonebookStatus = PhonebookStatus.LoggedOut;
                if (IsLocalPresentitiy == true)
                {
                    // For local users the base is LoggedIn if any device counts as a login for the
                    // configured login device type. Call states then force OnCall. Away and DND
                    // refine only LoggedIn. For example, a logged-in user in DoNotDisturb becomes
                    // LoggedInDoNotDisturb, while a user on a call becomes OnCall even without a
                    // login device.
                    foreach (UserDevice cDevice in m_UserDevices.Values)
                    {
                        if (cDevice.IsUserLoginStateTrueByThisDevice(m_eLoginDeviceType))
                        {
                            eNewPhonebookStatus = PhonebookStatus.LoggedIn;
                            break;
                        }
                    }
                    switch (eRichUserState)
                    {
                        case RichUserState.RichUserState_DialingExternal:
                        case RichUserState.RichUserState_CallingConnected:
                        case RichUserState.RichUserState_ActiceIllegalState:
                            eNewPhonebookStatus = PhonebookStatus.OnCall;
                            break;
                    }
                    if((PhonebookStatus.LoggedIn == eNewPhonebookStatus) && (RichUserState.RichUserState_Away == eRichUserState))
                    {
                        eNewPhonebookStatus = PhonebookStatus.LoggedInAway;
                    }
                    if ((PhonebookStatus.LoggedIn == eNewPhonebookStatus) && (RichUserState.RichUserState_DoNotDisturb == eRichUserState))
                    {
                        eNewPhonebookStatus = PhonebookStatus.LoggedInDoNotDisturb;
                    }
                }
                else
                {
                    // Remote users are mapped directly from the rich state. RingingExternal counts
                    // as LoggedIn, and any state not listed stays Undefined.
                    eNewPhonebookStatus = PhonebookStatus.Undefined;
                    switch (eRichUserState)
                    {
                        case RichUserState.RichUserState_LoginWithOutCalls:
                        case RichUserState.RichUserState_RingingExternal:
                            eNewPhonebookStatus = PhonebookStatus.LoggedIn;
                            break;
                        case RichUserState.RichUserState_DialingExternal:
                        case RichUserState.RichUserState_CallingConnected:
                        case RichUserState.RichUserState_ActiceIllegalState:
                            eNewPhonebookStatus = PhonebookStatus.OnCall;
                            break;
                        case RichUserState.RichUserState_LoginUnspecific:
                            eNewPhonebookStatus = PhonebookStatus.LoggedOut;
                            break;
                        case RichUserState.RichUserState_NA:
                            eNewPhonebookStatus = PhonebookStatus.Undefined;
                            break;
                        case RichUserState.RichUserState_Away:
                            eNewPhonebookStatus = PhonebookStatus.LoggedInAway;
                            break;
                        case RichUserState.RichUserState_DoNotDisturb:
                            eNewPhonebookStatus = PhonebookStatus.LoggedInDoNotDisturb;
                            break;
                    }
                }
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("NotifySync", "Forwarding Config: Fwd2VoiceMail={0}, Fwd2Number={1}, FwdNumber={2}", m_bFwdToVoicemail, m_bFwdToNumber, m_sFwdNumber);
                }
                ClassTrace.TraceInfo("NotifySync", "New Phonebook Status: {0}", eNewPhonebookStatus.ToString());
                // When the data is dirty, the full payload with away text, forwarding and busy
                // info is sent and the dirty flag is cleared. When only the status changed, just
                // the old and new status are sent. Either way the new status becomes the last one
                // sent.
                if ((m_LastPhonebookStatus != eNewPhonebookStatus) || (m_bRichPresenceDataIsDirtyForPhoneBook))
                {
                    if (m_bRichPresenceDataIsDirtyForPhoneBook)
                    {
                        ClassTrace.TraceInfo("NotifySync", "Changed Phonebook Status and Rich Status Data will be send to CDS.");
                        string sAwayText = String.Empty;
                        // The away text is chosen in the same order as in the broadcast above:
                        // calendar header, then active appointment text, then away text.
                        if (IsLocalPresentitiy)
                        {
                            if (bInAppointment)
                            {
                                sAwayText = appointmentText;
                            }
                            else if (m_dAppointmentExpirationDate > DateTime.UtcNow)
                            {
                                sAwayText = m_sAppointmentText;
                            }
                            else
                            {
                                sAwayText = m_sAwayText;
                            }
                        }
                        else
                        {
                            sAwayText = m_sAwayText;
                        }
                        NotifyPhonebookStateToCDSAction.EnqueueUserStatus(
                            m_iSiteID, m_UserID, 
                            m_LastPhonebookStatus, eNewPhonebookStatus, 
                            sAwayText, 
                            m_bFwdToVoicemail, m_bFwdToNumber, m_sFwdNumber,
                            m_BusyInfoAppointmentList);
                        m_LastPhonebookStatus = eNewPhonebookStatus;
                        m_bRichPresenceDataIsDirtyForPhoneBook = false;
                    }
                    else
                    {
                        ClassTrace.TraceInfo("NotifySync", "Changed Phonebook Status will be send to CDS.");
                        NotifyPhonebookStateToCDSAction.EnqueueUserStatus(m_iSiteID, m_UserID, m_LastPhonebookStatus, eNewPhonebookStatus);
                        m_LastPhonebookStatus = eNewPhonebookStatus;
                    }
                }
            }
        }

        internal void EnqueuePublication(DateTime ExpirationDate, string irgendwas) 
        {
            // Queues the publication action without delay.
            m_PresentitySiteManager.AddAction(new PublicateAction(this, ExpirationDate));
        }
        internal void PublicateSync(Publication cPublication)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("PublicateSync", "Skipped because context has been removed");
                return;
            }

            // A publication of type None is rejected before it reaches the list.
            if (ERegLessPublicationType.RegLessPublicationType_None == cPublication.Type)
            {
                ClassTrace.TraceError("PublicateSync", "Unknown publication type");
                return;
            }

            cPublication.OnAddPublication(this, PublicationList);
            // A delayed notify is queued only if none is pending.
            if(!m_bNotifyQueued)
            {
                m_bNotifyQueued = true;
                EnqueueNotify(true);
            }
        }

        internal bool SetInternalUserStateSync(string strDeviceSessionID, SimpleUserCallState eStatus, bool skipNotify = false)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetInternalUserStateSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetInternalUserStateSync", "({0},{1})", strDeviceSessionID, eStatus);

            if (m_UserDevices.ContainsKey(strDeviceSessionID))
            {
                // Connected and held are stored as "no call"; see the existing note on why.
                if ((eStatus == SimpleUserCallState.SUCS_CallingConnected) || (eStatus == SimpleUserCallState.SUCS_CallingHeld))
                {
                    // no Expore attribute in SUS NOTIFY at this time, so avoid SMI TIMEOUT at CDS!
                    eStatus = SimpleUserCallState.SUCS_UserHasNoCall;
                }
                // The state is stored only when the device's current state or the new state is one
                // of the external-partner states. For example, a device in DialingExternalPartner
                // that reports CallingConnected is stored as UserHasNoCall, which ends the
                // external call. A device with no call that reports an internal state is left
                // unchanged.
                if ((m_UserDevices[strDeviceSessionID].ServerUserCallState == SimpleUserCallState.SUCS_DialingExternalPartner) 
                    || (m_UserDevices[strDeviceSessionID].ServerUserCallState == SimpleUserCallState.SUCS_RingingExternalPartner) 
                    || (m_UserDevices[strDeviceSessionID].ServerUserCallState == SimpleUserCallState.SUCS_ActiceExternalPartner) 
                    || (eStatus == SimpleUserCallState.SUCS_RingingExternalPartner) 
                    || (eStatus == SimpleUserCallState.SUCS_ActiceExternalPartner) 
                    || (eStatus == SimpleUserCallState.SUCS_DialingExternalPartner))
                {
                    m_UserDevices[strDeviceSessionID].ServerUserCallState = eStatus;
                    if (!skipNotify)
                    {
                        EnqueueNotify(false);
                    }
                }
            }
            else
            {
                ClassTrace.TraceWarning("SetInternalUserStateSync", "Device not known");
            }
            // True even for an unknown device. False means only that the context has been removed.
            return true;
        }

        internal bool SetInternalUserStateFromRestApiCallSync(string strDeviceSessionId, SimpleUserCallState eStatus, bool isAway, bool isDoNotDisturb, bool skipNotify = false)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetInternalUserStateFromRestApiCallSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetInternalUserStateFromRestApiCallSync", $"(Id={strDeviceSessionId},Activity={eStatus},Away={isAway},DoNotDisturb={isDoNotDisturb})");

            // Unlike SetInternalUserStateSync, the REST state and both flags are stored
            // unconditionally for a known device. An immediate notify follows unless the caller
            // skips it.
            if (m_UserDevices.TryGetValue(strDeviceSessionId, out UserDevice userDevice))
            {
                if ((eStatus == SimpleUserCallState.SUCS_CallingConnected) || (eStatus == SimpleUserCallState.SUCS_CallingHeld))
                {
                    // no Expore attribute in SUS NOTIFY at this time, so avoid SMI TIMEOUT at CDS!
                    eStatus = SimpleUserCallState.SUCS_UserHasNoCall;
                }
                userDevice.RestApiUserCallState = eStatus;
                userDevice.RegLessIsAway = isAway;
                userDevice.RegLessIsDoNotDisturb = isDoNotDisturb;
                if (!skipNotify)
                {
                    EnqueueNotify(false);
                }
            }
            else
            {
                ClassTrace.TraceWarning("SetInternalUserStateFromRestApiCallSync", "Device not known");
            }

            return true;
        }

        internal bool SetExternalUserStateSync(TRichUserStatus cUserStatus)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetExternalUserStateSync", "Skipped because context has been removed");
                return false;
            }

            // The constructor always creates m_cExternalUserStatus, so the path below through
            // SetStatus is the one that handles updates.
            if (null == m_cExternalUserStatus)
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("SetExternalUserStateSync", "User: {0},State {1}, from {2}, FreeText: {3}, Fwd :{4} ",
                        GetEntityID().ToString(), cUserStatus.eStatus, cUserStatus.cDateTime, cUserStatus.sAwayText, cUserStatus.bFwdToNumber || cUserStatus.bFwdToVoiceMail);
                }
                m_cExternalUserStatus = new ExternalUserStatus(cUserStatus.eStatus, cUserStatus.cDateTime, 
                    cUserStatus.sAwayText, cUserStatus.bFwdToVoiceMail, cUserStatus.bFwdToNumber, cUserStatus.sFwdNumber);
                m_bRichPresenceDataIsDirtyForPhoneBook = true;
                EnqueueNotify(false);
                return true;
            }
            // SetStatus accepts only a strictly newer status date. For example, a stored 10:00
            // status and an incoming 10:00 status leave the state unchanged and return false. The
            // phonebook data is dirtied only when text or forwarding differ.
            if(m_cExternalUserStatus.SetStatus(cUserStatus.eStatus, cUserStatus.cDateTime,
                cUserStatus.sAwayText, cUserStatus.bFwdToVoiceMail, cUserStatus.bFwdToNumber, cUserStatus.sFwdNumber,
                out bool bRichPresenceConfigChanged))
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("SetExternalUserStateSync", "User: {0},State {1}, from {2}, FreeText: {3}, Fwd :{4} ",
                        GetEntityID().ToString(), cUserStatus.eStatus, cUserStatus.cDateTime, cUserStatus.sAwayText, cUserStatus.bFwdToNumber || cUserStatus.bFwdToVoiceMail);
                }
                if (bRichPresenceConfigChanged)
                {
                    m_bRichPresenceDataIsDirtyForPhoneBook = true;
                }
                EnqueueNotify(false);
                return true;
            }
            
            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                ClassTrace.TraceVerbose("SetExternalUserStateSync", "Skipped because incomming status information is outdated.");
            }

            return false;
        }

        /// <summary>
        /// The base result is NotLoggedIn when every device is in the unavailable snapshot, or when
        /// there are no devices. It is Free when at least one device is outside that snapshot. For
        /// example, two devices with one unavailable give Free. An entry for the number then
        /// overrides the base for Busy, Disabled and Free; other values keep it.
        /// </summary>
        internal BusyStatus GetBusyStatus(string sNumber)
        {
            BusyStatus eBusyStatus = BusyStatus.NotLoggedIn;
            if (m_UserDevices.Count > m_UserDevicesNotInStateAvailable.Count)
            {
                eBusyStatus = BusyStatus.Free;
            }
            // Reads the dictionary reference once. CreateNewNumberStatusList replaces the whole
            // dictionary rather than editing it, so the lookups below all work on the same
            // instance.
            Dictionary<string, ENumberStatus> dic = m_NumberStatusList;
            if (dic.ContainsKey(sNumber))
            {
                switch (dic[sNumber])
                {
                    case ENumberStatus.Busy:
                        eBusyStatus = BusyStatus.Busy;
                        break;

                    case ENumberStatus.Disabled:
                        eBusyStatus = BusyStatus.Disabled;
                        break;

                    case ENumberStatus.Free:
                        eBusyStatus = BusyStatus.Free;
                        break;
                }

                ClassTrace.TraceInfo("GetBusyStatus", "BusyState for number {0} of user {1} is {2}", sNumber, m_Name, eBusyStatus);
                return eBusyStatus;
            }
            ClassTrace.TraceWarning("GetBusyStatus", "No BusyState for number {0} of user {1} returning {2}", sNumber, Name, eBusyStatus);
            return eBusyStatus;
        }

        internal bool SetNumberStatusSync(string strDeviceSessionID, TNumberStatus[] acNumbers, bool bResetAllOldStatusInformation)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetNumberStatusSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetNumberStatusSync", "({0},...,{1})", strDeviceSessionID, bResetAllOldStatusInformation);

            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                foreach (TNumberStatus cNS in acNumbers)
                {
                    StringBuilder sb = new StringBuilder();
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(String.Format("{0}: {1}", cNS.sNumber, cNS.eStatus));
                    STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
                }
            }

            // An unknown session id returns false without rebuilding anything.
            UserDevice cDevice = GetAddressedDeviceSync(strDeviceSessionID);
            if (null != cDevice)
            {
                cDevice.SetNumberStatus(acNumbers, bResetAllOldStatusInformation);
                CreateNewNumberStatusList();
                // allDisabled is computed from the incoming array only, so an empty array counts
                // as all disabled. A notify is queued only when that flag flips for the device.
                bool allDisabled = true;
                foreach(TNumberStatus number in acNumbers)
                {
                    if(number.eStatus != ENumberStatus.Disabled)
                    {
                        allDisabled = false;
                        break;
                    }
                }
                if (allDisabled != cDevice.AllLinesDisabled)
                {
                    cDevice.AllLinesDisabled = allDisabled;
                    EnqueueNotify(false);
                }
                return true;
            }
            ClassTrace.TraceWarning("SetNumberStatusSync", "Device not known");
            return false;
        }

        internal bool SetBusyLineInfoSync(string strDeviceSessionID, bool value)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetBusyLineInfoSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetBusyLineInfoSync", "({0},{1})", strDeviceSessionID, value);

            UserDevice cDevice = GetAddressedDeviceSync(strDeviceSessionID);
            if (null != cDevice)
            {
                // Stores the value and queues an immediate notify only when it differs from the
                // device's previous value.
                bool bChanged = !(cDevice.HasBusyLine == value);
                cDevice.HasBusyLine = value;
                if (bChanged)
                {
                    EnqueueNotify(false);
                }
                return true;
            }
            ClassTrace.TraceWarning("SetBusyLineInfoSync", "Device not known");
            return false;
        }

        internal bool SetDetectedAwayStatusSync(string strDeviceSessionID, bool bIsAway)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetDetectedAwayStatusSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetDetectedAwayStatusSync", "({0}({1}),SessionID: {2},Away: {3})", m_Name, UserID, strDeviceSessionID, bIsAway);
            try
            {
                UserDevice cDevice = GetAddressedDeviceSync(strDeviceSessionID);
                if (null != cDevice)
                {
                    ClassTrace.TraceVerbose("SetDetectedAwayStatusSync", "AddressedDevice found");

                    // A device that has never reported an away state always queues a notify, so
                    // its first report counts even if it says "not away".
                    bool bSend = !cDevice.IsAwayStatusSet;
                    if (cDevice.SetAwayStatus(bIsAway) || bSend || m_bDetectedAwayStateResetDone)
                    {
                        ClassTrace.TraceVerbose("SetDetectedAwayStatusSync", "Away Status changed or new device");
                        m_bDetectedAwayStateResetDone = false;
                        EnqueueNotify(false);
                        return true;
                    }
                }
                else
                {
                    // The session id "reset", when no device has that id, clears detected away on
                    // every device. It also arms m_bDetectedAwayStateResetDone, so the next device
                    // report notifies unconditionally.
                    if (strDeviceSessionID.Equals("reset", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ClassTrace.TraceVerbose("SetDetectedAwayStatusSync", "Reset detected away state for all user devices");
                        m_bDetectedAwayStateResetDone = true;
                        foreach (UserDevice d in GetAllUserDevices())
                        {
                            d.SetAwayStatus(false);
                        }
                        EnqueueNotify(false);
                        return true;
                    }
                    else
                    {
                        ClassTrace.TraceWarning("SetDetectedAwayStatusSync", "Device not known");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are traced and end in the false return below.
                ClassTrace.TraceException(e, true);
            }
            return false;
        }

        internal void SetDeviceStateAvailableSync(string strSessionID, bool bAvailable)
        {
            if(!m_UserDevices.ContainsKey(strSessionID))
            {
                ClassTrace.TraceWarning("SetDeviceStateAvailable not possible due to missing device with SessionId:{0}", strSessionID);
                return;
            }
            // Only the device flag changes here. The number status list is rebuilt on the next
            // device add or removal, or on a number status update. The unavailable snapshot is
            // refreshed in the queued NotifySync.
            m_UserDevices[strSessionID].IsDeviceInStateAvailable = bAvailable;
            EnqueueNotify(false);
            ClassTrace.TraceInfo("SetDeviceStateAvailable for device with SessionId:{0} to state:{1}", strSessionID, bAvailable);
        }

        internal bool IsDeviceInStateAvailable(string sSessionID)
        {
            // Reads the snapshot from the last NotifySync, so a session id that is not in it,
            // including an unknown one, counts as available.
            return !m_UserDevicesNotInStateAvailable.Contains(sSessionID);
        }

        internal string GetAwayText()
        {
            lock (m_oLockAwayText)
            {
                // The appointment text wins while its expiry lies ahead; otherwise the plain away
                // text is returned.
                if(m_dAppointmentExpirationDate > DateTime.UtcNow)
                {
                    return m_sAppointmentText;
                }
                return m_sAwayText;
            }
        }

        internal bool SetAwayStatusSync(bool bIsAway, bool bDoNotDisturb, string strAwayText, DateTime dAwayExpirationDate, string sAppointmentText, DateTime dAppointmentExpirationDate,
            bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText)
        {
            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetAwayStatusSync", "Skipped because context has been removed");
                return false;
            }

            ClassTrace.TraceInfo("SetAwayStatusSync", "away: {0}, dnd: {1}, awayText: {2}, awayExp: {3}, appointText: {4}, appointExp: {5}, ShowMeFed: {6}, ShowFedText {7}", 
                bIsAway, bDoNotDisturb, strAwayText, dAwayExpirationDate, sAppointmentText, dAppointmentExpirationDate, bShowMeAwayByFederatedAppointment, bShowFederatedAppointmentAsAwayText);

            bool bNotifyRequired = false;
            lock (m_oLockAwayText)
            {
                // These guards replace a null stored by an earlier call that passed null text, so
                // the Equals calls below can run.
                if (null == m_sAwayText)
                {
                    ClassTrace.TraceError("SetAwayStatusSync", "m_sAwayText of user " + m_Name + " is null");
                    m_sAwayText = string.Empty;
                }
                if (null == m_sAppointmentText)
                {
                    ClassTrace.TraceError("SetAwayStatusSync", "m_sAppointmentText of user " + m_Name + " is null");
                    m_sAppointmentText = string.Empty;
                }

                //Notify only if Something changed
                if (m_bDoNotDisturb != bDoNotDisturb) { bNotifyRequired = true; m_bDoNotDisturb = bDoNotDisturb; }
                if (m_bIsAway != bIsAway) { bNotifyRequired = true; m_bIsAway = bIsAway; }
                if (m_bShowMeAwayByFederatedAppointment != bShowMeAwayByFederatedAppointment) { bNotifyRequired = true; m_bShowMeAwayByFederatedAppointment = bShowMeAwayByFederatedAppointment; }
                if (m_bShowFederatedAppointmentAsAwayText != bShowFederatedAppointmentAsAwayText) { bNotifyRequired = true; m_bShowFederatedAppointmentAsAwayText = bShowFederatedAppointmentAsAwayText; }

                if (!m_dAwayExpirationDate.Equals(dAwayExpirationDate)) { bNotifyRequired = true; m_dAwayExpirationDate = dAwayExpirationDate; }
                if (!m_dAppointmentExpirationDate.Equals(dAppointmentExpirationDate)) { bNotifyRequired = true; m_dAppointmentExpirationDate = dAppointmentExpirationDate; m_bRichPresenceDataIsDirtyForPhoneBook = true; }

                // The checks run after the new expiry is assigned, so a caller passing an expiry
                // in the past has DND and away cleared here, and a notify is still queued.
                if (m_bDoNotDisturb && m_dAwayExpirationDate <= DateTime.UtcNow)
                { 
                    bNotifyRequired = true; 
                    m_bDoNotDisturb = false;
                    ClassTrace.TraceInfo("SetAwayStatusSync", "{0} ({1}), DND expired: {2}", m_Name, UserID, m_dAwayExpirationDate);
                }
                
                if (m_bIsAway && m_dAwayExpirationDate <= DateTime.UtcNow)
                { 
                    bNotifyRequired = true; 
                    m_bIsAway = false;
                    ClassTrace.TraceInfo("SetAwayStatusSync", "{0} ({1}), away expired: {2}", m_Name, UserID, m_dAwayExpirationDate);
                }

                if (!m_sAppointmentText.Equals(sAppointmentText, StringComparison.InvariantCulture))
                {
                    bNotifyRequired = true;
                    m_sAppointmentText = sAppointmentText;
                    m_bRichPresenceDataIsDirtyForPhoneBook = true;
                }

                if (!m_sAwayText.Equals(strAwayText, StringComparison.InvariantCulture))
                {
                    bNotifyRequired = true;
                    m_sAwayText = strAwayText;
                    m_bRichPresenceDataIsDirtyForPhoneBook = true;
                }
                
                if (bNotifyRequired)
                {
                    EnqueueNotify(false);
                }
                

                // Triggers are also created when the dirty flag is left over from an earlier
                // change that has not yet been sent.
                if (bNotifyRequired || m_bRichPresenceDataIsDirtyForPhoneBook)
                {
                    CreateSyncTriggers();
                }
                TraceFederatedPresenceInfo("SetAwayStatusSync");
                ClassTrace.TraceInfo("SetAwayStatusSync", "{0} ({1}), NotifyRequired: {2}, RPDirty: {3}", m_Name, UserID, bNotifyRequired, m_bRichPresenceDataIsDirtyForPhoneBook);
            }
            ClassTrace.TraceInfo("SetAwayStatusSync", "{0} ({1}), Away: {2}, DND: {3}, FreeText: {4}, AppText: {5}, AppExp: {6}", m_Name, UserID, m_bIsAway, m_bDoNotDisturb, m_sAwayText, m_sAppointmentText, m_dAppointmentExpirationDate);
            return true;
        }

        internal bool SetAppointmentsSync(bool processBusyInfo, List<TAppointment> newAppointments, List<int> deletedAppointments)
        {
            // Stored before the removed check, so even a removed context keeps the latest busy
            // info setting.
            m_ProcessBusyInfo = processBusyInfo;

            if (m_bRemoved)
            {
                ClassTrace.TraceInfo("SetAppointmentsSync", "Skipped because context has been removed");
                return false;
            }

            if (!IsLocalPresentitiy)
            {
                ClassTrace.TraceWarning("SetAppointmentsSync", "Can only beset for the local site!");
                return false;
            }

            GetNextAppointmentChange();

            // Deletions run before upserts, so an id that appears in both lists ends up present
            // with the new data. With busy info processing off, all appointments are dropped.
            if (processBusyInfo)
            {
                deletedAppointments.ForEach(id => { m_Appointments.Remove(id); });
                newAppointments.ForEach(app => m_Appointments[app.Id] = app);
            }
            else
            {
                m_Appointments.Clear();
            }

            TraceFederatedPresenceInfo("SetAppointmentsSync");
            ClassTrace.TraceInfo("SetAppointmentsSync", $"Number: New/Modified: {newAppointments.Count}, removed: {deletedAppointments.Count}, total: {m_Appointments.Count}");

            GetNextAppointmentChange();
            
            // The change is only detected here; the stored busy list is replaced later by the
            // InAppointment call in NotifySync.
            ProcessBusyInfo(out var appointmentChanged, infoOnly: true);

            if (appointmentChanged)
            {
                EnqueueNotify(false);
            }
            
            // After the trigger is scheduled, the last phonebook status is resent so that CDS
            // receives the current busy info.
            CreateAppointmentTriggers();

            ResendUserStatus();
         
            return true;
        }

        internal DateTimeOffset GetNextAppointmentChange()
        {
            // Returns default(DateTimeOffset) both when there are no appointments and when no
            // future change exists.
            if (m_Appointments == null)
            {
                return new DateTimeOffset();
            }
            // Takes the first future change in dictionary enumeration order. Unlike
            // CreateAppointmentTriggers, it does not sort first.
            return m_Appointments.Values.Select(x => x.NextOrLast()).Where(x => x >= DateTimeOffset.UtcNow).FirstOrDefault();
        }

        /// <summary>
        /// determines whether the user is currently in an appointment
        /// </summary>
        /// <param name="header">header text of the current calendar entry</param>
        /// <param name="showAs">show-as value of the current calendar entry</param>
        /// <param name="appointmentChanged">true if the calendar entries have changed</param>
        /// <param name="infoOnly">only check for changes (true) or also store the current state (false)</param>
        /// <returns>true if the user is in an appointment and is shown away by it</returns>
        internal bool InAppointment(out string header, out ShowAs showAs, out bool appointmentChanged, bool infoOnly = false)
        {
            // The out values start as "not in an appointment", which is what the early return
            // below reports.
            appointmentChanged = false;
            header = null;
            showAs = ShowAs.Free;

            if (m_Appointments == null)
            {
                return false;
            }
           
            // Among ongoing appointments whose ShowAs is at least Busy in the enum's numeric
            // order, the one with the highest ShowAs is chosen.
            var appointment = m_Appointments.Values.Where(x => x.IsOngoing() && x.ShowAs >= ShowAs.Busy).OrderByDescending(x => x.ShowAs).FirstOrDefault();

            // Busy info is processed on every call. Its change flag is combined with the
            // appointment change flag below.
            ProcessBusyInfo(out var appointmentChangedBusy, infoOnly: infoOnly);
            appointmentChanged = appointmentChangedBusy;

            if (appointment == null)
            {
                // With no busy appointment, showAs still reports the highest ongoing appointment
                // of any kind, but the method returns false.
                var appointmentAtWork = m_Appointments.Values.Where(x => x.IsOngoing()).OrderByDescending(x => x.ShowAs).FirstOrDefault();

                if(appointmentAtWork != null)
                {
                    showAs = appointmentAtWork.ShowAs;
                }

                // Leaving an appointment counts as a change. The current appointment is cleared
                // even when infoOnly is true.
                appointmentChanged = appointmentChanged || (m_CurrentAppointment != null);
                m_CurrentAppointment = null;
                return false;
            }

            if (!infoOnly)
            {
                // Equals against a null current appointment returns false, so entering an
                // appointment counts as a change.
                appointmentChanged = appointmentChanged || (!appointment.Equals(m_CurrentAppointment));
                m_CurrentAppointment = appointment;
            }

            header = ComposeHeader(appointment, m_bShowFederatedAppointmentAsAwayText);
            showAs = appointment.ShowAs;

            // An ongoing busy appointment makes the user away only when that setting allows it.
            // The header and showAs are filled in either way.
            return m_bShowMeAwayByFederatedAppointment;
        }

        private void ProcessBusyInfo(out bool appointmentChanged, bool infoOnly)
        {
            // With busy info processing off, an empty list is used, so stale busy info is replaced
            // by an empty one.
            var busyInfo = m_ProcessBusyInfo ? new BusyInfoAppointmentList(m_Appointments) : new BusyInfoAppointmentList();

            if (busyInfo.Equals(m_BusyInfoAppointmentList))
            {
                appointmentChanged = false;
                return;
            }

            appointmentChanged = true;

            // In infoOnly mode the stored list is not replaced, so repeated infoOnly calls keep
            // reporting the same change until a call with infoOnly false stores it.
            if (!infoOnly)
            {
                m_BusyInfoAppointmentList = busyInfo;
            }
        }

        private static string ComposeHeader(TAppointment app, bool bShowFederatedAppointmentAsAwayText)
        {
            // The placeholder tokens are returned exactly as they stand. For example, a public
            // Busy entry with text display on gives the token, a colon, a space and the header. A
            // private entry, or one with text display off, gives the token alone. A public entry
            // of another type gives only the header.
            var placeholder = GetAppointmentTypePlaceHolder(app.ShowAs);

            // No Header if Subject is not public
            if (!bShowFederatedAppointmentAsAwayText || app.Sensitivity > Sensitivity.Normal)
            {
                return $"{placeholder}";
            }

            // Empty Header but type info is not empty
            if(!string.IsNullOrEmpty(placeholder))
            {
                return $"{placeholder}: {app.Header}";
            }

            // return public header if type info is empty
            return $"{app.Header}";
        }

        private static string GetAppointmentTypePlaceHolder(ShowAs showAs)
        {
            // Only Busy and OOF have a token; every other value returns an empty string.
            switch (showAs)
            {
                case ShowAs.Busy:
                    return "%ab%";
                case ShowAs.OOF:
                    return "%ao%";
            }
            return "";
        }

        private void CreateNewNumberStatusList()
        {
            // Devices that are not available contribute nothing. Keys are compared
            // case-insensitively. The finished dictionary is swapped in with one assignment, so
            // GetBusyStatus never sees a partly built list.
            Dictionary<string, ENumberStatus> newNumberStatusList = new Dictionary<string, ENumberStatus>(StringComparer.InvariantCultureIgnoreCase);
            foreach (UserDevice cDevice in m_UserDevices.Values)
            {
                if (cDevice.IsDeviceInStateAvailable)
                {
                    cDevice.AggregateNumberStatus(ref newNumberStatusList);
                }
            }

            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string key in newNumberStatusList.Keys)
                {
                    sb.AppendLine(String.Format("{0},{1}", key, newNumberStatusList[key]));
                }
                ClassTrace.TraceVerbose("CreateNewNumberStatusList", "{0} ({1}): New Number Status of all {0} devices:", m_Name, m_UserID, m_UserDevices.Count);
                STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
            }
 
            m_NumberStatusList = newNumberStatusList;
        }

        internal PublicationList PublicationList { get; }

        /// <summary>
        /// Builds the document from the site Guid, user id and name, and returns it serialized.
        /// </summary>
        internal string CreatePresenceDoc()
        {
            return PresenceDoc.Create(gSiteID.ToString(), m_UserID, m_Name).Serialize();
        }


        private RichUserState UpgradeToDoNotDisturb(RichUserState currentState, StringBuilder sb, string explanation)
        {
            // Only LoginWithOutCalls and Away become DoNotDisturb. Call states and logged-out
            // states are returned unchanged. The explanation is recorded only when verbose tracing
            // is on.
            switch (currentState)
            {
                case RichUserState.RichUserState_LoginWithOutCalls:
                case RichUserState.RichUserState_Away:
                    if (ClassTrace.TraceSwitch.TraceVerbose && !string.IsNullOrEmpty(explanation))
                    {
                        sb?.AppendLine($"{explanation}, so state is 'DoNotDisturb'");
                    }
                    return RichUserState.RichUserState_DoNotDisturb;
            }
            return currentState;
        }

        private RichUserState UpgradeToAway(RichUserState currentState, StringBuilder sb, string explanation)
        {
            // Only LoginWithOutCalls becomes Away. DoNotDisturb and call states are returned
            // unchanged.
            if (currentState != RichUserState.RichUserState_LoginWithOutCalls)
            {
                return currentState;
            }
            if (ClassTrace.TraceSwitch.TraceVerbose && !string.IsNullOrEmpty(explanation))
            {
                sb?.AppendLine($"{explanation}, so state is 'Away'");
            }
            return RichUserState.RichUserState_Away;
        }

        private RichUserState GetRichUserStateFromDeviceList()
        {
            // The trace buffer gets capacity only when verbose tracing is on.
            StringBuilder sb = new StringBuilder(ClassTrace.TraceSwitch.TraceVerbose ? 1000 : 0);
            bool bUserIsAwayStatusSet = false;
            bool bUserIsAway = true;
            // Starts true only when there are devices; any device with an enabled line clears it.
            // An empty device list therefore never counts as "all lines disabled".
            bool bAllLinesDisabled = m_UserDevices.Values.Count > 0;
            bool bAwayStatusSetByRest = false;
            bool bDndStatusSetByRest = false;
          

            RichUserState eReturn = RichUserState.RichUserState_LoginUnspecific;

            foreach (UserDevice cDevice in m_UserDevices.Values)
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    sb.AppendLine(cDevice.GetDeviceTraceInfo());
                }

                if (!cDevice.AllLinesDisabled)
                {
                    bAllLinesDisabled = false;
                }
                else if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    sb.AppendLine($"All lines are disabled for device {cDevice.DeviceSessionID}");
                }

                if (cDevice.IsUserLoginStateTrueByThisDevice(m_eLoginDeviceType))
                {
                    if (eReturn == RichUserState.RichUserState_LoginUnspecific) // don't overwrite active state
                    {
                        eReturn = RichUserState.RichUserState_LoginWithOutCalls;
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            sb.AppendLine("User get logged in state from this device");
                        }
                    }
                }

                // A busy line overrides the login-derived state, and so does dialing an external
                // partner below.
                if (cDevice.HasBusyLine)
                {
                    eReturn = RichUserState.RichUserState_CallingConnected;
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        sb.AppendLine($"device {cDevice.DeviceSessionID} has at least one busy (not ringing, not disabled, not free) line.");
                    }
                }

                if (cDevice.UserCallState != SimpleUserCallState.SUCS_UserHasNoCall)
                {
                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_DialingExternalPartner)
                    {
                        eReturn = RichUserState.RichUserState_CallingConnected;
                    }

                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_ActiceExternalPartner)
                    {
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            sb.AppendLine("User is active external no further check necessary.");
                        }
                        eReturn = RichUserState.RichUserState_DialingExternal;
                        // An active external or third-party call ends the loop. Later devices are
                        // not examined, which does not matter because the upgrades below leave
                        // call states unchanged.
                        break;
                    }

                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_Active3rdPartyDevice)
                    {
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            sb.AppendLine("User is active 3rd party no further check necessary.");
                        }
                        eReturn = RichUserState.RichUserState_ActiceIllegalState;
                        break;
                    }
                }

                // Away counts only from devices that log the user in for the configured login
                // device type. The user is away only if every such device that reports an away
                // state reports away. For example, one login device away and one not means not
                // away.
                if (cDevice.IsUserLoginStateTrueByThisDevice(m_eLoginDeviceType) && cDevice.IsAwayStatusSet)
                {
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        sb.AppendLine("Device can set away status and device is relevant (LoginDeviceType).");
                    }
                    bUserIsAwayStatusSet = true;
                    if (!cDevice.IsAway)
                    {
                        bUserIsAway = false;
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            sb.AppendLine("User is not away.");
                        }
                    }
                }


                bAwayStatusSetByRest |= cDevice.RegLessIsAway;
                bDndStatusSetByRest |= cDevice.RegLessIsDoNotDisturb;
            }

            // The overrides apply in priority order: all lines disabled, then DND set via REST,
            // then detected away, then away set via REST. Only the first matching condition is
            // applied.
            if (bAllLinesDisabled)
            {
                eReturn = UpgradeToDoNotDisturb(eReturn, sb, "All lines of all devices are disabled");
            }
            else if (bDndStatusSetByRest)
            {
                eReturn = UpgradeToDoNotDisturb(eReturn, sb, "One of the reg-less devices is in DoNotDisturb");
            }
            else if (bUserIsAwayStatusSet && bUserIsAway)
            {
                eReturn = UpgradeToAway(eReturn, sb, "User is away");
            }
            else if(bAwayStatusSetByRest)
            {
                eReturn = UpgradeToAway(eReturn, sb, "One of the reg-less devices is in Away");
            }

            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                ClassTrace.TraceVerbose("GetRichUserStateFromDeviceList", "{0}({1}) returns: {2}", m_Name, UserID, eReturn);
                STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
            }
            
            return eReturn;
        }

        private List<string> GetDeviceListNotInStateAvailable()
        {
            // Builds a new list each call, which NotifySync stores as the snapshot.
            List<string> lsUserDevicesNotInStateAvailable = new List<string>();
            foreach(UserDevice device in m_UserDevices.Values)
            {
                if(!device.IsDeviceInStateAvailable)
                {
                    lsUserDevicesNotInStateAvailable.Add(device.DeviceSessionID);
                }
            }
            return lsUserDevicesNotInStateAvailable;
        }

        private RichUserState GetRichStateFromDeviceListWithAlerting()
        {
            // Unlike GetRichUserStateFromDeviceList, this variant ignores busy lines and disabled
            // lines. It reports ringing as RingingExternal unless a device already gave
            // CallingConnected, and takes detected away from any device regardless of login type.
            bool bUserIsAwayStatusSet = false;
            bool bUserIsAway = true;
            bool bAwayStatusSetByRest = false;
            bool bDndStatusSetByRest = false;
            RichUserState eReturn = RichUserState.RichUserState_LoginUnspecific;
         
            foreach (UserDevice cDevice in m_UserDevices.Values)
            {
                if (cDevice.IsUserLoginStateTrueByThisDevice(m_eLoginDeviceType))
                {
                    if (eReturn == RichUserState.RichUserState_LoginUnspecific) // don't overwrite active state
                    {
                        eReturn = RichUserState.RichUserState_LoginWithOutCalls;
                    }
                }
                if (cDevice.UserCallState != SimpleUserCallState.SUCS_UserHasNoCall)
                {
                    if (eReturn != RichUserState.RichUserState_CallingConnected)
                    {
                        if (cDevice.UserCallState == SimpleUserCallState.SUCS_RingingExternalPartner)
                        {
                            eReturn = RichUserState.RichUserState_RingingExternal;
                        }
                    }

                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_DialingExternalPartner)
                    {
                        eReturn = RichUserState.RichUserState_CallingConnected;
                    }

                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_ActiceExternalPartner)
                    {
                        eReturn = RichUserState.RichUserState_DialingExternal;
                        break;
                    }

                    if (cDevice.UserCallState == SimpleUserCallState.SUCS_Active3rdPartyDevice)
                    {
                        eReturn = RichUserState.RichUserState_ActiceIllegalState;
                        break;
                    }
                }

                if (cDevice.IsAwayStatusSet)
                {
                    bUserIsAwayStatusSet = true;
                    if (!cDevice.IsAway)
                    {
                        bUserIsAway = false;
                    }
                }

                bDndStatusSetByRest |= cDevice.RegLessIsDoNotDisturb;
                bAwayStatusSetByRest |= cDevice.RegLessIsAway;
            }

            // DND set via REST wins; otherwise detected away or away set via REST upgrades the
            // state.
            if (bDndStatusSetByRest)
            {
                eReturn = UpgradeToDoNotDisturb(eReturn, null, string.Empty);
            }
            else if ((bUserIsAwayStatusSet && bUserIsAway) || bAwayStatusSetByRest)
            {
                eReturn = UpgradeToAway(eReturn, null, string.Empty);
            }

            return eReturn;
        }

        private UserDevice GetAddressedDeviceSync(string strDeviceSessionId)
        {
            UserDevice cUserDevice;
            // TryGetValue leaves the result null for an unknown session id, which the callers
            // test.
            m_UserDevices.TryGetValue(strDeviceSessionId, out cUserDevice);
            return cUserDevice;
        }

        private List<UserDevice> GetAllUserDevices()
        {
            // Returns a copy, so callers can iterate while devices are added or removed.
            return m_UserDevices.Values.ToList();
        }

        internal UserDevice GetUserDevice(string sessionId)
        {
            UserDevice cUserDevice;

            if (!m_UserDevices.TryGetValue(sessionId, out cUserDevice))
            {
                return null;
            }

            return cUserDevice;
        }

        private void CreateAppointmentTriggers()
        {
            if (m_Appointments == null)
            {
                return;
            }

            // Picks the earliest future value of NextOrLast across all appointments. When there is
            // none the result is default, and no trigger is scheduled.
            var nextAppointmentChange = m_Appointments.Values.Select(x => x.NextOrLast()).OrderBy(x => x).Where(x => x >= DateTimeOffset.UtcNow).FirstOrDefault();

            if (nextAppointmentChange == default)
            {
                return;
            }

            // Uses the manager field directly, so the manager must be set. The
            // PresentitiySiteManager setter and NotifySync call this only for local contexts.
            m_PresentitySiteManager.EnqueueNotifyTrigger(new NotifyTrigger(nextAppointmentChange.UtcDateTime, this));

            if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
            {
                m_Appointments.Values.ToList().ForEach(x =>
                {
                    ClassTrace.TraceVerbose("CreateAppointmentTriggers", $"UserId: {UserID}, Id: {x.Id}, {x.StartTime} -> {x.EndTime}, Header: {x.Header}, ShowAs: {x.ShowAs}, Sensitivity: {x.Sensitivity}");
                });
            }

            ClassTrace.Trace("CreateAppointmentTriggers", $"UserId: {UserID}, Next trigger {nextAppointmentChange}");
        }

        private void CreateSyncTriggers()
        {
            if (null == m_PresentitySiteManager)
            {
                ClassTrace.TraceWarning("CreateSyncTriggers", "PresentitySiteManager object was not initialized yet");
                return;
            }

            if (!IsLocalPresentitiy)
            {
                ClassTrace.TraceWarning("CreateSyncTriggers", "Triggers can only be created for the local site!");
                return;
            }

           
            // The away/DND trigger is scheduled only when one of the flags is set and the expiry
            // is finite and still ahead.
            if (m_bDoNotDisturb || m_bIsAway)
            { 
                if (!m_dAwayExpirationDate.Equals(DateTime.MaxValue) && m_dAwayExpirationDate > DateTime.UtcNow)
                {
                    ClassTrace.TraceInfo("CreateSyncTriggers", "Away or DND for user {0} ({1}) will expire at {2} ({3})", 
                        m_Name, m_UserID, m_dAwayExpirationDate, m_dAwayExpirationDate.Ticks);
                    m_PresentitySiteManager.EnqueueNotifyTrigger(new NotifyTrigger(m_dAwayExpirationDate, this));
                }
            }
          
            // The appointment text trigger is scheduled for a future, finite expiry. A MinValue
            // expiry fails the first test.
            if (m_dAppointmentExpirationDate > DateTime.UtcNow && !m_dAppointmentExpirationDate.Equals(DateTime.MaxValue))
            {
                ClassTrace.TraceInfo("CreateSyncTriggers", "AppointmentText for user {0} ({1}) will expire at {2}", m_Name, m_UserID, m_dAppointmentExpirationDate);
                m_PresentitySiteManager.EnqueueNotifyTrigger(new NotifyTrigger(m_dAppointmentExpirationDate, this));
            }
        }

        public List<KeyValuePair<string, TUserDevice>> GetUserDevices()
        {
            List<KeyValuePair<string, TUserDevice>> lUserDevices = new List<KeyValuePair<string, TUserDevice>>();
            foreach (KeyValuePair<string,UserDevice> cEntry in m_UserDevices)
            {
                // Each device is converted to its transport object, keyed by session id.
                lUserDevices.Add(new KeyValuePair<string, TUserDevice>(cEntry.Key, cEntry.Value.CreateTransportObject(m_UserID)));
            }
            return lUserDevices;
        }

        public void ResendUserStatus()
        {    
            // Sends the last phonebook status as both the old and the new status, with the plain
            // away text rather than the appointment text, and the current busy info.
            NotifyPhonebookStateToCDSAction.EnqueueUserStatus(
                m_iSiteID, m_UserID,
                m_LastPhonebookStatus, m_LastPhonebookStatus, 
                m_sAwayText, m_bFwdToVoicemail, m_bFwdToNumber, m_sFwdNumber,
                m_BusyInfoAppointmentList);
        }

        /// <summary>
        /// The last status received for a user of another site. SetStatus accepts a newer status
        /// under its own lock.
        /// </summary>
        class ExternalUserStatus
        {
            public ExternalUserStatus()
            {
                m_LockObj = new object();
                eUserState = RichUserState.RichUserState_NA;
                sAwayText = string.Empty;
                dStatusDate = DateTime.MinValue;
                bFwdToNumber = false;
                bFwdToVoicemail = false;
                sFwdNumber = string.Empty;
            }

            public ExternalUserStatus(RichUserState eState, DateTime dDate, string sAwayText, bool bFwdToVoicemail, bool bFwdToNumber, string sFwdNumber)
            {
                m_LockObj = new object();
                eUserState = eState;
                dStatusDate = dDate;
                this.sAwayText = sAwayText;
                this.sFwdNumber = sFwdNumber;
                this.bFwdToVoicemail = bFwdToVoicemail;
                this.bFwdToNumber = bFwdToNumber;
            }

            /// <summary>
            /// Accepts only a strictly newer date. The first difference found in away text, forward
            /// number, voicemail flag or number flag marks the rich presence config as changed. For
            /// example, a new date with the same text but a new forward number sets the flag. All
            /// fields are then overwritten.
            /// </summary>
            public bool SetStatus(RichUserState eState, DateTime dDate, string sAwayText, bool bFwdToVoicemail, bool bFwdToNumber, string sFwdNumber, out bool bRichPresenceConfigChanged)
            {
                bRichPresenceConfigChanged = false;
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("SetStatus", "New State: {0}, New Date {1}, Old Date {2}", eState, dDate, dStatusDate);
                }
                lock(m_LockObj)
                {
                    if (dStatusDate < dDate)
                    {
                        if(!this.sAwayText.Equals(sAwayText))
                        {
                            bRichPresenceConfigChanged = true;
                        }
                        else if (!this.sFwdNumber.Equals(sFwdNumber))
                        {
                            bRichPresenceConfigChanged = true;
                        }
                        else if (!this.bFwdToVoicemail.Equals(bFwdToVoicemail))
                        {
                            bRichPresenceConfigChanged = true;
                        }
                        else if (!this.bFwdToNumber.Equals(bFwdToNumber))
                        {
                            bRichPresenceConfigChanged = true;
                        }
                        eUserState = eState;
                        dStatusDate = dDate;
                        this.sAwayText = sAwayText;
                        this.bFwdToNumber = bFwdToNumber;
                        this.bFwdToVoicemail = bFwdToVoicemail;
                        this.sFwdNumber = sFwdNumber;
                        return true;
                    }
                    return false;
                }
            }

            object m_LockObj;
            internal RichUserState eUserState;
            internal DateTime dStatusDate;
            internal string sAwayText;
            internal bool bFwdToNumber;
            internal bool bFwdToVoicemail;
            internal string sFwdNumber;
        }

        internal bool IsMobileDeviceRegistered(string applicationId)
        {
            // applicationId is used as the device session key.
            return m_UserDevices.ContainsKey(applicationId);
        }

        internal bool IsUserInAppointment(out bool bIncludesFederatedAppointments, out ShowAs showAs)
        {
            TraceFederatedPresenceInfo("IsUserInAppointment");
            showAs = ShowAs.Free;

            // Federated appointments count only when both showing away by appointment and busy
            // info processing are on.
            bIncludesFederatedAppointments = m_bShowMeAwayByFederatedAppointment && m_ProcessBusyInfo;

            // Uses infoOnly, so the stored busy list and a current appointment are left unchanged.
            // The current appointment is still cleared when none is ongoing.
            var result = InAppointment(out var _, out showAs, out var _, infoOnly: true);

            ClassTrace.TraceInfo("IsUserInAppointment", $"{Name} ({UserID}): bIncludesFederatedAppointments: {bIncludesFederatedAppointments}, ShowAs: {showAs}, Result: {result}");

            return result;
        }

        private void TraceFederatedPresenceInfo(string methodName)
        {
            // Writes the federated presence settings and the appointment count only when verbose
            // tracing is on.
            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                ClassTrace.TraceVerbose(methodName, $"FedInfo: CalendarSyncEnabled/FederatedUser: {m_ProcessBusyInfo}, ShowMeFed: {m_bShowMeAwayByFederatedAppointment}, ShowFedText: {m_bShowFederatedAppointmentAsAwayText}, Appointments: {m_Appointments?.Count ?? 0}, user {m_Name}");
            }
        }
    }
}
