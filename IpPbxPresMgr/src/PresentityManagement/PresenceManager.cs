/*
 * Tracks presence state for users spread across PBX sites. One shared instance holds a site
 * manager per site Guid, an address-to-context lookup, and subscriptions indexed both by
 * subscriber and by subscription ID; each of these three structures has its own lock. A full load
 * from CDS runs Reset, then adds sites, routing, trunks and users, then builds the
 * signalling-relation manager. An incremental update instead upserts sites and users, removes
 * users missing from the new configuration, and queues a status resend to every site. The
 * performance counters are static, stay null until InitAllCounters creates them, and are checked
 * for null at most places that use them.
 */
namespace IpPbxPresMgr.PresentityManagement
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics;

    using SWConfigDataSharedLib.Tracing;
    using IpPbxPresMgr.PresentityManagement.ActionItems;
    using IpPbxCDSSharedServiceLib.Config;
    using IpPbxCDSSharedServiceLib.CommonModules;
    using IpPbxCDSSharedServiceLib.CDS.DataContracts;
    using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;

    using IpPbxPresMgrSubs;

    #endregion

    class PresenceManager
    {
        #region private fields 
        /// <summary>
        /// Trace channel for this class; every method here logs through it under its own method
        /// name.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.MODULE_IPPBXPRESENCEMGR, typeof(PresenceManager));
        /// <summary>
        /// The instance that GetPresentitiyManager creates on its first call and returns on every
        /// later call.
        /// </summary>
        private static PresenceManager ms_PresenceManager = null;

        /// <summary>
        /// Maps an address string (a number or a user name) to the context that owns it. Entries
        /// are stored exactly as passed to the SetPresentityContextAdressNumbers overloads, while
        /// the string lookup lowercases its argument before searching.
        /// </summary>
        private Dictionary<string, PresentitiyContext> m_AddressList;

        /// <summary>
        /// One manager per site, keyed by site Guid. AddSite, AddPresentityContext and
        /// UpdatePresentityContext each create a missing entry on demand, so a site can appear here
        /// before its configuration data arrives.
        /// </summary>
        private Dictionary<Guid, PresentitiySiteManager> m_SiteManagerList;
        /// <summary>
        /// Guards m_AddressList only; site and subscription data use their own locks, so holding
        /// this one does not block site lookups.
        /// </summary>
        private object m_AdressListMutex = new object();
        /// <summary>
        /// Guards m_SiteManagerList. Stop takes the subscription lock while holding this one, so
        /// that is the nesting order used in this class.
        /// </summary>
        private object m_SiteManagerListMutex = new object();

        /// <summary>
        /// Subscriptions grouped first by subscriber and then by subscription ID, so every
        /// subscription of one subscriber can be dropped at once.
        /// </summary>
        private Dictionary<QualilifiedEntityID, Dictionary<long, Subscription>> m_SubscriptionList;
        /// <summary>
        /// Flat index from subscription ID to subscription, used by GetSubscription;
        /// AddSubscription and RemoveSubscription update it together with m_SubscriptionList.
        /// </summary>
        private Dictionary<long, Subscription> m_SubscriptionRefList;
        private object m_SubscriptionListMutex = new object();

        #endregion

        /// <summary>
        /// Static counters shared by every instance; each stays null until InitAllCounters runs,
        /// which is why the update sites test them first.
        /// </summary>
        internal static PerformanceCounter ms_SiteCounter = null;
        internal static PerformanceCounter ms_SubsCounter = null;
        internal static PerformanceCounter ms_SubsPerSecondsCounter = null;
        internal static PerformanceCounter ms_NotifyPerSecondsCounter = null;
        internal static PerformanceCounter ms_NotifyDataPerSecondsCounter = null;
        internal static PerformanceCounter ms_PresentityContextCounter = null;
        internal static PerformanceCounter ms_StatusChangesPerSecondCounter = null;
        internal static PerformanceCounter ms_AllActivityQueueLengthCounter = null;
        internal static PerformanceCounter ms_NotifyPhonebookStatePerSecond = null;
        internal static PerformanceCounter ms_IntersiteNotifiesPerSecond = null;

        /// <summary>
        /// Set to true by Stop and otherwise written only by the constructor; read through the
        /// Stopped property.
        /// </summary>
        private bool m_bStopped;
        /// <summary>
        /// Only stored and returned here; nothing in this class branches on it.
        /// </summary>
        private bool m_bIsMasterOrStandalone;

        /// <summary>
        /// Returns the shared instance, creating it on the first call. Later calls, including those
        /// made from inside this class, get the same object.
        /// </summary>
        public static PresenceManager GetPresentitiyManager()
        {
            if (ms_PresenceManager == null)
            {
                ms_PresenceManager = new PresenceManager( );
            }

            return ms_PresenceManager;
        }

        internal bool IsMasterOrStandalone
        {
            get { return m_bIsMasterOrStandalone; }
            set { m_bIsMasterOrStandalone = value; }
        }

        /// <summary>
        /// Inserts a site manager or refreshes an existing one with the master and standby host
        /// names, SIP realm and numeric site ID. It also registers the site with SipRealmList and,
        /// when the numeric ID matches iLocalSiteID, makes this manager the local one. Errors are
        /// logged and reported as false instead of being thrown; the callers in this class ignore
        /// the return value.
        /// </summary>
        public bool AddSite(TPresenceConfiguration.TIpPbxSite site, int iLocalSiteID)
        {
            try
            {
                ClassTrace.TraceInfo("AddSite", "({0})", site.sServerHost);
                PresentitiySiteManager siteManager = null;
                lock (m_SiteManagerListMutex)
                {
                    // An existing manager is kept and only its configuration fields are
                    // overwritten, so the contexts it already holds survive a configuration
                    // update.
                    if (m_SiteManagerList.ContainsKey(site.gSiteID))
                    {
                        siteManager = m_SiteManagerList[site.gSiteID];
                        ClassTrace.TraceInfo("AddSite", "Found");
                        siteManager.FQDNMaster = site.sServerHost;
                        siteManager.FQDNStandby = site.sStandbyServerHost;
                        siteManager.SipRealm = site.sSipRealm;
                        siteManager.iSiteID = site.iSiteID;
                    }
                    else
                    {
                        siteManager = new PresentitiySiteManager(this, site.gSiteID);
                        siteManager.FQDNMaster = site.sServerHost;
                        siteManager.FQDNStandby = site.sStandbyServerHost;
                        siteManager.SipRealm = site.sSipRealm;
                        siteManager.iSiteID = site.iSiteID;
                        m_SiteManagerList.Add(site.gSiteID, siteManager);
                        // Counts only newly created managers; refreshing a known site leaves the
                        // site counter unchanged.
                        if (PresenceManager.ms_SiteCounter != null)
                            PresenceManager.ms_SiteCounter.Increment();
                        ClassTrace.TraceInfo("AddSite", "New");
                    }


                    // Runs for both new and known sites, and it runs while the site lock is still
                    // held.
                    SipRealmList.AddSite(site);

                    // Example: with iLocalSiteID 3, the site whose iSiteID is 3 becomes the static
                    // LocalPresentitySiteManager. GetPresentityContext then uses that manager
                    // whenever it is given Guid.Empty.
                    if (iLocalSiteID == site.iSiteID)
                    {
                        ClassTrace.TraceInfo("AddSite", "Local site Manager set.");
                        PresentitiySiteManager.LocalPresentitySiteManager = siteManager;
                    }

                }
                return true;
            }
            catch (Exception error)
            {
                ClassTrace.TraceError("AddSite", "Adding sSite failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true);

                return false;
            }

        }

        /// <summary>
        /// Translates the numeric site ID to a Guid through SipRealmList and returns that manager's
        /// master host name. It throws ArgumentException if no manager exists for the Guid.
        /// </summary>
        public string GetMasterBySiteID(int iSiteID)
        {
            lock (m_SiteManagerListMutex)
            {
                Guid guidSiteID = SipRealmList.GetGuidSiteID(iSiteID);
                if (m_SiteManagerList.ContainsKey(guidSiteID))
                {
                    return m_SiteManagerList[guidSiteID].FQDNMaster;
                }

                throw new ArgumentException("Site not found");
            }
        }

        /// <summary>
        /// Makes sure the counters exist and then zeroes the four counters that track current
        /// totals (sites, subscribers, contexts, queued actions). The per-second rate counters are
        /// left as they are.
        /// </summary>
        internal static void ResetAllCounters()
        {
            InitAllCounters();

            ClassTrace.TraceInfo("ResetAllCounters", "()");

            if (PresenceManager.ms_SiteCounter != null) PresenceManager.ms_SiteCounter.RawValue = 0;
            if (PresenceManager.ms_SubsCounter != null) PresenceManager.ms_SubsCounter.RawValue = 0;
            if (PresenceManager.ms_PresentityContextCounter != null) PresenceManager.ms_PresentityContextCounter.RawValue = 0;
            if (PresenceManager.ms_AllActivityQueueLengthCounter != null) PresenceManager.ms_AllActivityQueueLengthCounter.RawValue = 0;
            
        }

        /// <summary>
        /// Logs the version of both assemblies and creates every counter on the first call only.
        /// The guard tests only ms_SiteCounter, so all ten counters are created together or not at
        /// all.
        /// </summary>
        internal static void InitAllCounters()
        {
            ClassTrace.Trace("***", "IpPbxCDSSharedServiceLib: PV:{0} FV:{1}\n", typeof(EntityID).Assembly.GetName().Version.ToString(), System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(EntityID).Assembly.Location).FileVersion);
            ClassTrace.Trace("***", "IpPbxPresMgr: PV:{0} FV:{1}\n", typeof(PresenceManager).Assembly.GetName().Version.ToString(), System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(PresenceManager).Assembly.Location).FileVersion);
            ClassTrace.TraceInfo("InitAllCounters", "()");

            if (ms_SiteCounter == null)
            {
                 ms_SiteCounter                  = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.SiteCount, false);
                 ms_SubsCounter                  = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.SubscriberCount, false);
                 ms_SubsPerSecondsCounter        = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.SubscribesPerSecond, false);
                 ms_NotifyPerSecondsCounter      = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.NotifiesPerSecond, false);
                 ms_NotifyDataPerSecondsCounter  = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.NotifiesDataPerSecond, false);
                 ms_PresentityContextCounter     = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PresentityContextCount, false);
                 ms_StatusChangesPerSecondCounter= SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.StatusChangesPerSecond, false);
                 ms_AllActivityQueueLengthCounter= SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.AllActionsCountInQueue, false);
                 ms_NotifyPhonebookStatePerSecond = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.NotifyPhonebookState, false);
                 ms_IntersiteNotifiesPerSecond = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.IntersiteNotifiesPerSecond, false);

                ClassTrace.TraceInfo("InitAllCounters", "() done");
            }
            else
            {
                ClassTrace.TraceInfo("InitAllCounters", "() skipped");
            }

        }

        /// <summary>
        /// Builds empty collections with capacity hints. The counters are zeroed only if they
        /// already exist. The default empty SigRelAuthManager keeps SignalRelationManager non-null
        /// before any configuration has been loaded.
        /// </summary>
        public PresenceManager()
        {
            ClassTrace.TraceInfo("ctor", "()");

            m_AddressList   = new Dictionary<string,PresentitiyContext>(1000);

            m_SiteManagerList = new Dictionary<Guid,PresentitiySiteManager>(10);
                        
            if (ms_SiteCounter != null && ms_PresentityContextCounter != null)
            {
                ms_SiteCounter.RawValue = 0;
                ms_SubsCounter.RawValue = 0;
                ms_PresentityContextCounter.RawValue = 0;
            }

            // Stays null until a caller assigns cIntersiteSubscriptionManager; until then
            // TraceToServer sends nothing.
            m_cIntersiteSubscriptionManager = null;

            m_SubscriptionList      = new Dictionary<QualilifiedEntityID, Dictionary<long, Subscription>>(100);
            m_SubscriptionRefList   = new Dictionary<long, Subscription>(200);

            m_bStopped = false;

            m_cSigRelAuthManager = new SigRelAuthManager( );

        }

        /// <summary>
        /// Same lookup as GetMasterBySiteID, but it returns the standby host name; an unknown site
        /// throws ArgumentException.
        /// </summary>
        public string GetStandbyBySiteID(int iSiteID)
        {
            lock (m_SiteManagerListMutex)
            {
                Guid guidSiteID = SipRealmList.GetGuidSiteID(iSiteID);
                if (m_SiteManagerList.ContainsKey(guidSiteID))
                {
                    return m_SiteManagerList[guidSiteID].FQDNStandby;
                }

                throw new ArgumentException("Site not found");
            }
        }

        /// <summary>
        /// Tears everything down under the site lock: it stops and clears each site manager, then
        /// empties the realm list, the address map and the site map, resets the counters, and
        /// clears the per-subscriber subscription map. Errors are logged and rethrown.
        /// InitWithConfigurationFromCDS calls this before it rebuilds.
        /// </summary>
        public void Reset()
        {
            ClassTrace.TraceInfo("Reset", "()");
            try
            {
                lock (m_SiteManagerListMutex)
                {
                    // Each manager is stopped before it is cleared, so it is no longer active
                    // while its contents are being emptied.
                    foreach (PresentitiySiteManager siteManager in m_SiteManagerList.Values)
                    {
                        siteManager.Stop();
                        siteManager.Clear();
                    }

                    SipRealmList.Clear();

                    m_AddressList.Clear();
                    m_SiteManagerList.Clear();

                    ResetAllCounters();

                    m_SubscriptionList.Clear();
                }

            }
            catch (Exception error)
            {
                ClassTrace.TraceError("Reset", "Failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true );

                throw;
            }
        }

        /// <summary>
        /// Asks every site manager to add its context IDs to a single dictionary, which works as a
        /// set. UpdateUserGroupSignalRelationConfig removes IDs from it as users are confirmed, and
        /// whatever is left over gets deleted.
        /// </summary>
        private Dictionary<IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID, IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID> GetAllPresentityContextIds()
        {
            Dictionary<IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID, IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID> colIDs = 
                    new Dictionary<IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID, IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID>(200);

            lock (m_SiteManagerListMutex)
            {
                foreach (PresentitiySiteManager siteManager in m_SiteManagerList.Values)
                {
                    siteManager.GetAllPresentityContextIds(colIDs);
                }
            }

            return colIDs;
        }

        /// <summary>
        /// Finds or creates the site manager for context.gSiteID and adds the context to it. A
        /// failure inside siteManager.Add is logged and swallowed by the inner catch. The outer
        /// catch handles the remaining errors: it removes the user from the manager if one was
        /// found, and then rethrows.
        /// </summary>
        public void AddPresentityContext(PresentitiyContext context)
        {
            PresentitiySiteManager siteManager = null;
            try
            {
                ClassTrace.TraceInfo("AddPresentityContext", "({0},{1},{2})", context.iSiteID, context.Name, context.UserID);
                lock (m_SiteManagerListMutex)
                {
                    if (m_SiteManagerList.ContainsKey(context.gSiteID))
                    {
                        siteManager = m_SiteManagerList[context.gSiteID];
                    }
                    else
                    {
                        siteManager = new PresentitiySiteManager(this, context.gSiteID);

                        m_SiteManagerList.Add(context.gSiteID, siteManager);
                        if (PresenceManager.ms_SiteCounter != null)
                            PresenceManager.ms_SiteCounter.Increment();
                    }
                }

                try
                {
                    siteManager.Add(this, context);
                }
                catch (Exception error)
                {
                    ClassTrace.TraceError("AddPresentityContext", "Failed with {0}", error.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true );
                }
            }
            catch (Exception error)
            {
                ClassTrace.TraceError("AddPresentityContext", "Failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true );

                if (siteManager != null)
                {
                    siteManager.Remove(context.UserID);
                }

                throw;
            }
        }

        /// <summary>
        /// Removes the user from its site's manager. An unknown site raises ArgumentException,
        /// which the catch logs and rethrows. If Remove itself throws, the catch calls Remove once
        /// more before rethrowing.
        /// </summary>
        public void RemovePresentityContext(PresentitiyContext context)
        {
            PresentitiySiteManager siteManager = null;
            try
            {
                ClassTrace.TraceInfo("RemovePresentityContext", "({0},{1},{2})", context.iSiteID, context.Name, context.UserID);
                lock (m_SiteManagerListMutex)
                {
                    if (m_SiteManagerList.ContainsKey(context.gSiteID))
                    {
                        siteManager = m_SiteManagerList[context.gSiteID];
                    }
                    else // gibt es die Site gar nicht
                    {
                        throw new ArgumentException("Site not found");
                    }
                }

                siteManager.Remove(context.UserID);
            }
            catch (Exception error)
            {
                ClassTrace.TraceError("AddPresentityContext", "Failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true );

                if (siteManager != null)
                {
                    siteManager.Remove(context.UserID);
                }

                throw;
            }
        }

        /// <summary>
        /// Upserts a user. It first resolves or creates the site manager through the Guid that
        /// SipRealmList returns for iSiteID. A known user gets only its name, login device type and
        /// forwarding data refreshed. An unknown user is created from every argument and added. The
        /// context is returned either way.
        /// </summary>
        public PresentitiyContext UpdatePresentityContext(int iSiteID, 
                                                          int UserID, 
                                                          string Name,
                                                          LoginDeviceType eLoginDeviceType,
                                                          bool bFwdToVoiceMail, 
                                                          bool bFwdToNumber, 
                                                          string sFwdNum,
                                                          bool bAway,
                                                          bool bDoNotDisturb,
                                                          string sAwayText,
                                                          DateTime dExpirationDate,
                                                          string sAppointmentText,
                                                          DateTime dAppointmentExpirationDate,
                                                          bool   bProcessBusyInfo,
                                                          bool bShowMeAwayByFederatedAppointment,
                                                          bool bShowFederatedAppointmentAsAwayText)
        {
            PresentitiySiteManager siteManager = null;
            PresentitiyContext context         = null;
            try
            {
                lock (m_SiteManagerListMutex)
                {
                    if (m_SiteManagerList.ContainsKey(SipRealmList.GetGuidSiteID(iSiteID)))
                    {
                        siteManager = m_SiteManagerList[SipRealmList.GetGuidSiteID(iSiteID)];
                    }
                    else
                    {
                        siteManager = new PresentitiySiteManager(this, SipRealmList.GetGuidSiteID(iSiteID));

                        m_SiteManagerList.Add(SipRealmList.GetGuidSiteID(iSiteID), siteManager);
                        if (PresenceManager.ms_SiteCounter != null) PresenceManager.ms_SiteCounter.Increment();
                    }
                }


                // In the update path the away, do-not-disturb, expiry, appointment and busy-info
                // arguments are ignored; they take effect only when a new context is created.
                if (siteManager.Contains(UserID))
                {
                    context = siteManager.Get(UserID);

                    context.UpdateConfigData(Name, eLoginDeviceType, bFwdToVoiceMail, bFwdToNumber, sFwdNum);

                    ClassTrace.TraceVerbose("UpdatePresentityContext", "({0},{1},{2} updated)", iSiteID, Name, UserID);
                }
                else
                {
                    ClassTrace.TraceVerbose("UpdatePresentityContext", "({0},{1},{2} adding...)", iSiteID, Name, UserID);
                    // A new context starts with an empty appointment list. AddOrUpdateSingleUser
                    // fills in the appointments afterwards through SetAppointmentsSync.
                    context = new PresentitiyContext(iSiteID, 
                                                     UserID, 
                                                     Name, 
                                                     eLoginDeviceType,
                                                     sAwayText,
                                                     bFwdToVoiceMail, 
                                                     bFwdToNumber, 
                                                     sFwdNum,
                                                     bAway,
                                                     bDoNotDisturb,
                                                     dExpirationDate,
                                                     sAppointmentText,
                                                     dAppointmentExpirationDate,
                                                     bProcessBusyInfo,
                                                     new List<TAppointment>(),
                                                     bShowMeAwayByFederatedAppointment,
                                                     bShowFederatedAppointmentAsAwayText);

                    siteManager.Add(this, context);

                    ClassTrace.TraceVerbose("UpdatePresentityContext", "({0},{1},{2} added)", iSiteID, Name, UserID);
                }

                return context;
            }
            catch (Exception error)
            {
                ClassTrace.TraceError("UpdatePresentityContext", "Failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true );

                // context is non-null once the user has been found or created, so a failure after
                // that point removes the user from the site manager. This applies to a user that
                // already existed as well.
                if (siteManager != null && context != null)
                {
                    siteManager.Remove(context.UserID);
                }

                throw;
            }
        }

        /// <summary>
        /// Turns the numeric site ID of the entity into a Guid through SipRealmList and delegates
        /// to the Guid overload.
        /// </summary>
        public PresentitiyContext GetPresentityContext(EntityID cEntityID)
        {
            return GetPresentityContext(SipRealmList.GetGuidSiteID(cEntityID.iSiteID), cEntityID.iEntityID);
        }

        /// <summary>
        /// Guid.Empty selects the local site manager set by AddSite. Any other Guid must name a
        /// known site, or ArgumentException is thrown.
        /// </summary>
        public PresentitiyContext GetPresentityContext(Guid SiteID, int UserID)
        {
            PresentitiySiteManager siteManager = null;
            if (SiteID == Guid.Empty)
            {
                siteManager = PresentitiySiteManager.LocalPresentitySiteManager;
            }
            else
            {
                lock (m_SiteManagerListMutex)
                {
                    if (!m_SiteManagerList.ContainsKey(SiteID))
                    {
                        throw new ArgumentException(String.Format("Site with id {0} not found", SiteID));
                    }

                    siteManager = m_SiteManagerList[SiteID];
                }
            }

            return siteManager.Get(UserID);
        }

        /// <summary>
        /// Lowercases the address and returns the owning context, or null when no entry matches;
        /// unlike the Guid overload, this one does not throw for a miss.
        /// </summary>
        public PresentitiyContext GetPresentityContext(string sAddress)
        {
            lock (m_AdressListMutex)
            {
                PresentitiyContext context = null;
                if (m_AddressList.TryGetValue(sAddress.ToLowerInvariant(), out context))
                    return context;
                else
                    return null;
            }
        }

        /// <summary>
        /// Registers every address of the context, all or nothing against existing entries. The
        /// first loop rejects the whole list before inserting anything if any address is already
        /// taken. After the inserts, the list is stored on the context.
        /// </summary>
        internal void SetPresentityContextAdressNumbers(PresentitiyContext context)
        {
            List<string> addresses = context.AdressList;

            lock (m_AdressListMutex)
            {
                // If the same address appears twice in the list, it passes this check, and then
                // Dictionary.Add throws part-way through the second loop.
                foreach (string sAdress in addresses)
                {
                    if (m_AddressList.ContainsKey(sAdress))
                    {
                        throw new ArgumentException ("Context with same address is already in context repository");
                    }
                }

                foreach (string sAdress in addresses)
                {
                    m_AddressList.Add(sAdress, context);
                }

                context.SetAddressNumbers(addresses);
            }
            
        }

        /// <summary>
        /// Replaces a context's addresses. It first deletes every address the context currently
        /// holds, then adds the new ones, skipping any address owned by another context. Example:
        /// the context holds "100" and "alice", the new list is "100" and "101", and "101" belongs
        /// to bob. Afterwards "100" maps to this context and "101" still maps to bob.
        /// </summary>
        internal void SetPresentityContextAdressNumbers(PresentitiyContext context, List<string> NewAddressNumberList)
        {
            lock (m_AdressListMutex)
            {
                // Removal goes by key alone; it does not check that the entry points at this
                // context.
                foreach (string sNumber in context.CurrentAdressNumbers)
                {
                    if (m_AddressList.ContainsKey(sNumber))
                    {
                        ClassTrace.TraceVerbose("SetPresentityContextAdressNumbers", "Remove Address {0} to {1}", sNumber, context.Name);
                        m_AddressList.Remove(sNumber);
                    }
                }

                // An exception while adding is logged and not rethrown, so the map can end up
                // holding only part of the new list. This overload does not call SetAddressNumbers
                // on the context.
                try
                {
                    foreach (string sNumber in NewAddressNumberList)
                    {
                        if (m_AddressList.ContainsKey(sNumber))
                        {
                            PresentitiyContext presContext = (PresentitiyContext)m_AddressList[sNumber];
                            ClassTrace.TraceError("SetPresentityContextAdressNumbers", "Add Address {0} to {1} failed because {2} is already owning this address", sNumber, context.Name, presContext.Name);
                            continue;
                        }

                        m_AddressList.Add(sNumber, context);
                    }
                }
                catch (Exception error)
                {
                    ClassTrace.TraceError("SetPresentityContextAdressNumbers", "failed with {0}", error.Message);
                    ClassTrace.TraceException(error, true );
                }
            }
        }

        /// <summary>
        /// Queues one SendAllStatusInformationAction per site manager for the given port. The work
        /// runs later through each manager's action queue, not on this thread.
        /// </summary>
        public void EnqueueSendAllStatusInformationActions(int iPortID)
        {
            lock (m_SiteManagerListMutex)
            {
                foreach (PresentitiySiteManager siteManager in m_SiteManagerList.Values)
                {
                    siteManager.AddAction(new SendAllStatusInformationAction(siteManager, iPortID));
                }
            }
        }

        /// <summary>
        /// Sets the stopped flag, stops each site manager, and then unsubscribes every subscription
        /// with the Shutdown reason. All of this happens while the site lock is held.
        /// </summary>
        internal void Stop()
        {
            lock (m_SiteManagerListMutex)
            {
                m_bStopped = true;

                foreach (PresentitiySiteManager siteManager in m_SiteManagerList.Values)
                {
                    siteManager.Stop();
                }

                RemoveAllSubscriptions();
            }
        }

        internal bool Stopped
        {
            get { return m_bStopped; }
        }

        /// <summary>
        /// Rebuilds the whole state from a CDS configuration. Reset runs first, then sites are
        /// added so that each manager has its hosts and realm and the local manager is chosen
        /// before users attach. Routing and trunk managers are then initialised, each user gets a
        /// fresh context and address list, and finally the signalling-relation manager is replaced.
        /// </summary>
        internal void InitWithConfigurationFromCDS(TPresenceConfiguration config)
        {
            ClassTrace.TraceInfo("InitWithConfigFromCDS", "()");

            Reset();

            foreach (TPresenceConfiguration.TIpPbxSite site in config.colSiteList)
            {
                AddSite(site, config.iLocalSiteID);
            }

            RoutingManager.InitFromCDS(config.lcRoutings);
            TrunkDeviceManager.InitFromCDS(config.colTrunks);

            foreach (TPresenceConfiguration.TUser user in config.colUserList)
            {
                PresentitiyContext presContext = new PresentitiyContext(user.iSiteID, user.iUserID, user.sName, user.eLoginDeviceType, user.sAwayText,
                                                                        user.bUncondionalForwardingEnabledToVoiceMail,
                                                                        user.bUncondionalForwardingEnabledToNumber,
                                                                        user.sUnconditionalForwadingNumber,
                                                                        user.bIsAway,
                                                                        user.bDoNotDisturb,
                                                                        user.dAwayExpirationDate,
                                                                        user.sAppointmentText,
                                                                        user.dAppointmentExpirationDate,
                                                                        user.ProcessBusyInfo,
                                                                        user.Appointments,
                                                                        user.ShowMeAwayFromFederatedAppointments,
                                                                        user.ShowFederatedAppointmentAsAwayText);

                AddPresentityContext(presContext);

                // A user's addresses are their numbers followed by their name; for example numbers
                // "201" and "202" for user "alice" give "201", "202", "alice".
                List<string> NumberList = new List<string>(user.asNumbers);
                NumberList.Add(presContext.Name);
                presContext.SetAddressNumbers(NumberList);
            }

            // The new manager is fully built before it is assigned, so readers of
            // SignalRelationManager see either the old instance or the complete new one.
            SigRelAuthManager signalRelationManager = new SigRelAuthManager(config.colSignalRelationList.ToArray(), config.colGroupList.ToArray(), config.colUserList.Count);
            m_cSigRelAuthManager = signalRelationManager;
        }

        /// <summary>
        /// Applies a configuration without a full reset. It takes a snapshot of all current context
        /// IDs, then upserts the sites and users and strikes each configured user from the
        /// snapshot. User entries still left in the snapshot are removed. After that the signalling
        /// relations are rebuilt and every site is asked to resend its status.
        /// </summary>
        internal void UpdateUserGroupSignalRelationConfig(TPresenceConfiguration config)
        {
            Dictionary<QualilifiedEntityID, QualilifiedEntityID> colCurrentEntities = GetAllPresentityContextIds();

            ClassTrace.TraceVerbose("UpdateUserGroupSignalRelationConfig", "Update users {0}, Relations {1}", config.colUserList.Count, config.colSignalRelationList.Count);
            foreach (TPresenceConfiguration.TIpPbxSite site in config.colSiteList)
            {
                AddSite(site, config.iLocalSiteID);
            }

            foreach (TPresenceConfiguration.TUser user in config.colUserList)
            {
                PresentitiyContext presContext = UpdatePresentityContext(user.iSiteID, user.iUserID, user.sName, user.eLoginDeviceType, user.bUncondionalForwardingEnabledToVoiceMail,
                                                                            user.bUncondionalForwardingEnabledToNumber,
                                                                            user.sUnconditionalForwadingNumber,
                                                                            user.bIsAway,
                                                                            user.bDoNotDisturb,
                                                                            user.sAwayText,
                                                                            user.dAwayExpirationDate,
                                                                            user.sAppointmentText,
                                                                            user.dAppointmentExpirationDate,
                                                                            user.ProcessBusyInfo,
                                                                            user.ShowMeAwayFromFederatedAppointments,
                                                                            user.ShowFederatedAppointmentAsAwayText);

                List<string> NumberList = new List<string>(user.asNumbers);
                NumberList.Add(presContext.Name);
                presContext.SetAddressNumbers(NumberList);

                IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID qqID = presContext.GetEntityID();
                // Example: the snapshot holds users A, B and C and the configuration lists A and
                // C; only B is left afterwards and is removed in the next loop.
                colCurrentEntities.Remove(qqID);
            }

            foreach (QualilifiedEntityID qEntityID in colCurrentEntities.Keys)
            {
                // Only user-type entries are removed; other entity types in the snapshot are left
                // untouched.
                if (qEntityID.eQualilifiedEntityType == QualilifiedEntityType.eENTITY_USER)
                {
                    try
                    {
                        PresentitiyContext presContext = GetPresentityContext(qEntityID);
                        // The context's addresses are cleared and it is marked removed before it
                        // leaves its site manager.
                        presContext.SetAddressNumbers(new List<string>(0));
                        presContext.MarkRemoved();
                        RemovePresentityContext(presContext);

                    }
                    catch (Exception)
                    {
                        // Any failure for one leftover user, including a lookup that throws, is
                        // logged as a warning, and the loop moves on to the next user.
                        ClassTrace.TraceWarning("UpdateUserGroupSignalRelationConfig", "Presentity context {0} has to be removed but could not be found", qEntityID);
                    }
                }
            }

            ClassTrace.TraceVerbose("UpdateUserGroupSignalRelationConfig", "Creating new SigRelAuthManager with {0} signalling relations", config.colSignalRelationList.Count);
            SigRelAuthManager signalRelationManager = new SigRelAuthManager(config.colSignalRelationList.ToArray(), config.colGroupList.ToArray(), config.colUserList.Count);
            m_cSigRelAuthManager = signalRelationManager;
            // Port 0 is passed to the status resend queued for every site manager.
            GetPresentitiyManager().EnqueueSendAllStatusInformationActions(0);
        }

        /// <summary>
        /// Upserts one user in the same way as the loop in UpdateUserGroupSignalRelationConfig, and
        /// also applies the user's appointments and busy-info flag. It does not remove other users
        /// or rebuild the signalling relations.
        /// </summary>
        internal void AddOrUpdateSingleUser(TPresenceConfiguration.TUser user)
        {
            ClassTrace.TraceVerbose("AddOrUpdateSingleUser", "User: " + user.sName + " (" + user.sUnconditionalForwadingNumber + ")");
            PresentitiyContext presContext = GetPresentitiyManager().UpdatePresentityContext(user.iSiteID, user.iUserID, user.sName, user.eLoginDeviceType, user.bUncondionalForwardingEnabledToVoiceMail,
                                                                               user.bUncondionalForwardingEnabledToNumber,
                                                                               user.sUnconditionalForwadingNumber,
                                                                               user.bIsAway,
                                                                               user.bDoNotDisturb,
                                                                               user.sAwayText,
                                                                               user.dAwayExpirationDate,
                                                                               user.sAppointmentText,
                                                                               user.dAppointmentExpirationDate,
                                                                               user.ProcessBusyInfo,
                                                                               user.ShowMeAwayFromFederatedAppointments,
                                                                               user.ShowFederatedAppointmentAsAwayText);

            List<string> NumberList = new List<string>(user.asNumbers);
            NumberList.Add(presContext.Name);
            presContext.SetAddressNumbers(NumberList);
            presContext.SetAppointmentsSync(user.ProcessBusyInfo, user.Appointments, new List<int>());
        }

        /// <summary>
        /// Rebuilds only the signalling-relation manager from the relations, groups and user count;
        /// contexts and sites are left unchanged.
        /// </summary>
        internal void UpdateSignalRelationConfig(TPresenceConfiguration config)
        {
            SigRelAuthManager signalRelationManager = new SigRelAuthManager(config.colSignalRelationList.ToArray(), config.colGroupList.ToArray(), config.colUserList.Count);
            ClassTrace.TraceVerbose("UpdateSignalRelationConfig", "Creating new SigRelAuthManager with {0} signalling relations", config.colSignalRelationList.Count);
            m_cSigRelAuthManager = signalRelationManager;
        }

        /// <summary>
        /// Replaced as a whole on every configuration load or update and never changed in place.
        /// </summary>
        private SigRelAuthManager m_cSigRelAuthManager;

        internal SigRelAuthManager SignalRelationManager
        {
            get { return m_cSigRelAuthManager; }
        }

        /// <summary>
        /// Indexes a subscription under its subscriber, creating that subscriber's dictionary on
        /// first use, and also in the flat ID index. A repeated subscription ID makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        internal void AddSubscription(Subscription subs)
        {
            lock(m_SubscriptionListMutex)
            {
                if (!m_SubscriptionList.ContainsKey(subs.SubscriberID))
                {
                    m_SubscriptionList.Add(subs.SubscriberID, new Dictionary<long,Subscription>(16));
                }

                m_SubscriptionList[subs.SubscriberID].Add(subs.ID, subs);
                m_SubscriptionRefList.Add(subs.ID, subs);
            }
        }

        /// <summary>
        /// Returns the subscription with this ID, or null if none is indexed.
        /// </summary>
        internal Subscription GetSubscription(long lRefID)
        {
            lock(m_SubscriptionListMutex)
            {
                Subscription subs = null;
                if (m_SubscriptionRefList.TryGetValue(lRefID, out subs) == true)
                    return subs;

                return null;
            }
        }

        /// <summary>
        /// Removes the subscription from both indexes, then unsubscribes it with reason Unknown and
        /// returns what Unsubscribe returns. The subscriber's dictionary stays in place even when
        /// it becomes empty.
        /// </summary>
        internal bool RemoveSubscription(Subscription subs)
        {
            lock(m_SubscriptionListMutex)
            {
                m_SubscriptionRefList.Remove(subs.ID);
                if (m_SubscriptionList.ContainsKey(subs.SubscriberID))
                {
                    m_SubscriptionList[subs.SubscriberID].Remove(subs.ID);
                }

                return subs.Unsubscribe(EUnsubscribeReason.Unknown);
            }
        }

        /// <summary>
        /// Unsubscribes each subscription that is still valid with reason Shutdown, then empties
        /// both indexes. Subscriptions that are no longer valid are dropped without an Unsubscribe
        /// call.
        /// </summary>
        internal void RemoveAllSubscriptions()
        {
            lock (m_SubscriptionListMutex)
            {
                foreach (Dictionary<long,Subscription> subscriberList in m_SubscriptionList.Values)
                {
                    foreach (Subscription subs in subscriberList.Values)
                    {
                        if (subs.IsValid)
                        {
                            subs.Unsubscribe(EUnsubscribeReason.Shutdown);
                        }
                    }

                    subscriberList.Clear();
                }

                m_SubscriptionList.Clear();
                m_SubscriptionRefList.Clear();
            }
        }

        /// <summary>
        /// Ends every valid subscription of one subscriber with reason SubbscriberHasNoDevices and
        /// removes each from the ID index. It then clears the subscriber's dictionary, which also
        /// drops the invalid entries; those keep their place in the ID index.
        /// </summary>
        internal void RemoveAllSubscriptionsBySubscriber(QualilifiedEntityID subscriberID)
        {
            lock (m_SubscriptionListMutex)
            {

                if (m_SubscriptionList.ContainsKey(subscriberID))
                {
                    foreach (Subscription subs in m_SubscriptionList[subscriberID].Values)
                    {
                        if (subs.IsValid)
                        {
                            subs.UnsubscribeReason = EUnsubscribeReason.SubbscriberHasNoDevices;
                            subs.Unsubscribe(EUnsubscribeReason.SubbscriberHasNoDevices);
                            m_SubscriptionRefList.Remove(subs.ID);
                        }
                    }

                    m_SubscriptionList[subscriberID].Clear();
                }
            }
        }

        /// <summary>
        /// Sends a formatted trace line to the intersite subscription manager when the local switch
        /// level is at least traceLevel. With the switch at Info and a Verbose call, for example,
        /// nothing is sent. Errors, including a malformed format string, are logged locally and
        /// never thrown.
        /// </summary>
        internal void TraceToServer(TraceLevel traceLevel, String strModule, String strText, params Object[] args)
        {
            try
            {
                if (ClassTrace.TraceSwitch.Level >= traceLevel && cIntersiteSubscriptionManager != null)
                {
                    cIntersiteSubscriptionManager.TraceString(strModule, String.Format(strText, args));
                }
            }
            catch (Exception error)
            {
                ClassTrace.TraceError("TraceToServer", "Failed with {0}", error.Message);
            }
        }

        /// <summary>
        /// Assigned from outside through cIntersiteSubscriptionManager; TraceToServer is the only
        /// use in this class.
        /// </summary>
        private IIntersiteSubscriptionManager m_cIntersiteSubscriptionManager;

        internal IIntersiteSubscriptionManager cIntersiteSubscriptionManager
        {
            get { return m_cIntersiteSubscriptionManager; }
            set { m_cIntersiteSubscriptionManager = value; }
        }

        /// <summary>
        /// Asks each site manager, under the site lock, to resend its users' status. Errors are
        /// logged and rethrown.
        /// </summary>
        public void ResendUserStatus()
        {
            ClassTrace.TraceInfo("ResendUserStatus", "()");
            try
            {
                lock (m_SiteManagerListMutex)
                {
                    foreach (PresentitiySiteManager siteManager in m_SiteManagerList.Values)
                    {
                        siteManager.ResendUserStatus();
                    }
                }

            }
            catch (Exception error)
            {
                ClassTrace.TraceError("ResendUserStatus", "Failed with {0}", error.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceException(error, true);

                throw;
            }
        }
    }
}
