/*
 * Creates and opens the service's Windows performance counters in two single-instance categories:
 * CategoryName holds one counter per CounterName member above Reserved, and FederationCategoryName
 * holds one per FederationCounterName member. Setup and SetupCategory build the counter lists from
 * the enums through Counters and FederationCounters, where Data names each counter and CounterType
 * picks its type from the member name. CreatePerformanceCounter opens a counter through Open,
 * which first creates a missing category, so callers need not call Setup beforehand. Category
 * creation runs under one lock, and failures are traced and returned as false or null rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SWConfigDataSharedLib.Tracing;

namespace SWConfigDataSharedLib.Config
{
    /// <summary>
    /// The performance counters of the configuration data services: one counter category (and one for
    /// the federation counters) created by <see cref="Setup(bool)"/>, each counter named after its enum member.
    /// Counters per second count rates; "...AverageQueueDuration" counters average over their "...Base".
    /// </summary>
    public static class SPerformanceCounterManager
    {
        /// <summary>
        /// Chooses the category for Setup(PerformanceCounterCategory): Local maps to CategoryName
        /// and any other value to FederationCategoryName.
        /// </summary>
        public enum PerformanceCounterCategory
        {
            /// <summary>Counters of the federation with other services (<see cref="FederationCounterName"/>).</summary>
            Global,
            /// <summary>Counters of this service instance (<see cref="CounterName"/>).</summary>
            Local,
        }

        /// <summary>
        /// Each member above Reserved becomes a counter named after the member, or c plus its
        /// number on Mono, so inserting a member renumbers those after it and renames their
        /// counters there. A name containing PerSecond or PER_SECOND makes a rate counter, and any
        /// other name a NumberOfItems64, unless averageBases lists it.
        /// </summary>
        public enum CounterName
        {
            /// <summary>No counter.</summary>
            None = 0,
            /// <summary>
            /// Like None, these four sort at or below Reserved, so Counters() never creates them
            /// and CreatePerformanceCounter returns null for them; new counters belong after
            /// Reserved.
            /// </summary>
            undefined,
            eNone,
            Invalid,
            Reserved,
            AvatarRequests,
            Call,
            CallEntryActionsPerSecond,
            CounterActionPerSecond,
            CounterCountOfActionsInQueue,
            CounterLoad10Min,
            DBSize,
            Done,
            FacadeCalls,
            FileDownloadBytes_DAY,
            FileDownloadBytes_LASTDAY_X86,
            FileDownloadCount_DAY,
            FileDownloadCount_LASTDAY_X86,
            FileListRequests,
            FileRequests,
            FileUploadBytes_DAY,
            FileUploadBytes_LASTDAY_X86,
            FileUploadCount_DAY,
            FileUploadCount_LASTDAY_X86,
            General,
            IncomingRequestsCurrent,
            IncomingRequestsTotal,
            IpPbxCDSWebService,
            IpPbxDirectoryServVersionCall,
            IpDialPlanElnedexConnectLicenseConsumption,
            LoginWindowsHit,
            MsTeamsUsersLicensed,
            NET_WS_CALL_COUNT,
            NumBytesDownloadedToday,
            NumBytesDownloadedYesterday,
            NumBytesUploadedToday,
            NumBytesUploadedYesterday,
            NumFilesDownloadedToday,
            NumFilesDownloadedYesterday,
            NumFilesUploadedToday,
            NumFilesUploadedYesterday,
            NumberConnectedCallbackApplicationsForUserSubscriptions,
            NumberOfConfiguredUsers,
            NumberOfLicensesUsers,
            NumberOfWebserviceCalls,
            Number_of_MsTeams_Users_configured,
            OnGenericCallCount,
            PC_WSCHANGEMANAGER_NOTIFIES_PER_SECOND,
            PC_WSCHANGEMANAGER_TOTAL_CACHERELOAD_SUBSCRIPTIONS,
            PC_WSCHANGEMANAGER_TOTAL_PENDING_NOTIFIES,
            PC_WSCHANGEMANAGER_TOTAL_SUBSCRIPTIONS,
            PC_WSCHANGEMANAGER_USER_CALLJOURNAL_SUBSCRIPTIONS,
            PC_WSCHANGEMANAGER_USER_CLIENTDATA_SUBSCRIPTIONS,
            PC_WSCHANGEMANAGER_USER_PHONEBOOK_SUBSCRIPTIONS,
            PendingCallEntryActions,
            /// <summary>
            /// An averaging counter: Counters() makes it AverageCount64 and adds its Base member
            /// directly after it, because an AverageBase must sit right behind the counter it
            /// divides.
            /// </summary>
            PerformanceCounterCommunicationAverageQueueDuration,
            PerformanceCounterCommunicationAverageQueueDurationBase,
            PerformanceCounterCommunicationNotifiesPerSecond,
            PerformanceCounterCommunicationPendingNotifies,
            PerformanceCounterCommunicationSubscriptionCount,
            PresMgrQueuedActions,
            RemoteConnectorDaysUntilClientExpiration,
            RemoteConnectorDaysUntilServerExpiration,
            RemoteConnectorNumberOfClients,
            SWSConfigCounter,
            ServiceHitsPerSecond,
            ServiceMonitor,
            ServiceRequest,
            TotalDatabasemethodCalls,
            TotalPingCount,
            /// <summary>
            /// Listed before its averaging counter, but Counters() skips it in enum order and adds
            /// it right after UserNotifyAverageQueueDuration through averageBases.
            /// </summary>
            UserNotifyAverageQueueBase,
            UserNotifyAverageQueueDuration,
            UserNotifyDelayCount,
            UserNotifyDroped,
            UserNotifySent,
            WCFRequests,
            WSAbortProcessCommand,
            WSApplyConfiguration,
            WSCallCount1,
            WSContinueProcessCommand,
            WSCreateSIPClientSessionLocalReferrer,
            WSDownloadFileStreamStart,
            WSDownloadFilesNTopBytes,
            WSDownloadFilesTopBytes,
            WSDownloadFilesTopCalls,
            WSGetEnderpointTransferLog,
            WSGetFileSharingLog,
            WSGetRecentLogMessagesCalls,
            WSGetRecentServerLogMessagesCalls,
            WSLastDownloadFile,
            WSLastUploadFile,
            WSProcessCommand,
            WSProcessCommandAsync,
            WSServerQueueTime,
            WSUploadFilesNTopBytes,
            WSUploadFilesTopBytes,
            WSUploadFilesTopCalls,
            eRequestGetMatchingRoutedNumberEntries,
            pendingActionCount,
        }

        /// <summary>
        /// Has no None member: value 0, CalendarSyncEnabled, is a real counter, so every member
        /// gets a counter and CreatePerformanceCounter(FederationCounterName) skips none.
        /// </summary>
        public enum FederationCounterName
        {
            CalendarSyncEnabled,
            ContactSyncEnabled,
            CurrentFederatedIdentities,
            DaysUntilExpirationOfClientAuthenticationCertificate,
            EntraIDSyncEnabled,
            FederatedImportedUsers,
            FederatedMsLoginCertificateDays,
            FederatedMsLoginErrors,
            FederatedMsLoginGotTokenCount,
            LastNumberOfFailedAuthenticationsForSync,
            LastNumberOfSucceededAuthenticationsForSync,
            NumberOfCalendarEventsReadToday,
            NumberOfCalendarQueriesToday,
            NumberOfContactQueriesToday,
            NumberOfFederatedIdentities,
            NumberOfPeopleContactsReadToday,
            NumberOfPeopleQueriesToday,
            NumberOfPersonalContactsReadToday,
            NumberOfUserQueriesToday,
            NumberOfUsersReadToday,
            NumberOfVelvodexWareUsersWithFederatedIdentity,
        }

        /// <summary>
        /// Used as the category name and, with " counters" appended, as its help text.
        /// </summary>
        public const string CategoryName = "IpPbx ConfigDataStore";
        public const string FederationCategoryName = "IpPbx ConfigDataStore Federation";

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(SPerformanceCounterManager));
        /// <summary>
        /// Serializes the Exists, Delete and Create steps in SetupCategory, so two threads setting
        /// up a missing category don't both create it.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Mono keeps custom counters in a small shared area per process, which the counters' names
        /// would overflow: there a counter is named by its number and has no help text.
        /// </summary>
        private static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>Base counter of each averaging counter.</summary>
        private static readonly Dictionary<CounterName, CounterName> averageBases = new Dictionary<CounterName, CounterName>
        {
            { CounterName.PerformanceCounterCommunicationAverageQueueDuration, CounterName.PerformanceCounterCommunicationAverageQueueDurationBase },
            { CounterName.UserNotifyAverageQueueDuration, CounterName.UserNotifyAverageQueueBase },
        };

        /// <summary>Creates (with replace: re-creates) the counter categories of the service.</summary>
        public static bool Setup(bool replace)
        {
            // The first result is stored before the second call, so the federation category is set
            // up even when the local one fails; the result is true only when both succeed.
            bool ok = SetupCategory(CategoryName, replace);
            return SetupCategory(FederationCategoryName, replace) && ok;
        }

        /// <summary>Creates the counter category of the given scope where it does not exist yet.</summary>
        public static bool Setup(PerformanceCounterCategory category)
        {
            // Never replaces: an existing category is kept with the counters it already has.
            return SetupCategory(category == PerformanceCounterCategory.Local ? CategoryName : FederationCategoryName, false);
        }

        private static bool SetupCategory(string category, bool replace)
        {
            lock (sync)
            {
                try
                {
                    // With replace, an existing category is deleted and re-created from the
                    // current enums, which drops counters no longer listed; without replace it
                    // stays as it is, even if the enums have gained members since.
                    if (System.Diagnostics.PerformanceCounterCategory.Exists(category))
                    {
                        if (!replace)
                            return true;
                        System.Diagnostics.PerformanceCounterCategory.Delete(category);
                    }
                    // The list depends on the name: FederationCounterName members for the
                    // federation category, CounterName members for any other name.
                    System.Diagnostics.PerformanceCounterCategory.Create(category, category + " counters",
                        PerformanceCounterCategoryType.SingleInstance,
                        category == FederationCategoryName ? FederationCounters() : Counters());
                    ClassTrace.TraceInfo("Setup", "performance counter category {0} created", category);
                    return true;
                }
                catch (Exception ex)
                {
                    // A failure of Exists, Delete or Create is traced and reported as false
                    // instead of thrown.
                    ClassTrace.TraceError("Setup", "performance counter category {0} not created: {1}", category, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// On Mono the name is c plus the member's number: CounterName.AvatarRequests (5) gives c5
        /// and FederationCounterName.CalendarSyncEnabled (0) gives c0; elsewhere it is the member
        /// name. Creation and opening both use this method, so the two agree.
        /// </summary>
        private static string Name(Enum counter) => isMono ? "c" + Convert.ToInt32(counter) : counter.ToString();

        /// <summary>
        /// The help text is the member name, or empty on Mono.
        /// </summary>
        private static CounterCreationData Data(Enum counter, PerformanceCounterType type)
            => new CounterCreationData(Name(counter), isMono ? string.Empty : counter.ToString(), type);

        private static CounterCreationDataCollection Counters()
        {
            var result = new CounterCreationDataCollection();
            // Base members are added only right after their averaging counter, never on their own.
            var bases = new HashSet<CounterName>(averageBases.Values);
            foreach (CounterName name in Enum.GetValues(typeof(CounterName)))
            {
                // Skips None through Reserved and every base member.
                if (name <= CounterName.Reserved || bases.Contains(name))
                    continue;
                // An averaging counter is added together with its base, counter first, so the base
                // directly follows it in the category.
                if (averageBases.TryGetValue(name, out CounterName baseName))
                {
                    result.Add(Data(name, PerformanceCounterType.AverageCount64));
                    result.Add(Data(baseName, PerformanceCounterType.AverageBase));
                }
                else
                {
                    // For example, ServiceHitsPerSecond gives RateOfCountsPerSecond32, and DBSize
                    // gives NumberOfItems64.
                    result.Add(Data(name, CounterType(name.ToString())));
                }
            }
            return result;
        }

        private static CounterCreationDataCollection FederationCounters()
        {
            var result = new CounterCreationDataCollection();
            // Every federation member is added in enum order, with no skips and no averaging
            // pairs.
            foreach (FederationCounterName name in Enum.GetValues(typeof(FederationCounterName)))
                result.Add(Data(name, CounterType(name.ToString())));
            return result;
        }

        private static PerformanceCounterType CounterType(string name)
        {
            // The case-insensitive PerSecond check misses PER_SECOND because of the underscore, so
            // PC_WSCHANGEMANAGER_NOTIFIES_PER_SECOND becomes a rate counter only through the
            // second check. A rate counter shows the increments per second, while NumberOfItems64
            // shows the raw value.
            return name.IndexOf("PerSecond", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("PER_SECOND", StringComparison.Ordinal) >= 0
                ? PerformanceCounterType.RateOfCountsPerSecond32
                : PerformanceCounterType.NumberOfItems64;
        }

        /// <summary>Opens a counter of the service (creating the category if needed); null for None or where counters are unavailable.</summary>
        public static PerformanceCounter CreatePerformanceCounter(CounterName name, bool readOnly = false)
        {
            // None through Reserved have no counter in the category.
            if (name <= CounterName.Reserved)
                return null;
            return Open(CategoryName, Name(name), readOnly);
        }

        public static PerformanceCounter CreatePerformanceCounter(FederationCounterName name, bool readOnly = false)
        {
            return Open(FederationCategoryName, Name(name), readOnly);
        }

        private static PerformanceCounter Open(string category, string counter, bool readOnly)
        {
            try
            {
                // Exists is checked here outside the lock, and SetupCategory checks again under it
                // without replacing, so a category created meanwhile by another thread is kept.
                if (!System.Diagnostics.PerformanceCounterCategory.Exists(category))
                    SetupCategory(category, false);
                // With readOnly false the counter is opened for writing.
                return new PerformanceCounter(category, counter, readOnly);
            }
            catch (Exception ex)
            {
                // Any failure to open is traced and returned as null, so callers must check the
                // result before using it.
                ClassTrace.TraceError("CreatePerformanceCounter", "{0}/{1}: {2}", category, counter, ex.Message);
                return null;
            }
        }
    }
}
