using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Interfaces;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.UserSync.ErrorHandling;

namespace RenviLix.Server.UserSync
{
    /// <summary>
    /// Links the PBX users to their identities in the Microsoft Entra ID directory (the federation
    /// endpoint MsEntraIdGraph) and drives the contact and calendar sync of the linked users.
    ///
    /// A user is linked when the directory user's UPN equals one of the user's e-mail addresses
    /// (FederationDataAdapter.CreateOrReplaceIdentity). The directory users are read with a Graph
    /// delta query: the first read brings all users, later reads only the changes. Removed directory
    /// users lose their link (the PBX user stays). All state is static; Reset reloads the endpoint
    /// configuration, a timer repeats the import every few minutes while the endpoint is enabled.
    /// </summary>
    public static class FederatedIdentityImporter
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.FederatedSync, typeof(FederatedIdentityImporter));

        /// <summary>Calendars are due every 3 minutes, so the timer runs at that pace.</summary>
        private static readonly TimeSpan ImportTimerInterval = TimeSpan.FromMinutes(3);

        /// <summary>The directory users themselves are re-read (delta) at most this often.</summary>
        private static readonly TimeSpan UserImportInterval = TimeSpan.FromMinutes(15);

        private static readonly object _sync = new object();
        private static readonly SemaphoreSlim _importRunning = new SemaphoreSlim(1, 1);
        private static readonly InternalFederatedIdentityList _internalList = new InternalFederatedIdentityList();
        private static readonly ExternalFederatedIdentityList _externalList = new ExternalFederatedIdentityList();
        private static Timer _timer;
        private static string _usersDeltaLink;
        private static DateTime _lastUserImport = DateTime.MinValue;
        private static bool _enabled;
        private static bool _syncDisplayNames = true;

        private static readonly Dictionary<SPerformanceCounterManager.FederationCounterName, long> _counterValues =
            new Dictionary<SPerformanceCounterManager.FederationCounterName, long>();
        private static readonly Dictionary<SPerformanceCounterManager.FederationCounterName, PerformanceCounter> _counters =
            new Dictionary<SPerformanceCounterManager.FederationCounterName, PerformanceCounter>();
        private static DateTime _counterDay = DateTime.Today;

        /// <summary>The endpoint type the identities are imported from.</summary>
        public static FederationEndpointType FederationEndpointType { get; private set; } = FederationEndpointType.MsEntraIdGraph;

        public static bool CalendarSyncEnabled { get; private set; }

        public static bool ContactSyncEnabled { get; private set; }

        /// <summary>True when users may log in with their directory identity.</summary>
        public static bool FederatedAuthenticationEnabled { get; private set; }

        /// <summary>Outcome of the last token request of the service's own Graph login.</summary>
        public static CredentialsStatus CredentialsStatus { get; set; } = CredentialsStatus.CredentialsOK;

        /// <summary>Keeps the status of the user queries.</summary>
        internal static FederationErrorHandler ErrorHandler { get; } = new UserErrorHandling();

        /// <summary>The Graph access of the enabled endpoint; null while none is configured.</summary>
        internal static MsGraphApi MsGraphApi { get; private set; }

        /// <summary>
        /// The login status first; when that is fine, the first permission error of the user,
        /// contact or calendar queries.
        /// </summary>
        public static CredentialsStatus GetCombinedCredentialsStatus()
        {
            if (CredentialsStatus != CredentialsStatus.CredentialsOK)
            {
                return CredentialsStatus;
            }
            foreach (var handler in new[] { ErrorHandler, ContactSync.ErrorHandler, CalendarSync.ErrorHandler })
            {
                var status = handler?.GetCredentialsStatus() ?? CredentialsStatus.CredentialsOK;
                if (status != CredentialsStatus.CredentialsOK)
                {
                    return status;
                }
            }
            return CredentialsStatus.CredentialsOK;
        }

        #region performance counters

        private static bool IsDailyCounter(SPerformanceCounterManager.FederationCounterName name)
        {
            return name.ToString().EndsWith("Today", StringComparison.Ordinal);
        }

        /// <summary>Counters named ...Today start at 0 each day.</summary>
        private static void RollDay()
        {
            if (_counterDay == DateTime.Today)
            {
                return;
            }
            _counterDay = DateTime.Today;
            foreach (var name in _counterValues.Keys.Where(IsDailyCounter).ToList())
            {
                Store(name, 0);
            }
        }

        private static void Store(SPerformanceCounterManager.FederationCounterName name, long value)
        {
            _counterValues[name] = value;
            try
            {
                if (!_counters.TryGetValue(name, out var counter))
                {
                    counter = SPerformanceCounterManager.CreatePerformanceCounter(name);
                    _counters[name] = counter;
                }
                if (counter != null)
                {
                    counter.RawValue = value;
                }
            }
            catch (Exception ex)
            {
                // The value stays readable through GetPerformanceCounterValue.
                _counters[name] = null;
                ClassTrace.TraceWarning(nameof(Store), "Performance counter {0}: {1}", name, ex.Message);
            }
        }

        public static long GetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName name)
        {
            lock (_counterValues)
            {
                RollDay();
                return _counterValues.TryGetValue(name, out var value) ? value : 0;
            }
        }

        public static void SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName name, long value)
        {
            lock (_counterValues)
            {
                RollDay();
                Store(name, value);
            }
        }

        public static void IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName name, long by = 1)
        {
            lock (_counterValues)
            {
                RollDay();
                _counterValues.TryGetValue(name, out var value);
                Store(name, value + by);
            }
        }

        #endregion

        #region identity lookups

        /// <summary>UPN of a linked directory identity; null when the oid is unknown.</summary>
        public static string GetUpn(string oid)
        {
            if (string.IsNullOrEmpty(oid))
            {
                return null;
            }
            lock (_sync)
            {
                if (_internalList.TryGetFederatedIdentityByOid(oid, out var entry))
                {
                    return entry.UniquePrincipalName;
                }
                return _externalList.GetUser(oid)?.UniquePrincipalName;
            }
        }

        /// <summary>PBX user linked to the oid; 0 when there is none.</summary>
        public static int GetUserId(string oid)
        {
            if (string.IsNullOrEmpty(oid))
            {
                return 0;
            }
            lock (_sync)
            {
                return _internalList.GetVelvodexWareUserId(oid) ?? 0;
            }
        }

        /// <summary>Oid linked to the PBX user; null when there is none.</summary>
        public static string GetUserOid(int userId)
        {
            lock (_sync)
            {
                return _internalList.TryGetFederatedIdentityByUserId(userId, out var entry) ? entry.Oid : null;
            }
        }

        public static bool HasFederatedIdentity(int userId)
        {
            lock (_sync)
            {
                if (_internalList.TryGetFederatedIdentityByUserId(userId, out _))
                {
                    return true;
                }
            }
            try
            {
                return new FederationDataAdapter().HasFederatedIdentity(userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(HasFederatedIdentity), "User {0}: {1}", userId, ex.Message);
                return false;
            }
        }

        /// <summary>A copy of the ids of all linked PBX users.</summary>
        public static ICollection<int> GetVelvodexUserIds()
        {
            lock (_sync)
            {
                return _internalList.GetVelvodexUserIds().ToList();
            }
        }

        /// <summary>The directory users the last import read, each with the PBX user it is linked to.</summary>
        public static UserListFromFederationIdProvider GetFederationIdentities()
        {
            lock (_sync)
            {
                var result = new UserListFromFederationIdProvider();
                foreach (var user in _externalList.GetUsers())
                {
                    result.Users.Add(new UserInfoFromFederationIdProvider
                    {
                        Id = user.Id,
                        Name = user.DisplayName,
                        AssignedVelvodexUserId = _internalList.GetVelvodexWareUserId(user.Id)
                    });
                }
                return result;
            }
        }

        #endregion

        #region configuration

        /// <summary>
        /// Reloads the endpoint configuration and the stored links. With <paramref name="clear"/> the
        /// in-memory state (directory users, delta links, sync schedules) starts from scratch; with
        /// <paramref name="applicationChanged"/> the directory is read completely again, since the
        /// delta link of another application registration is not valid. Stored links are kept.
        /// </summary>
        public static void Reset(string actor, bool clear, bool applicationChanged)
        {
            ClassTrace.TraceInfo(nameof(Reset), "By {0}, clear={1}, applicationChanged={2}", actor, clear, applicationChanged);
            lock (_sync)
            {
                StopTimer();
                if (clear || applicationChanged)
                {
                    _usersDeltaLink = null;
                    _lastUserImport = DateTime.MinValue;
                    ContactSync.Reset();
                    CalendarSync.Reset();
                }
                ErrorHandler.ResetError();
                ContactSync.ErrorHandler.ResetError();
                CalendarSync.ErrorHandler.ResetError();

                bool wasCalendarSyncEnabled = CalendarSyncEnabled;
                MsGraphApi = null;
                _enabled = false;
                CalendarSyncEnabled = false;
                ContactSyncEnabled = false;
                FederatedAuthenticationEnabled = false;
                try
                {
                    var adapter = new FederationDataAdapter();
                    var endpoint = adapter.GetFederationEndpoint(FederationEndpointType.MsEntraIdGraph, out var credentials, out _);
                    if (endpoint != null && endpoint.Enabled)
                    {
                        FederationEndpointType = endpoint.EndpointType;
                        FederatedAuthenticationEnabled = endpoint.AuthenticationEnabled;
                        if (credentials != null)
                        {
                            MsGraphApi = new MsGraphApi(endpoint.GraphApiUrl, new ServiceUserAuthenticationProvider(endpoint, credentials));
                            _enabled = true;
                            CalendarSyncEnabled = endpoint.CalendarSyncEnabled;
                            ContactSyncEnabled = endpoint.ContactSyncEnabled;
                        }
                        else
                        {
                            ClassTrace.TraceWarning(nameof(Reset), "Endpoint {0} is enabled but has no service credentials", endpoint.EndpointType);
                        }
                    }

                    foreach (var entry in adapter.GetFederatedIdentityList())
                    {
                        if (entry.FederationEndpointType == FederationEndpointType && !string.IsNullOrEmpty(entry.Oid))
                        {
                            _internalList.OnLoadUser(entry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError(nameof(Reset), "Loading the federation configuration failed: {0}", ex.Message);
                }

                SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.EntraIDSyncEnabled, _enabled ? 1 : 0);
                SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.CalendarSyncEnabled, CalendarSyncEnabled ? 1 : 0);
                SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.ContactSyncEnabled, ContactSyncEnabled ? 1 : 0);
                UpdateIdentityCounters();

                if (wasCalendarSyncEnabled != CalendarSyncEnabled)
                {
                    CalendarSync.InitAllFederatedPresentityContext(CalendarSyncEnabled);
                }
                if (_enabled)
                {
                    _timer = new Timer(_ => StartImport("Timer"), null, ImportTimerInterval, ImportTimerInterval);
                }
            }
        }

        private static void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static void UpdateIdentityCounters()
        {
            int count = _internalList.GetVelvodexUserIds().Count;
            SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfFederatedIdentities, count);
            SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfVelvodexWareUsersWithFederatedIdentity, count);
        }

        /// <summary>
        /// Checks a configuration before it is stored: the application must get a Graph token with
        /// the given secret or certificate. Throws when it does not.
        /// </summary>
        public static void ValidateIdentityFederationEndpointConfiguration(IpPbx.Configuration.Model.Entities.FederationEndpointConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            if (string.IsNullOrEmpty(config.ApplicationId) || string.IsNullOrEmpty(config.DomainId))
            {
                throw new ArgumentException("ApplicationId and DomainId are required");
            }
            var credentials = config.ServiceCredentials;
            if (credentials == null)
            {
                throw new ArgumentException("Service credentials are required");
            }

            ServiceUserAuthenticationProvider provider;
            if (credentials.CertificateData != null && credentials.CertificateData.Length > 0)
            {
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(credentials.CertificateData, credentials.Password,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
                provider = new ServiceUserAuthenticationProvider(config, certificate);
            }
            else
            {
                provider = new ServiceUserAuthenticationProvider(config, credentials.Password);
            }

            // The provider reports into the global status; the running sync keeps its own.
            var previousStatus = CredentialsStatus;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/users?$top=1");
                provider.AuthenticateRequestAsync(request).GetAwaiter().GetResult();
                if (request.Headers.Authorization == null)
                {
                    throw new InvalidOperationException("The application could not get a token: " + CredentialsStatus);
                }
            }
            finally
            {
                CredentialsStatus = previousStatus;
            }
        }

        #endregion

        #region import

        /// <summary>Starts an import in the background (a running one is not doubled).</summary>
        public static void StartImport(string actor)
        {
            if (!_enabled)
            {
                return;
            }
            Task.Run(() => ImportAsync(actor));
        }

        private static async Task ImportAsync(string actor)
        {
            if (!await _importRunning.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }
            try
            {
                var api = MsGraphApi;
                if (api == null)
                {
                    return;
                }
                if (actor != "Timer" || DateTime.UtcNow - _lastUserImport >= UserImportInterval)
                {
                    await ImportUsersAsync(actor, api).ConfigureAwait(false);
                }
                if (actor != "Timer")
                {
                    // An import someone started syncs the linked users' contacts and calendars now, not at their turn.
                    ContactSync.ResetNextSyncList();
                    CalendarSync.ResetNextSyncList();
                }
                if (ContactSyncEnabled)
                {
                    await ContactSync.ImportContacts().ConfigureAwait(false);
                }
                if (CalendarSyncEnabled)
                {
                    await CalendarSync.ImportCalendars().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(ImportAsync), "Import failed: {0}", ex.Message);
            }
            finally
            {
                _importRunning.Release();
            }
        }

        private static async Task ImportUsersAsync(string actor, MsGraphApi api)
        {
            ErrorHandler.ResetError();
            var result = await api.FetchUsersAsync(_usersDeltaLink, ErrorHandler).ConfigureAwait(false);
            if (result == null)
            {
                // An expired delta link gives an error; the next run reads everything again.
                _usersDeltaLink = null;
                return;
            }
            _lastUserImport = DateTime.UtcNow;
            _usersDeltaLink = result.Item2;
            var users = result.Item1.Cast<IUserSyncInfo>().ToList();

            var adapter = new FederationDataAdapter();
            lock (_sync)
            {
                _externalList.OnLoadUsers(users);
                foreach (var user in users)
                {
                    try
                    {
                        ApplyUser(actor, adapter, user);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceError(nameof(ImportUsersAsync), "User {0}: {1}", user.Id, ex.Message);
                    }
                }
                UpdateIdentityCounters();
            }
        }

        /// <summary>Creates, updates or removes the link of one directory user (under _sync).</summary>
        private static void ApplyUser(string actor, FederationDataAdapter adapter, IUserSyncInfo user)
        {
            if (user == null || string.IsNullOrEmpty(user.Id))
            {
                return;
            }
            bool linked = _internalList.TryGetFederatedIdentityByOid(user.Id, out var entry);
            if (user.IsRemoved)
            {
                if (linked)
                {
                    adapter.DeleteFederatedIdentity(actor, user.Id);
                    _internalList.RemoveUser(user.Id);
                }
                return;
            }
            if (linked)
            {
                adapter.UpdateUserByFederatedIdentity(actor, FederationEndpointType, user, entry, _syncDisplayNames);
                return;
            }
            if (string.IsNullOrEmpty(user.UniquePrincipalName))
            {
                return;
            }
            adapter.CreateOrReplaceIdentity(actor, FederationEndpointType, user, out var newEntry);
            if (newEntry != null)
            {
                _internalList.OnLoadUser(newEntry);
            }
        }

        /// <summary>
        /// A login brought an unknown oid: the directory user is read and linked right away (this
        /// blocks the login for the duration of one Graph query).
        /// </summary>
        public static void LookUpOid(string actor, string oid)
        {
            var api = MsGraphApi;
            if (api == null || string.IsNullOrEmpty(oid))
            {
                return;
            }
            lock (_sync)
            {
                if (_internalList.TryGetFederatedIdentityByOid(oid, out _))
                {
                    return;
                }
            }
            try
            {
                var user = Task.Run(() => api.FetchUserAsync(oid, ErrorHandler)).GetAwaiter().GetResult();
                if (user == null)
                {
                    return;
                }
                var adapter = new FederationDataAdapter();
                lock (_sync)
                {
                    _externalList.OnLoadUsers(new IUserSyncInfo[] { user });
                    ApplyUser(actor, adapter, user);
                    UpdateIdentityCounters();
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(LookUpOid), "Oid {0}: {1}", oid, ex.Message);
            }
        }

        /// <summary>
        /// An e-mail address of a user was added or changed: a known directory user with that UPN is
        /// linked to the user.
        /// </summary>
        public static void LookUpUserEmailAddress(string actor, int userId, string address)
        {
            if (!_enabled || string.IsNullOrEmpty(address))
            {
                return;
            }
            try
            {
                lock (_sync)
                {
                    var user = _externalList.GetUser(address);
                    if (user == null || user.IsRemoved)
                    {
                        return;
                    }
                    if (_internalList.TryGetFederatedIdentityByUserId(userId, out var entry) && entry.Oid == user.Id)
                    {
                        return;
                    }
                    new FederationDataAdapter().CreateOrReplaceIdentity(actor, FederationEndpointType, user, out var newEntry);
                    if (newEntry != null)
                    {
                        _internalList.OnLoadUser(newEntry);
                        UpdateIdentityCounters();
                    }
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(LookUpUserEmailAddress), "User {0}: {1}", userId, ex.Message);
            }
        }

        /// <summary>
        /// An e-mail address of a user was removed: the link stays only while the linked UPN is
        /// still one of the user's addresses.
        /// </summary>
        public static void OnDeleteUserEmailAddress(string actor, int userId)
        {
            try
            {
                lock (_sync)
                {
                    if (!_internalList.TryGetFederatedIdentityByUserId(userId, out var entry))
                    {
                        return;
                    }
                    var adapter = new FederationDataAdapter();
                    var address = adapter.GetUserEmailAddress(userId);
                    if (!string.IsNullOrEmpty(address) && string.Equals(address, entry.UniquePrincipalName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    adapter.DeleteFederatedIdentity(actor, entry.Oid);
                    _internalList.RemoveUser(userId);
                    UpdateIdentityCounters();
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(OnDeleteUserEmailAddress), "User {0}: {1}", userId, ex.Message);
            }
        }

        /// <summary>The user was deleted: its link goes as well.</summary>
        public static void OnDeleteUser(int userId)
        {
            lock (_sync)
            {
                try
                {
                    new FederationDataAdapter().DeleteFederatedIdentity(userId, out _);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning(nameof(OnDeleteUser), "User {0}: {1}", userId, ex.Message);
                }
                _internalList.RemoveUser(userId);
                UpdateIdentityCounters();
            }
        }

        #endregion
    }
}
