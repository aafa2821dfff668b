/*
 * Collects server health into one report: schema versions, device and trunk counts, ping and call
 * times, license state, per-service confirmations and telemetry, row store counts, and file
 * transfer and federation counters. Other server code calls the static On* and Update hooks as
 * events happen, and each hook stores a timestamp or value in the single static instance. GetInfo
 * first fills any call times and file location info that are still missing from the database, then
 * builds a new SystemHealthInfo from cached fields and from live queries of the device lists,
 * license manager, row store and performance counters. Reset replaces the instance, which drops
 * every recorded value, then calls GetInfo. The hooks write fields without locking; only the two
 * dictionaries are built for concurrent writes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Properties;
using RenviLix.Server.Devices;
using RenviLix.WebServices;
using RenviLix.Server.S3ObjectSorage;
using RenviLix.Server.TrunkRecordings;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Server.UserSync;

namespace RenviLix.Server.Monitoring
{
    /// <summary>
    /// Process-wide health snapshot held in one static instance; the static On* hooks write it and
    /// GetInfo reads it.
    /// </summary>
    public class SystemHealth
    {
        /// <summary>
        /// Read from application settings once, at construction, and reported next to the version
        /// the database gives, so the two can be compared.
        /// </summary>
        private readonly string _expectedSchemaVersion;
        /// <summary>
        /// Built from the connection string at construction; in this class it is used only to read
        /// the schema version.
        /// </summary>
        private readonly SWConfigDataSharedLib.Config.SDBConnection _dbConnection;
        /// <summary>
        /// Null or empty means not yet read.
        /// </summary>
        private string _currentSchemaVersion;
        /// <summary>
        /// Null means not yet counted; a count of zero is still a value.
        /// </summary>
        private int? _configuredTrunks;
        /// <summary>
        /// UTC time of the last ping; the report gives only the seconds since it.
        /// </summary>
        private DateTimeOffset _lastServerPing;
        /// <summary>
        /// Set by OnPhoneCall and reported as SecondsSinceLastCall, apart from the incoming and
        /// outgoing times below.
        /// </summary>
        private DateTimeOffset _lastPhoneCall;

        /// <summary>
        /// Null means not yet known; LoadMissingFromDatabase fills these from the database on the
        /// next report.
        /// </summary>
        public DateTimeOffset? _lastIncomingCall;
        /// <summary>
        /// Set by OnRedialItemEntry; shown as an ISO 8601 string, or empty while null.
        /// </summary>
        public DateTimeOffset? _lastOutgoingConnectedCall;

        /// <summary>
        /// The report lists its values in whatever order the dictionary returns them.
        /// </summary>
        public ConcurrentDictionary<string, ServiceConfigurationLoadedConfirmation>
            _serviceConfigurationLoadedConfirmations;

        /// <summary>
        /// Holds only services that have reported; GetServiceTelemetry covers the others with a
        /// placeholder.
        /// </summary>
        public ConcurrentDictionary<string, ServiceTelemetry> _serviceTelemetry;
        /// <summary>
        /// Holds only the latest amount, not a running sum; 0 until the first report.
        /// </summary>
        public int _lastAmountOfPresencePublications;
        /// <summary>
        /// Null until set by UpdateFileDataLocationCategoryInfo or loaded by
        /// LoadMissingFromDatabase.
        /// </summary>
        private FileDataLocationCategoryInfo _fileDataLocationInfo;

        /// <summary>
        /// Both timestamps start at MinValue, so until the first ping or call the reported
        /// seconds-since values are very large.
        /// </summary>
        private SystemHealth()
        {
            _expectedSchemaVersion = Settings.Default.ExpectedSchemaVersion;
            _dbConnection =
                new SWConfigDataSharedLib.Config.SDBConnection(ConnectionManager.ConnectionString);
            this._lastPhoneCall = DateTimeOffset.MinValue;
            this._lastServerPing = DateTimeOffset.MinValue;
            // Both dictionaries start empty, so a fresh instance from Reset forgets every service
            // until it reports again.
            _serviceConfigurationLoadedConfirmations =
                new ConcurrentDictionary<string, ServiceConfigurationLoadedConfirmation>();
            _serviceTelemetry =
                new ConcurrentDictionary<string, ServiceTelemetry>();
        }

        /// <summary>
        /// The schema version is read once and cached; an empty result is read again on the next
        /// call.
        /// </summary>
        private string GetCurrentSchemaVersion()
        {
            // Null and empty both count as unread, so a read that yields an empty string is tried
            // again.
            if (!string.IsNullOrEmpty(_currentSchemaVersion))
            {
                return _currentSchemaVersion;
            }

             // This is outside any try block, so a database failure here passes out of GetInfo and
             // Reset.
             _currentSchemaVersion = _dbConnection.GetCurrentDacPackVersion().ToString();
             return _currentSchemaVersion;
        }

        /// <summary>
        /// The trunk count is cached until OnPortUpdate clears it, so a port change is read again
        /// on the next report.
        /// </summary>
        private int GetNumberOfConfiguredTrunks()
        {
            // HasValue is true for zero too, so a system with no enabled trunks is not queried
            // again on each report.
            if (_configuredTrunks.HasValue)
            {
                return _configuredTrunks.Value;
            }

            var portAdapter = new PortDataAdapter();
            // A failure here also passes to the caller, and the field stays null.
            _configuredTrunks = portAdapter.GetNumberOfEnabledTrunks();
            return _configuredTrunks.Value;
        }

        /// <summary>
        /// Dropping the cached value forces the next GetInfo to count enabled trunks again.
        /// </summary>
        internal static void OnPortUpdate()
        {
            // Only the cache is cleared; the count is read when the next report is built, not
            // here.
            _systemHealth._configuredTrunks = null;
        }

        internal static void OnServerPing()
        {
            // UTC is used here and in GetInfo, so the seconds-since values do not shift with local
            // time zone changes.
            _systemHealth._lastServerPing = DateTimeOffset.UtcNow;
        }

        internal static void OnPhoneCall()
        {
            // Each call overwrites the time; only the most recent call is kept.
            _systemHealth._lastPhoneCall = DateTimeOffset.UtcNow;
        }

        internal static void OnPhoneCallEntry()
        {
            // Once this is set, LoadMissingFromDatabase no longer asks the database for the
            // incoming call time.
            _systemHealth._lastIncomingCall = DateTimeOffset.UtcNow;
        }

        internal static void OnRedialItemEntry()
        {
            // Once this is set, the outgoing call time is no longer loaded from the database.
            _systemHealth._lastOutgoingConnectedCall = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Keyed by service name, so a newer confirmation replaces the older one from the same
        /// service.
        /// </summary>
        internal static void OnServerConfirmation(ServiceConfigurationLoadedConfirmation confirmation)
        {
            // The ConcurrentDictionary indexer adds or replaces the entry and throws
            // ArgumentNullException if ServiceName is null.
            _systemHealth._serviceConfigurationLoadedConfirmations[confirmation.ServiceName] = confirmation;
        }

        internal static void OnServiceTelemetryReceived(ServiceTelemetry serviceTelemetry)
        {
            // Same add-or-replace rule as confirmations: one entry per service name, latest wins.
            _systemHealth._serviceTelemetry[serviceTelemetry.ServiceName] = serviceTelemetry;
        }
        internal static void OnPostManyPresencePublications( int amount )
        {
            // Replaces the stored amount; e.g. 40 followed by 15 reports 15, not 55.
            _systemHealth._lastAmountOfPresencePublications = amount;
        }

        internal static void UpdateFileDataLocationCategoryInfo(FileDataLocationCategoryInfo info)
        {
            // Passing null makes LoadMissingFromDatabase load the info again on the next report.
            _systemHealth._fileDataLocationInfo = info;
        }


        internal static FileDataLocationCategoryInfo GetFileDataLocationCategoryInfo()
        {
            // Gives null until the info is set or loaded; no database load happens here.
            return _systemHealth._fileDataLocationInfo;
        }

        /// <summary>
        /// A service that has sent no telemetry yet shows as inactive with status "unknown" rather
        /// than being left out.
        /// </summary>
        internal static ServiceTelemetry GetServiceTelemetry(string serviceName)
        {
            // A known service gives its latest stored telemetry, as sent.
            if (_systemHealth._serviceTelemetry.TryGetValue(serviceName, out var telemetry))
            {
                return telemetry;
            }
            // The placeholder is not stored, so the service's first real telemetry is added as
            // usual.
            return new ServiceTelemetry()
            {
                Active = false,
                LastStatusMessage = "unknown",
                ServiceName = serviceName
            };
        }

        /// <summary>
        /// Used by LoadMissingFromDatabase to trace load failures.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.SelneRioWS, typeof(SystemHealth));

        /// <summary>
        /// A fresh instance drops every cached value and timestamp; GetInfo runs at once so the
        /// schema version is cached again.
        /// </summary>
        public static void Reset()
        {
            _systemHealth = new SystemHealth();
            GetInfo();   // Schema version is polled from the database here
        }

        /// <summary>
        /// Builds the full report on each call; only the schema version, trunk count, last-call
        /// times and file location info come from cached fields.
        /// </summary>
        public static SystemHealthInfo GetInfo()
        {
            // Name and version pairs are deduplicated, so ten devices on the same firmware give
            // one entry.
            var firmwareVersions = DeviceListManager.GetUserDeviceInfoList().Select(x=>"Name: "+x.DeviceName+", Version: "+ x.Version).Distinct().ToList();

            // Must run before the report is built so the last-call times and file location info
            // are filled when the database has them.
            LoadMissingFromDatabase();

            // All values are read while the report is built; e.g. a ping at 12:00:00 and a report
            // at 12:01:30.9 give 90 seconds, since the cast drops the fraction. Federation flags
            // become true when their counter is above zero.
            var systemHealth = new SystemHealthInfo
            {
                ExpectedSchemaVersion = _systemHealth._expectedSchemaVersion,
                ActualSchemaVersion = _systemHealth.GetCurrentSchemaVersion(),
                SecondsSinceLastServerPing =
                    (int) DateTimeOffset.UtcNow.Subtract(_systemHealth._lastServerPing).TotalSeconds,
                NumberUserDevices = DeviceListManager.UserDeviceCount(),
                NumberTrunkDevices = DeviceListManager.TrunkDeviceCount(),
                SecondsSinceLastCall = (int)DateTimeOffset.UtcNow.Subtract(_systemHealth._lastPhoneCall).TotalSeconds,
                ServerType = LicenseManager.ServerType.ToString(),
                LastRegistration = LicenseManager.LastRegistration == null ? string.Empty : LicenseManager.LastRegistration.Value.ToString("o"),
                Licensed =  LicenseManager.Licensed,
                FirmwareVersions = firmwareVersions,
                ServiceConfigurationLoadedConfirmations = _systemHealth._serviceConfigurationLoadedConfirmations.Values.ToList(),
                ServiceTelemetry = _systemHealth._serviceTelemetry.Values.ToList(),
                LastNumberOfExternalPresencePublications = _systemHealth._lastAmountOfPresencePublications,
                RowStoreTypes = DataRowStore.Instance.GetTelemetryDataTypeCounts(),
                RowStoreCount = DataRowStore.Instance.GetTelemetryDataRowCount(),
                S3ConnectionStatus = S3FileDataManager.ConnectionStatus,
                TenantFileQuotaInfo = TrunkRecordings.TrunkRecordings.Get().GetTenantFileQuotaInfo(),
                NumberConfiguredTrunks = _systemHealth.GetNumberOfConfiguredTrunks(),
                LastIncomingCall = _systemHealth._lastIncomingCall != null ? _systemHealth._lastIncomingCall.Value.ToString("o") : string.Empty,
                LastOutgoingConnectedCall = _systemHealth._lastOutgoingConnectedCall != null ? _systemHealth._lastOutgoingConnectedCall.Value.ToString("o") : string.Empty,
                FileDataLocationInfo = _systemHealth._fileDataLocationInfo,
                FileBytesDownloadedToday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumBytesDownloadedToday),
                FileBytesDownloadedYesterday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumBytesDownloadedYesterday),
                FileBytesUploadedToday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumBytesUploadedToday),
                FileBytesUploadedYesterday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumBytesUploadedYesterday),
                FilesDownloadedToday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumFilesDownloadedToday),
                FilesDownloadedYesterday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumFilesDownloadedYesterday),
                FilesUploadedToday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumFilesUploadedToday),
                FilesUploadedYesterday = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumFilesUploadedYesterday),
                NumberConnectedCallbackServices = SDiagnostics.GetPerformanceCounterValue(SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.NumberConnectedCallbackApplicationsForUserSubscriptions),
                FederationTelemetry = new FederationTelemetry
                {
                    NumberOfContactQueriesToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfContactQueriesToday),
                    CalendarSyncEnabled = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.CalendarSyncEnabled) > 0,
                    LastNumberOfSucceededAuthenticationsForSync = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.LastNumberOfSucceededAuthenticationsForSync),
                    NumberOfUserQueriesToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfUserQueriesToday),
                    NumberOfCalendarQueriesToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfCalendarQueriesToday),
                    NumberOfPersonalContactsReadToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPersonalContactsReadToday),
                    NumberOfPeopleQueriesToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPeopleQueriesToday),
                    NumberOfCalendarEventsReadToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfCalendarEventsReadToday),
                    ContactSyncEnabled = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.ContactSyncEnabled) > 0,
                    NumberOfPeopleContactsReadToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPeopleContactsReadToday),
                    DaysUntilExpirationOfClientAuthenticationCertificate = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.DaysUntilExpirationOfClientAuthenticationCertificate),
                    EntraIDSyncEnabled = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.EntraIDSyncEnabled) > 0,
                    NumberOfVelvodexWareUsersWithFederatedIdentity = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfVelvodexWareUsersWithFederatedIdentity),
                    NumberOfUsersReadToday = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfUsersReadToday),
                    LastNumberOfFailedAuthenticationsForSync = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.LastNumberOfFailedAuthenticationsForSync),
                    NumberOfFederatedIdentities = FederatedIdentityImporter.GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfFederatedIdentities)
                }
            };
            // A new object each call; the dictionary lists are copies, but FileDataLocationInfo is
            // the cached object itself.
            return systemHealth;
        }

        /// <summary>
        /// A failure is only traced; fields still null stay null and the report shows empty strings
        /// for them.
        /// </summary>
        private static void LoadMissingFromDatabase()
        {
            // One try covers all three loads, so if the first throws, the other two are skipped
            // until the next report.
            try
            {
                if (_systemHealth._lastIncomingCall == null)
                {
                    // If the adapter gives null, the field stays null and is queried again on the
                    // next report.
                    VoiceMessageDataAdapter voice = new VoiceMessageDataAdapter();
                    _systemHealth._lastIncomingCall = voice.GetLastIncomingCallTime();
                }

                if (_systemHealth._lastOutgoingConnectedCall == null)
                {
                    // A separate adapter instance is made for the outgoing time, so this load runs
                    // even when the incoming time was already known.
                    VoiceMessageDataAdapter voice = new VoiceMessageDataAdapter();
                    _systemHealth._lastOutgoingConnectedCall = voice.GetLastOutgoingCallTime();
                }

                // Only a null value triggers the load; info once set is never refreshed here.
                if (_systemHealth._fileDataLocationInfo == null)
                {
                    _systemHealth._fileDataLocationInfo = CFilesFacadeImpl.GetFileDataLocationCategoryInfoInternal();
                }
            }
            catch (Exception e)
            {
                // Only the message is traced; a null message is written as an empty string.
                ClassTrace.TraceError("LoadMissingFromDatabase", e.Message ?? "");
            }
        }

        /// <summary>
        /// Created at type load, so the static hooks never see a null instance.
        /// </summary>
        private static SystemHealth _systemHealth = new SystemHealth();

    }
}
