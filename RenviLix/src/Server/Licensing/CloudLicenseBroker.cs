/*
 * Keeps the licenses from a license document in one shared broker instance and checks the
 * configuration against them. Init builds the broker from a document and drops subscription
 * licenses when the document has lapsed. On provisioning or PBX servers, Init then marks the
 * broker as document-driven and trims users, add-on features and tenant features that exceed
 * today's valid amounts. The Total* members sum valid license amounts per id, and the
 * *AvailableAmounts methods subtract the usage reported by the data adapters. The Can* checks, the
 * Get*AvailableLicenses methods and the usage and alert lists are built from these results. A
 * broker obtained through Get() without Init leaves the document flag unset, so all of its Can*
 * checks pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Security;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller.Licensing;
using RenviLix.Server.Connectivity;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.WebServices;
using UserInfo = IpPbx.Configuration.Model.Info.UserInfo;
using FeatureProfileUsage = IpPbx.Configuration.Controller.Model.FeatureProfileUsage;


namespace RenviLix.Server.Licensing
{
    /// <summary>
    /// Shares one instance through _singleton. Init, Stop and Get replace, clear or lazily create
    /// that instance.
    /// </summary>
    public class CloudLicenseBroker
    {
        private Version _currentVersion;
        /// <summary>
        /// Set only by Init, and only on provisioning or PBX servers. While it is false, every Can*
        /// check passes, the Get*AvailableLicenses methods return int.MaxValue, and the usage and
        /// available-amount helpers return empty results.
        /// </summary>
        private bool _initializedByLicenseDocument;
        /// <summary>
        /// True when the document's LicensedUntil is before today or the tenant is disabled. By
        /// then the subscription licenses have already been removed from all three license lists.
        /// </summary>
        private bool _licenseDocumentExpired;
        private PerformanceCounter _performanceCounterNumberConfiguredUsers;
        private PerformanceCounter _performanceCounterNumberLicensedUsers;
        private PerformanceCounter _performanceCounterMsTeamsUsersLicensed;
        private string _publicIpAddress;
        private DateTimeOffset? LicenseDocumentDate { get; set; }
        private DateTime? LicensedUntil { get; set; }
        /// <summary>
        /// Profile licenses from the document. After expiry only non-subscription entries remain,
        /// and HasLicenses looks only at this list.
        /// </summary>
        private List<ProfileLicense> ProfileLicenseList { get; set; } = new List<ProfileLicense>();
        private List<FeatureLicense> TenantFeatureLicenseList { get; set; } = new List<FeatureLicense>();
        private List<FeatureLicense> UserAddOnFeatureLicenseList { get; set; } = new List<FeatureLicense>();
        /// <summary>
        /// Distinct expiration dates of all licenses, latest first. GetLicenseAlerts evaluates
        /// shortfalls on the day after each of them.
        /// </summary>
        private List<DateTime> ExpirationDates { get; set; } = new List<DateTime>();
        private DateTimeOffset? LicenseRequestDate { get; set; }
        /// <summary>
        /// Global ids of the document profiles whose entries include the federated-auth user
        /// feature.
        /// </summary>
        private List<Guid> _profilesWithFederatedAuth = new List<Guid>();
        /// <summary>
        /// The user and tenant feature catalogs. The document constructor drops any feature license
        /// whose id is in neither of them.
        /// </summary>
        private readonly Dictionary<Guid, Feature> _userFeatures = FeatureListBase.GetUserFeatureList();
        private readonly Dictionary<Guid, Feature> _tenantFeatures = FeatureListBase.GetTenantFeatureList();
        private readonly Dictionary<Guid, string> _profileNames = new Dictionary<Guid, string>();
        private static CloudLicenseBroker _singleton = null;
        protected static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigService, typeof(CloudLicenseBroker));
        /// <summary>
        /// Author name written into every change log produced by the reduce methods.
        /// </summary>
        internal static readonly string ChangeLogUser = "License System";

        /// <summary>
        /// The singleton is replaced before any check can fail, so even a false return leaves the
        /// new broker in place. The method returns false only when the document has expired and no
        /// profile license survived the removal of subscriptions. The result of the profile import
        /// is only traced.
        /// </summary>
        public static bool Init(LicenseDocument licenseDocument)
        {
            _singleton = new CloudLicenseBroker(licenseDocument);
            if (FeatureProfileImport.ImportProfiles(licenseDocument))
            {
                ClassTrace.Trace("Init", $"Import Feature Profiles succeeded {LicenseManager.ServerType}");
            }
            else
            {
                ClassTrace.TraceError("Init", $"Import Feature Profiles failed");
            }

            if (!_singleton.HasLicenses())
            {
                if (_singleton._licenseDocumentExpired)
                {
                    ClassTrace.Trace("Init",
                        "LicenseDocument is expired and only subscription licenses found");
                    return false;
                }
            }

            if (LicenseManager.ServerType == ServerType.Provisioning || LicenseManager.ServerType == ServerType.Pbx)
            {
                int defaultFeatureProfileId = (int)new DMGlobalConfig().ReadGlobalConfigItem("CDS", "GlobalConfig",
                    "DefaultFeatureProfile", 0);
                // Must be set before CheckRoutingUsers and LimitConfiguration run. While it is
                // false, GetFeatureProfileAvailableLicenses returns int.MaxValue and the
                // available-amount helpers return nothing, so neither step would see a shortfall.
                _singleton._initializedByLicenseDocument = true;
                _singleton.CheckRoutingUsers(defaultFeatureProfileId);
                _singleton.LimitConfiguration();
            }


            // Reaching this point while expired means profile licenses of a non-subscription type
            // remain, because the case with none returned false earlier.
            if (_singleton._licenseDocumentExpired)
            {
                ClassTrace.Trace("Init", "LicenseDocument is expired but perpetual licenses are still valid.");
            }
            
            return true;
        }

        /// <summary>
        /// Looks the address up once and caches it, blocking on Result until the lookup finishes. A
        /// null or empty result is not cached, so the next call tries again.
        /// </summary>
        private string GetPublicIpAddress()
        {
            if (string.IsNullOrEmpty(_publicIpAddress))
            {
                var publicAddress = new PublicAddress();
                _publicIpAddress = publicAddress.GetPublicIpAddress().Result?.ToString();    
            }
            return _publicIpAddress;
        }

        /// <summary>
        /// After Stop, the next Get() builds a broker without a document, whose checks pass
        /// everything.
        /// </summary>
        public static void Stop()
        {
            _singleton = null;
        }

        /// <summary>
        /// Creates a document-less broker when Init has not run or Stop has cleared the instance.
        /// </summary>
        public static CloudLicenseBroker Get()
        {
            if (_singleton == null)
            {
                _singleton = new CloudLicenseBroker();
            }


            return _singleton;
        }

        /// <summary>
        /// Base constructor for both paths. It creates empty lists and the three performance
        /// counters. On PBX servers it also adds one built-in subscription license for the health
        /// monitor tenant feature.
        /// </summary>
        private CloudLicenseBroker()
        {
            ProfileLicenseList = new List<ProfileLicense>();
            TenantFeatureLicenseList = new List<FeatureLicense>();
            UserAddOnFeatureLicenseList = new List<FeatureLicense>();
            _performanceCounterNumberConfiguredUsers = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.NumberOfConfiguredUsers, false);
            _performanceCounterNumberLicensedUsers = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.NumberOfLicensesUsers, false);
            _performanceCounterMsTeamsUsersLicensed = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.MsTeamsUsersLicensed, false);
            _profilesWithFederatedAuth = new List<Guid>();
            if (LicenseManager.ServerType == ServerType.Pbx)
            {
                // This entry survives only on brokers created through Get(). The document
                // constructor runs this constructor first and then replaces
                // TenantFeatureLicenseList.
                TenantFeatureLicenseList.Add(new FeatureLicense
                {
                    Amount = 1,
                    BssLicenseId = "none",
                    FeatureId = FeatureListBase.SClTenantFeatureHealthMonitor,
                    LicenseType = LicenseType.Subscription
                });
            }
        }

        private CloudLicenseBroker(LicenseDocument licenseDocument) : this()
        {
            ProfileLicenseList = licenseDocument.Licenses.Where(x => x is ProfileLicense).Cast<ProfileLicense>().ToList();
            _profilesWithFederatedAuth = licenseDocument.FeatureProfiles.Where(x =>
                x.FeatureProfileEntries.Contains(FeatureListBase.SCLUserFeatureFederatedAuth))
                .Select(x => x.GlobalProfileId)
                .ToList();
            // Licenses are split by runtime type. A feature license is kept only when its id is in
            // the tenant or the user catalog, so licenses with unknown ids are dropped here.
            var featureLicenses =
                licenseDocument.Licenses.Where(x => x is FeatureLicense).Cast<FeatureLicense>().ToList();

            TenantFeatureLicenseList = featureLicenses.Where(x => _tenantFeatures.ContainsKey(x.FeatureId)).ToList();
            UserAddOnFeatureLicenseList =
                featureLicenses.Where(x => _userFeatures.ContainsKey(x.FeatureId)).ToList();


            // DateTime.Today is midnight, so a LicensedUntil equal to today still counts as valid.
            // A disabled tenant is treated like an expired document. RemoveSubscriptions must run
            // after the three lists have been filled, since it filters them.
            if (licenseDocument.LicensedUntil < DateTime.Today || !licenseDocument.TenantEnabled)
            {
                _licenseDocumentExpired = true;
                RemoveSubscriptions();
            }

            // ToDictionary throws if the document lists two profiles with the same
            // GlobalProfileId.
            _profileNames = licenseDocument.FeatureProfiles.ToDictionary(x => x.GlobalProfileId, y => y.DisplayName);
            // Example: expirations D2, D1 and D2 again, with D1 before D2, give the list [D2, D1].
            ExpirationDates = licenseDocument.Licenses.Where(x => x.ExpirationDate.HasValue)
                .Select(x => x.ExpirationDate.Value).Distinct().OrderByDescending(x => x).ToList();
            LicenseDocumentDate = licenseDocument.DocumentDate;
            LicenseRequestDate = licenseDocument.LicenseRequestDate;
            LicensedUntil = licenseDocument.LicensedUntil;
        }

        /// <summary>
        /// Traces each removed subscription as id/amount. It then rebuilds all three lists, keeping
        /// only licenses whose type is not Subscription.
        /// </summary>
        private void RemoveSubscriptions()
        {
            var profileLicenses = ProfileLicenseList.Where(x => x.LicenseType == LicenseType.Subscription)
                .Select(x => $"{x.GlobalFeatureProfileId}/{x.Amount}")
                .ToList();
            ClassTrace.Trace("RemoveSubscriptions", "Removed Profile Licenses: " + string.Join(",", profileLicenses));

            var tenantLicenses = TenantFeatureLicenseList.Where(x => x.LicenseType == LicenseType.Subscription)
                .Select(x => $"{x.FeatureId}/{x.Amount}")
                .ToList();
            ClassTrace.Trace("RemoveSubscriptions", "Removed Tenant Feature Licenses: " + string.Join(",", tenantLicenses));

            var userLicenses = UserAddOnFeatureLicenseList.Where(x => x.LicenseType == LicenseType.Subscription)
                .Select(x => $"{x.FeatureId}/{x.Amount}")
                .ToList();
            ClassTrace.Trace("RemoveSubscriptions", "Removed User Feature Licenses: " + string.Join(",", userLicenses));

            ProfileLicenseList = ProfileLicenseList.Where(x => x.LicenseType != LicenseType.Subscription).ToList();
            TenantFeatureLicenseList = TenantFeatureLicenseList.Where(x => x.LicenseType != LicenseType.Subscription).ToList();
            UserAddOnFeatureLicenseList = UserAddOnFeatureLicenseList.Where(x => x.LicenseType != LicenseType.Subscription).ToList();
        }

        /// <summary>
        /// Only profile licenses count here; feature licenses alone leave this false.
        /// </summary>
        private bool HasLicenses()
        {
            return ProfileLicenseList.Any();
        }

        /// <summary>
        /// Each Total* member builds a fresh dictionary on every access. Callers may therefore
        /// modify the result, and reading a member inside a loop recomputes it each time.
        /// </summary>
        public Dictionary<Guid, int> TotalAddOnFeaturesCounts => GetTotalAddOnFeaturesCounts(DateTime.Today);

        /// <summary>
        /// Sums the amounts of licenses valid on the given day, per feature id. Example: two
        /// Regular licenses of 5 and 3 for one feature, where the 3 expired the day before day,
        /// give 5.
        /// </summary>
        public Dictionary<Guid, int> GetTotalAddOnFeaturesCounts(DateTime day)
        {
            return UserAddOnFeatureLicenseList.Where(x => Validate(x, day)).GroupBy(x => x.FeatureId)
                .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));
        }
        /// <summary>
        /// Validate never rejects a subscription by date. Subscriptions therefore count here until
        /// RemoveSubscriptions drops them.
        /// </summary>
        public Dictionary<Guid, int> TotalAddOnFeaturesSubscriptions => UserAddOnFeatureLicenseList
            .Where(x => Validate(x) && x.LicenseType == LicenseType.Subscription)
            .GroupBy(x => x.FeatureId)
            .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));
        /// <summary>
        /// Counts Regular and Perpetual licenses valid today. A Perpetual license drops out once
        /// CurrentVersion is above its VersionLimit.
        /// </summary>
        public Dictionary<Guid, int> TotalAddOnFeaturesPurchased => UserAddOnFeatureLicenseList
            .Where(x => Validate(x) && (x.LicenseType == LicenseType.Regular || x.LicenseType == LicenseType.Perpetual))
            .GroupBy(x => x.FeatureId)
            .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

        public Dictionary<Guid, int> TotalFeatureProfileCounts => GetTotalFeatureProfileCounts(DateTime.Today);
        /// <summary>
        /// Same summing as the add-on totals, keyed by GlobalFeatureProfileId instead of feature
        /// id.
        /// </summary>
        public Dictionary<Guid, int> GetTotalFeatureProfileCounts(DateTime day)
        {
            return ProfileLicenseList
                .Where(x => Validate(x, day))
                .GroupBy(x => x.GlobalFeatureProfileId)
                .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));
        }

        public Dictionary<Guid, int> TotalFeatureProfileSubscribed => ProfileLicenseList
            .Where(x => Validate(x) && x.LicenseType == LicenseType.Subscription)
            .GroupBy(x => x.GlobalFeatureProfileId)
            .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

        public Dictionary<Guid, int> TotalFeatureProfilePurchased => ProfileLicenseList.Where(x =>
                Validate(x) &&
                (x.LicenseType == LicenseType.Regular || x.LicenseType == LicenseType.Perpetual))
            .GroupBy(x => x.GlobalFeatureProfileId)
            .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

        public Dictionary<Guid, int> TotalTenantFeatureCounts => GetTotalTenantFeatureCounts(DateTime.Today);
        /// <summary>
        /// Unlike the profile and add-on totals, every tenant feature from the catalog appears
        /// here, with 0 when it has no valid license. TryGetValue on a catalog id therefore always
        /// succeeds.
        /// </summary>
        public Dictionary<Guid, int> GetTotalTenantFeatureCounts(DateTime day)
        {
            var totalList = TenantFeatureLicenseList.Where(x => Validate(x, day))
                .GroupBy(x => x.FeatureId)
                .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

            FeatureListBase.GetTenantFeatureList().ToList().ForEach(x =>
            {
                if (!totalList.ContainsKey(x.Key))
                {
                    totalList.Add(x.Key, 0);
                }
            });

            return totalList;
        }

        /// <summary>
        /// Subscription-only tenant totals, zero-filled for every catalog feature like
        /// GetTotalTenantFeatureCounts.
        /// </summary>
        public Dictionary<Guid, int> TotalTenantFeatureSubscribed
        {
            get
            {
                var totalList = TenantFeatureLicenseList
                    .Where(x => Validate(x) && x.LicenseType == LicenseType.Subscription)
                    .GroupBy(x => x.FeatureId)
                    .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

                FeatureListBase.GetTenantFeatureList().ToList().ForEach(x =>
                {
                    if (!totalList.ContainsKey(x.Key))
                    {
                        totalList.Add(x.Key, 0);
                    }
                });

                return totalList;
            }
        }

        /// <summary>
        /// Regular and Perpetual tenant totals valid today, zero-filled the same way.
        /// </summary>
        public Dictionary<Guid, int> TotalTenantFeaturePurchased
        {
            get
            {
                var totalList = TenantFeatureLicenseList.Where(x =>
                        Validate(x) &&
                        (x.LicenseType == LicenseType.Regular || x.LicenseType == LicenseType.Perpetual))
                    .GroupBy(x => x.FeatureId)
                    .ToDictionary(g => g.Key, s => s.Sum(x => x.Amount));

                FeatureListBase.GetTenantFeatureList().ToList().ForEach(x =>
                {
                    if (!totalList.ContainsKey(x.Key))
                    {
                        totalList.Add(x.Key, 0);
                    }
                });

                return totalList;
            }
        }

        /// <summary>
        /// Translates the local default profile id to its global id. It then passes that profile's
        /// total licensed amount to the user adapter, which reports users that became or stopped
        /// being routing users. When the profile has no global id, 0 is passed as the available
        /// amount.
        /// </summary>
        private void CheckRoutingUsers(int defaultFeatureProfileId)
        {
            var globalId = new FeatureProfileDataAdapter().GetGlobalId(defaultFeatureProfileId);
            var available = 0;
            if (globalId.HasValue)
            {
                available = GetFeatureProfileAvailableLicenses(globalId.Value);

            }
            new UserDataAdapter().CheckRoutingUsers(defaultFeatureProfileId, available, out var notRoutingUsers,
                out var routingUsers);

            if (!string.IsNullOrEmpty(routingUsers))
            {
                ClassTrace.Trace("CheckRoutingUsers", "Found routing users: " + routingUsers);
            }

            if (!string.IsNullOrEmpty(notRoutingUsers))
            {
                ClassTrace.Trace("CheckRoutingUsers",
                    "Found users that are no longer routing users: " + notRoutingUsers);
            }
        }


        /// <summary>
        /// Each license name comes from an indexer on _profileNames, _tenantFeatures or
        /// _userFeatures, and the indexer throws for an id missing there. LicensedUntil is reported
        /// as DateTime.MaxValue when the document has expired but profile licenses remain.
        /// SerialNumber joins the server serial and the instance id with '#'.
        /// </summary>
        public LicenseInfoCollections GetLicenseInfo()
        {
            var info = new LicenseInfoCollections
            {
                LicenseDocumentDate = LicenseDocumentDate,
                LicensedUntil = (_licenseDocumentExpired && HasLicenses()) ? DateTime.MaxValue : LicensedUntil,
                ProfileLicenses = ProfileLicenseList.Select(x => ProfileLicenseInfo.ToInfo(x, _profileNames[x.GlobalFeatureProfileId])).ToList(),
                TenantFeatureLicenses = TenantFeatureLicenseList.Select(x=>FeatureLicenseInfo.ToInfo(x, _tenantFeatures[x.FeatureId].NameLocalized)).ToList(),
                UserAddOnFeatureLicenses = UserAddOnFeatureLicenseList.Select(x => FeatureLicenseInfo.ToInfo(x, _userFeatures[x.FeatureId].NameLocalized)).ToList(),
                ServerType = LicenseManager.ServerType.ToString(),
                SerialNumber = LicenseManager.ServerSerialNumber + "#" + LicenseManager.InstanceId,
                LastConnectedAt = LicenseRequestDate?.UtcDateTime
            };
            return info;
        }

        /// <summary>
        /// A null LicensedUntil makes the comparison false. A broker without a document therefore
        /// returns licenses only on PBX servers, where the built-in health monitor entry exists.
        /// </summary>
        public List<FeatureLicenseInfo> GetTenantFeatureLicenseInfo()
        {
            if (LicensedUntil >= DateTime.Today || LicenseManager.ServerType == ServerType.Pbx)
            {
                return TenantFeatureLicenseList.Select(x =>
                        FeatureLicenseInfo.ToInfo(x, _tenantFeatures[x.FeatureId].NameLocalized))
                    .ToList();
            }

            return new List<FeatureLicenseInfo>();
        }

        /// <summary>
        /// Empty until Init has marked the broker. Otherwise it returns profile, add-on and tenant
        /// usage entries, in that order.
        /// </summary>
        public List<Usage> GetUsageList()
        {
            var list = new List<Usage>();
            if (!_initializedByLicenseDocument)
            {
                return list;
            }

            list.AddRange(GetFeatureProfileUsageList());
            list.AddRange(GetUserAddOnFeatureUsageList());
            list.AddRange(GetTenantFeatureUsageList());
            return list;
        }

        /// <summary>
        /// Returns one entry per profile with a valid license today. CurrentlyUsed comes from the
        /// database usage keyed by global id. When no configured profile matches, the entry uses 0
        /// and the document's profile name. Subscribed and Purchased stay 0 when TryGetValue
        /// misses.
        /// </summary>
        private List<Usage> GetFeatureProfileUsageList()
        {
            var list = new List<Usage>();
            if (!_initializedByLicenseDocument)
            {
                return list;
            }

            // Profiles without a global id are skipped. ToDictionary throws if two configured
            // profiles share a global id.
            Dictionary<Guid?, FeatureProfileUsage> profileInfos = new FeatureProfileDataAdapter()
                .GetFeatureProfileUsage()
                .Where(x => x.GlobalId.HasValue)
                .ToDictionary(x => x.GlobalId, x => x);

            foreach (var totalProfileCount in TotalFeatureProfileCounts)
            {
                TotalFeatureProfileSubscribed.TryGetValue(totalProfileCount.Key, out var subscribed);
                TotalFeatureProfilePurchased.TryGetValue(totalProfileCount.Key, out var purchased);

                if (profileInfos.TryGetValue(totalProfileCount.Key, out var profileInfo))
                {
                    list.Add(new IpPbx.Cloud.RegistrationApi.Model.Licensing.FeatureProfileUsage
                    {
                        GlobalProfileId = totalProfileCount.Key,
                        ProfileName = profileInfo.DisplayName,
                        CurrentlyUsed = profileInfo.UserCount ?? 0,
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
                else
                {
                    list.Add(new IpPbx.Cloud.RegistrationApi.Model.Licensing.FeatureProfileUsage
                    {
                        GlobalProfileId = totalProfileCount.Key,
                        ProfileName = _profileNames[totalProfileCount.Key],
                        CurrentlyUsed = 0,
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Same shape for add-on features. The name falls back to "unknown" when the feature id is
        /// not in the user catalog, and usage comes from the add-on adapter's per-feature counts.
        /// </summary>
        private List<Usage> GetUserAddOnFeatureUsageList()
        {
            var list = new List<Usage>();
            if (!_initializedByLicenseDocument)
            {
                return list;
            }

            var addOnFeatureAdapter = new AddOnFeatureDataAdapter();
            var addOnUsage = addOnFeatureAdapter.GetUserAddOnFeatureUsages();
            foreach (var totalProfileCount in TotalAddOnFeaturesCounts)
            {
                TotalAddOnFeaturesSubscriptions.TryGetValue(totalProfileCount.Key, out var subscribed);
                TotalAddOnFeaturesPurchased.TryGetValue(totalProfileCount.Key, out var purchased);
                string featureName = "unknown";

                if (_userFeatures.TryGetValue(totalProfileCount.Key, out var feature))
                {
                    featureName = feature.NameLocalized;
                }

                if (addOnUsage.TryGetValue(totalProfileCount.Key, out var count))
                {
                    list.Add(new AddOnUserFeatureUsage
                    {
                        FeatureId = totalProfileCount.Key,
                        UserFeatureName = featureName,
                        CurrentlyUsed = count,
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
                else
                {
                    list.Add(new AddOnUserFeatureUsage
                    {
                        FeatureId = totalProfileCount.Key,
                        UserFeatureName = featureName,
                        Subscribed = subscribed,
                        Purchased = purchased,
                        CurrentlyUsed = 0
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Walks the whole tenant catalog, not just licensed features, so unlicensed features
        /// appear with zero amounts. Only conference rooms with a number, enabled fax channels and
        /// groups with voice transcription count as usage. Every other feature reports 0 in use.
        /// </summary>
        private List<Usage> GetTenantFeatureUsageList()
        {
            var list = new List<Usage>();

            if (!_initializedByLicenseDocument)
            {
                return list;
            }

            foreach (var feature in _tenantFeatures)
            {
                TotalTenantFeatureSubscribed.TryGetValue(feature.Key, out var subscribed);
                TotalTenantFeaturePurchased.TryGetValue(feature.Key, out var purchased);

                if (feature.Key == FeatureListBase.SClTenantFeatureConferenceRooms)
                {
                    var adapter = new UserDataAdapter();

                    list.Add(new TenantFeatureUsage
                    {
                        TenantFeatureId = feature.Key,
                        TenantFeatureName = feature.Value.NameLocalized,
                        CurrentlyUsed = adapter.GetConferenceRooms().Count(x => !string.IsNullOrEmpty(x.Number)),
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
                else if (feature.Key == FeatureListBase.SClTenantFeatureFaxServerChannels)
                {
                    var faxServerAdapter = new FaxServerDataAdapter();

                    list.Add(new TenantFeatureUsage
                    {
                        TenantFeatureId = feature.Key,
                        TenantFeatureName = feature.Value.NameLocalized,
                        CurrentlyUsed = faxServerAdapter.GetFaxChannelEnabledInfos().Count(x => x.Enabled),
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
                else if (feature.Key == FeatureListBase.SCLTenantFeatureVoiceMessageTranscription)
                {
                    var groupAdapter = new GroupDataAdapter();

                    list.Add(new TenantFeatureUsage
                    {
                        TenantFeatureId = feature.Key,
                        TenantFeatureName = feature.Value.NameLocalized,
                        CurrentlyUsed = groupAdapter.GetAllGroupsWithVoiceTranscriptionEnabled().Count,
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
                else
                {
                    list.Add(new TenantFeatureUsage
                    {
                        TenantFeatureId = feature.Key,
                        TenantFeatureName = feature.Value.NameLocalized,
                        CurrentlyUsed = 0,
                        Subscribed = subscribed,
                        Purchased = purchased
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Enforces today's licenses by reducing whatever is over-used. Example: 10 valid licenses
        /// for a profile with 12 users give -2, which becomes an alert with AmountMissing 2 and
        /// moves two users to the deactivated profile. Each reduce method catches its own
        /// exceptions, so one failure does not stop the others.
        /// </summary>
        public void LimitConfiguration()
        {
            var missingLicenses = new Dictionary<Guid, LicenseAlertInfo>();
            GetLicenseAlertsAt(missingLicenses, DateTime.Today);
            if (missingLicenses.Count == 0)
            {
                ClassTrace.Trace("LimitConfiguration", "System has sufficient licenses for the current configuration");
                return;
            }

            foreach (var missingLicense in missingLicenses)
            {
                switch (missingLicense.Value.Target)
                {
                    case LicenseAlertInfoTarget.FeatureProfile:
                        ReduceFeatureProfileUsage(missingLicense.Key, missingLicense.Value.AmountMissing);
                        break;
                    case LicenseAlertInfoTarget.TenantFeature:
                        ReduceTenantFeatureUsage(missingLicense.Key, missingLicense.Value.AmountMissing);
                        break;
                    case LicenseAlertInfoTarget.UserAddOnFeature:
                        ReduceUserAddOnFeatureUsage(missingLicense.Key, missingLicense.Value.AmountMissing);
                        break;
                }
            }

            // Reached only when some shortfall exists. It removes the live platform configuration
            // when that configuration has an MsApplicationId and no positive
            // SClVelvodexDirect4MSTeams add-on count remains.
            var alc = new ProvisioningTasksDataAdapter().GetAudioCodesLivePlatformConfiguration(GetPublicIpAddress());
            if (alc?.MsApplicationId != null)
            {
                // Uses DateTime.Now rather than Today. A Regular license whose ExpirationDate lies
                // earlier today therefore fails Validate here, while it still counts for Today.
                if (!GetTotalAddOnFeaturesCounts(DateTime.Now)
                        .TryGetValue(FeatureListBase.SClVelvodexDirect4MSTeams, out int count) || count <= 0)
                {
                    ClassTrace.TraceWarning("LimitConfiguration",
                        $"No SClVelvodexDirect4MSTeams licenses found but Audio Codes Live Platform is configured. Audio codes platform will be removed");
                    WebServices.CPortBundleEnumImpl.RemoveAudioCodesLivePlatform(new ChangeLog("LicenseBroker"));
                }
            }
        }


        /// <summary>
        /// Moves amount users from the profile to the deactivated profile through the adapter,
        /// which chooses the users. Each moved user is traced and logged. The change manager is
        /// told the new profile ids only if at least one user moved. The name lookup throws for an
        /// id missing from the document, and that exception lands in the catch.
        /// </summary>
        private void ReduceFeatureProfileUsage(Guid globalProfileId, int amount)
        {
            try
            {
                var profileName = _profileNames[globalProfileId];
                ClassTrace.TraceWarning("LimitConfiguration",
                    $"There are {amount} missing licenses for profile {profileName}. {amount} user will be moved to deactivated profile.");
                List<UserInfo> changedUsers =
                    new UserDataAdapter().ChangeFeatureProfileOnDefinedAmountOfUsers(globalProfileId,
                        FeatureProfileImport.DeactivatedPofileId, amount);
                var log = new UserChangeLog(ChangeLogUser);
                foreach (var userInfo in changedUsers)
                {
                    ClassTrace.TraceWarning("LimitConfiguration",
                        "User " + userInfo.Name + " has been deactivated.");
                    log.Add(new ChangeInfo
                    {
                        ItemId = userInfo.UserId,
                        ItemName = userInfo.Name,
                        OldValue = profileName,
                        NewValue = "Deactivated",
                        ItemAttributeName = "FeatureProfileID",
                        Type = KindOfChange.Updated
                    });
                }

                if (changedUsers.Any())
                {
                    ChangeManager.NotifyUserFeatureProfileIds(changedUsers.Select(x => new Tuple<int, int>(x.UserId, x.FeatureProfileId)).ToList());
                }

                log.WriteChangeLog();

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("LimitConfiguration",
                    $"Reducing user on profile {globalProfileId} failed with {e.Message}.");
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Removes the feature from amount users chosen by the adapter. It reports them to the
        /// change manager as removals, passing an empty added list.
        /// </summary>
        private void ReduceUserAddOnFeatureUsage(Guid featureId, int amount)
        {
            try
            {
                var feature = new Feature(featureId);
                ClassTrace.Trace("LimitConfiguration",
                    $"There are {amount} missing licenses for add on feature {feature.NameLocalized}. {amount} users will loose add on feature.");
                List<UserInfo> changedUsers = new AddOnFeatureDataAdapter()
                    .DeleteAddOnFeatureOnDefinedAmountOfUsers(featureId, amount);

                var log = new UserChangeLog(ChangeLogUser);

                foreach (var userInfo in changedUsers)
                {
                    ClassTrace.TraceWarning("LimitConfiguration",
                        "User " + userInfo.Name + " has been deactivated.");
                    log.Add(new ChangeInfo
                    {
                        ItemId = userInfo.UserId,
                        ItemName = userInfo.Name,
                        OldValue = feature.NameLocalized,
                        NewValue = string.Empty,
                        ItemAttributeName = string.Empty,
                        Type = KindOfChange.RemoveFeature
                    });
                }

                ChangeManager.NotifyUserAddOnFeatureIds(new List<Tuple<int, Guid>>(), changedUsers.Select(x => new  Tuple<int, Guid>(x.UserId, featureId)).ToList());


                log.WriteChangeLog();

                // Losing this feature triggers AddMissingPublicNumberProvisioningTasks, which runs
                // after the change log is written.
                if (featureId == FeatureListBase.SClVelvodexDirect4MSTeams)
                {
                    PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                }

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("LimitConfiguration",
                    $"Reducing usage add on feature {featureId} failed with {e.Message}.");
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Only conference rooms, fax channels and voice transcription have a reduction step. A
        /// shortfall on any other tenant feature is only traced.
        /// </summary>
        private void ReduceTenantFeatureUsage(Guid featureId, int amount)
        {
            try
            {
                var feature = new Feature(featureId);
                ClassTrace.Trace("LimitConfiguration",
                    $"There are {amount} missing licenses for tenant feature {feature.NameLocalized}.");
                if (featureId == FeatureListBase.SClTenantFeatureConferenceRooms)
                {
                    ReduceConferenceTenantFeatureUsage(amount);
                }
                else if (featureId == FeatureListBase.SClTenantFeatureFaxServerChannels)
                {
                    ReduceFaxChannelTenantFeatureUsage(amount);
                }
                else if (featureId == FeatureListBase.SCLTenantFeatureVoiceMessageTranscription)
                {
                    ReduceFeatureVoiceMessageTranscriptionUsage(amount);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("LimitConfiguration",
                    $"Reducing tenant feature {featureId} failed with {e.Message}.");
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// The adapter disables channels for amount and returns the ones it disabled. Each is
        /// queued as a ModifyChannel notification and logged. All notifications go to
        /// FaxServerManager in one call before the log is written.
        /// </summary>
        private static void ReduceFaxChannelTenantFeatureUsage(int amount)
        {
            var disabledChannels = new FaxServerDataAdapter().DisableAmountOfFaxChannelsForReducingUsage(amount);
            List<SWConfigDataLib.Datamanager.DMFaxServer.FaxServerNotify> faxServerNotifies = new List<SWConfigDataLib.Datamanager.DMFaxServer.FaxServerNotify>();
            var log = new ChangeLog(ChangeLogUser);

            foreach (var disabledChannel in disabledChannels)
            {
                faxServerNotifies.Add(new SWConfigDataLib.Datamanager.DMFaxServer.FaxServerNotify(
                    SWConfigDataLib.Datamanager.DMFaxServer.FaxServerNotify.NotifyTypeID.FaxNumber,
                    SWConfigDataLib.Datamanager.DMFaxServer.FaxServerNotify.ActionTypeID.ModifyChannel,
                    disabledChannel.ChannelId));
                log.Add(new ChangeInfo
                    {
                        ItemId = disabledChannel.ChannelId,
                        ItemName = disabledChannel.Name,
                        OldValue = "true",
                        NewValue = "false",
                        ItemAttributeName = "Disabled",
                        Type = KindOfChange.TenantFeatureFaxDisabled
                    });
            }

            FaxServerManager.AddFaxServerNotify(faxServerNotifies);
            log.WriteChangeLog();
        }

        /// <summary>
        /// A room without a UserID is mapped to user id 0, both for the name lookup and for the
        /// notification. Users are notified after the log is written, once per deleted room, so a
        /// user who lost two rooms is notified twice.
        /// </summary>
        private static void ReduceConferenceTenantFeatureUsage(int amount)
        {
            Dictionary<int, string>
                parentUsers;
            var deletedConferenceRooms =
                new UserDataAdapter().DeleteAmountOfConferenceRoomsForReducingUsage(amount,
                    out parentUsers);
            List<int> notifyUser = new List<int>();
            var log = new UserChangeLog(ChangeLogUser);
            foreach (var deletedConference in deletedConferenceRooms)
            {
                parentUsers.TryGetValue(deletedConference.UserID.GetValueOrDefault(), out var userName);
                notifyUser.Add(deletedConference.UserID.GetValueOrDefault());
                log.Add(new ChangeInfo
                    {
                        ItemId = deletedConference.InternalNumberID,
                        ItemName = deletedConference.Number,
                        OldValue = deletedConference.Number,
                        ParentName = userName,
                        NewValue = string.Empty,
                        Type = KindOfChange.ConferenceInternalNumberDeleted
                    });
            }

            log.WriteChangeLog();

            foreach (var i in notifyUser)
            {
                ChangeManager.NotifyChanged(SubscriptionType.UserAndInternal,
                    i);
            }
        }

        /// <summary>
        /// Turns off transcription on the amount groups with the highest GroupId, saving each group
        /// before logging it. Take returns fewer groups when fewer have transcription enabled.
        /// </summary>
        private static void ReduceFeatureVoiceMessageTranscriptionUsage(int amount)
        {
            var groupDataAdapter = new GroupDataAdapter();
            var groups = groupDataAdapter.GetAllGroupsWithVoiceTranscriptionEnabled().OrderByDescending(x => x.GroupId)
                .Take(amount).ToList();

            var log = new UserChangeLog(ChangeLogUser);

            foreach (var groupEntry in groups)
            {
                groupEntry.VoiceTranscriptionEnabled = false;
                groupDataAdapter.UpdateGroup(groupEntry);
                log.Add(new ChangeInfo
                {
                    ItemId = groupEntry.GroupId,
                    ItemName = groupEntry.Name,
                    OldValue = "true",
                    NewValue = "false",
                    ItemAttributeName = "VoiceMessageTranscriptionEnabled",
                    Type = KindOfChange.UpdatingGroup
                });
            }

            log.WriteChangeLog();
        }

        /// <summary>
        /// Decides whether internalNumber may be added for userId under the conference room
        /// license. No new license is needed when no conference room belongs to userId, or when a
        /// room already holds that number. Otherwise a license must be left after the numbered
        /// rooms and this transaction's additions. With 5 licenses, 3 numbered rooms and
        /// addedInThisTransaction 1, 5-3=2 &gt; 1 passes and the counter becomes 2; the next call
        /// fails because 2 &gt; 2 is false.
        /// </summary>
        public bool CanCreateInternalNumber(int userId, string internalNumber, ref int addedInThisTransaction,
            out SMessageResources? messageResource)
        {
            messageResource = null;
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            var conferenceRooms = new UserDataAdapter().GetConferenceRooms();

            if (conferenceRooms.All(x => x.UserId != userId))
            {
                return true;
            }

            if (conferenceRooms.Any(x => x.Number != null && x.Number.Equals(internalNumber, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The error resource is set before the count check, so it stays set whether that check
            // passes or fails.
            messageResource = SMessageResources.ERROR_CONFERENCE_ROOM_LICENSE_LIMIT_EXCEEDED;
            if (TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SClTenantFeatureConferenceRooms,
                out var available))
            {
                var result = available - conferenceRooms.Count(x => x.Number != null) > addedInThisTransaction;
                if (result)
                {
                    addedInThisTransaction++;
                }

                return result;
            }

            return false;
        }
        
        /// <summary>
        /// List variant, with several differences from the single-number version. A missing license
        /// entry, or more numbers than licenses, fails before the reuse check, and these early
        /// failures leave messageResource null. A single already-existing number makes the whole
        /// list pass. A passing count check raises addedInThisTransaction by one, whatever the
        /// list's length.
        /// </summary>
        public bool CanCreateInternalNumber(int userId, List<string> internalNumbers, ref int addedInThisTransaction,
            out SMessageResources? messageResource)
        {
            messageResource = null;
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            var conferenceRooms = new UserDataAdapter().GetConferenceRooms();

            if (conferenceRooms.All(x => x.UserId != userId))
            {
                return true;
            }

            if (!TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SClTenantFeatureConferenceRooms,
                out var available))
            {
                return false;
            }

            if (internalNumbers.Count > available)
            {
                return false;
            }
            
            if (conferenceRooms.Any(x => x.Number != null && internalNumbers.Any(internalNumber=> x.Number.Equals(internalNumber, StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }

            messageResource = SMessageResources.ERROR_CONFERENCE_ROOM_LICENSE_LIMIT_EXCEEDED;
            var result = available - conferenceRooms.Count(x => x.Number != null) > addedInThisTransaction;
            if (result)
            {
                addedInThisTransaction++;
            }

            return result;

        }

        /// <summary>
        /// faxChannels is the full proposed set, and it passes when its enabled channels fit the
        /// total licenses. With 4 licenses, 4 enabled channels pass (0 &gt;= 0) and 5 fail.
        /// </summary>
        public bool CanEnableFaxChannels(ICollection<FaxChannelEnabledInfo> faxChannels)
        {
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            if (TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SClTenantFeatureFaxServerChannels,
                out var available))
            {
                return available - faxChannels.Count(x => x.Enabled) >= 0;
            }

            return false;
        }

        /// <summary>
        /// Returns the total valid licensed amount, not what is left after enabled channels.
        /// Returns int.MaxValue while the broker has no document.
        /// </summary>
        public int GetFaxChannelsAvailableLicenses()
        {
            if (!_initializedByLicenseDocument)
            {
                return int.MaxValue;
            }

            if (TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SClTenantFeatureFaxServerChannels,
                out var available))
            {
                return available;
            }

            return 0;
        }

        /// <summary>
        /// Voice channels are not limited: this check always passes, and the next method reports
        /// int.MaxValue.
        /// </summary>
        public bool CanEnableAndSetVoiceChannels(ICollection<TrunkChannelInfo> channels)
        {
            return true;
        }

        public int GetVoiceChannelsAvailableLicenses()
        {
            return int.MaxValue;
        }

        /// <summary>
        /// groups is the proposed set of groups. It passes while the groups with transcription
        /// enabled do not exceed the licenses valid today.
        /// </summary>
        public bool CanEnableGroupVoiceTranscriptionOnGroup(List<GroupEntry> groups)
        {
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            if (TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SCLTenantFeatureVoiceMessageTranscription,
                out var available))
            {
                return available - groups.Count(x => x.VoiceTranscriptionEnabled) >= 0;
            }

            return false;
        }

        public int GetGroupVoiceTranscriptionAvailableLicenses()
        {
            if (!_initializedByLicenseDocument)
            {
                return int.MaxValue;
            }

            if (TotalTenantFeatureCounts.TryGetValue(FeatureListBase.SCLTenantFeatureVoiceMessageTranscription,
                out var available))
            {
                return available;
            }

            return 0;
        }

        /// <summary>
        /// Returns the total licensed amount for the feature, not the remainder, and 0 when no
        /// valid license exists.
        /// </summary>
        public int GetUserAddOnFeatureAvailableLicenses(Guid featureId)
        {
            if (!_initializedByLicenseDocument)
            {
                return int.MaxValue;
            }

            if (TotalAddOnFeaturesCounts.TryGetValue(featureId,
                out var available))
            {
                return available;
            }

            return 0;
        }

        /// <summary>
        /// Returns the total licensed amount, not the remainder. The deactivated profile, which
        /// ReduceFeatureProfileUsage moves users into, is reported as unlimited.
        /// </summary>
        public int GetFeatureProfileAvailableLicenses(Guid featureProfileId)
        {
            if (!_initializedByLicenseDocument)
            {
                return int.MaxValue;
            }

            if (featureProfileId == FeatureProfileImport.DeactivatedPofileId)
            {
                return int.MaxValue;
            }

            if (TotalFeatureProfileCounts.TryGetValue(featureProfileId,
                out var available))
            {
                return available;
            }

            return 0;
        }

        /// <summary>
        /// Checks whether one more assignment fits. With 3 licenses, 2 in use gives 1 &gt; 0 and
        /// passes, while 3 in use fails. A feature without a valid license fails.
        /// </summary>
        internal bool CanAssignAddOnFeature(Guid featureId, int alreadyInUse)
        {
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            return TotalAddOnFeaturesCounts.TryGetValue(featureId, out var licenses) &&
                   licenses - alreadyInUse > 0;
        }

        /// <summary>
        /// Servers other than provisioning and PBX are not limited. On those two types the adapter
        /// decides, using today's per-profile totals.
        /// </summary>
        internal bool CanAssignUserOnFeatureProfile(int userId, int featureProfileId, bool isServiceUser = false)
        {
            if (!_initializedByLicenseDocument)
            {
                return true;
            }

            if (LicenseManager.ServerType != ServerType.Provisioning && LicenseManager.ServerType != ServerType.Pbx)
            {
                return true;
            }

            return new FeatureProfileDataAdapter().CanAssignUserOnFeatureProfile(userId, featureProfileId,
                TotalFeatureProfileCounts, isServiceUser);
        }

        /// <summary>
        /// Evaluates shortfalls on the day after each expiration date, the first day a Regular
        /// license ending then is invalid. Dates are walked latest first, so each id keeps the
        /// earliest date at which it is short, with that day's missing amount. Usage is today's for
        /// every date. With no expiration dates the result is empty, even when today is already
        /// short.
        /// </summary>
        public List<LicenseAlertInfo> GetLicenseAlerts()
        {
            var list = new Dictionary<Guid, LicenseAlertInfo>();
            foreach (var expirationDate in ExpirationDates)
            {
                GetLicenseAlertsAt(list, expirationDate.AddDays(1));
            }

            return list.Values.OrderBy(x => x.At).ToList();
        }

        /// <summary>
        /// Adds or overwrites one alert per id whose available amount on the given day is negative,
        /// turning -n into AmountMissing n. Profiles, tenant features and add-on features share the
        /// dictionary, keyed by their Guid.
        /// </summary>
        private void GetLicenseAlertsAt(Dictionary<Guid, LicenseAlertInfo> list, DateTime expirationDate)
        {
            foreach (var profileAmount in GetFeatureProfileAvailableAmounts(expirationDate).Where(x => x.Value < 0))
            {
                list[profileAmount.Key] = new LicenseAlertInfo
                {
                    Id = profileAmount.Key,
                    AmountMissing = profileAmount.Value * -1,
                    At = expirationDate,
                    TargetName = _profileNames[profileAmount.Key],
                    TargetType = LicenseAlertInfoTarget.FeatureProfile.ToString(),
                    Target = LicenseAlertInfoTarget.FeatureProfile
                };
            }

            foreach (var tenantAmount in GetTenantFeatureAvailableAmounts(expirationDate).Where(x => x.Value < 0))
            {
                // Ids outside the tenant catalog are traced and skipped instead of being alerted.
                if (!_tenantFeatures.ContainsKey(tenantAmount.Key))
                {
                    ClassTrace.TraceError("GetLicenseAlertsAt",
                        $"User Tenant Feature with id {tenantAmount.Key} is in license document but not in feature list. This should not happen.");
                    continue;
                }

                list[tenantAmount.Key] = new LicenseAlertInfo
                {
                    Id = tenantAmount.Key,
                    AmountMissing = tenantAmount.Value * -1,
                    At = expirationDate,
                    TargetName = _tenantFeatures[tenantAmount.Key].NameLocalized,
                    TargetType = LicenseAlertInfoTarget.TenantFeature.ToString(),
                    Target = LicenseAlertInfoTarget.TenantFeature
                };
            }

            foreach (var addOnAmount in GetUserAddOnFeatureAvailableAmounts(expirationDate).Where(x => x.Value < 0))
            {
                if (!_userFeatures.ContainsKey(addOnAmount.Key))
                {
                    ClassTrace.TraceError("GetLicenseAlertsAt",
                        $"User AddOn Feature with id {addOnAmount.Key} is in license document but not in feature list. This should not happen.");
                    continue;
                }

                list[addOnAmount.Key] = new LicenseAlertInfo
                {
                    Id = addOnAmount.Key,
                    AmountMissing = addOnAmount.Value * -1,
                    At = expirationDate,
                    TargetName = _userFeatures[addOnAmount.Key].NameLocalized,
                    TargetType = LicenseAlertInfoTarget.UserAddOnFeature.ToString(),
                    Target = LicenseAlertInfoTarget.UserAddOnFeature
                };
            }
        }

        /// <summary>
        /// Calls GetFeatureProfileAvailableAmounts only to update the configured and licensed user
        /// counters, and discards its result. The add-on counter gets the total licensed amount, or
        /// int.MaxValue without a document.
        /// </summary>
        public void UpdatePerformanceCounter()
        {
            GetFeatureProfileAvailableAmounts(DateTime.Today);
            _performanceCounterMsTeamsUsersLicensed.RawValue = GetUserAddOnFeatureAvailableLicenses(FeatureListBase.SClVelvodexDirect4MSTeams);
        }

        /// <summary>
        /// Available means valid licenses on day minus users on the profile, so a negative value
        /// means over-used. Example: 10 licenses and 12 users give -2. Along the way the method
        /// stores total configured users and total licensed amount in the counters, when the
        /// counters exist.
        /// </summary>
        private Dictionary<Guid, int> GetFeatureProfileAvailableAmounts(DateTime day)
        {
            var list = new Dictionary<Guid, int>();
            if (!_initializedByLicenseDocument)
            {
                return new Dictionary<Guid, int>();
            }

            Dictionary<Guid?, FeatureProfileUsage> profileInfos = new FeatureProfileDataAdapter()
                .GetFeatureProfileUsage()
                .Where(x => x.GlobalId.HasValue)
                .ToDictionary(x => x.GlobalId, x => x);

            var configuredProfileUser = profileInfos.Values.Sum(x => x.UserCount ?? 0);
            if (_performanceCounterNumberConfiguredUsers!=null)
            {
                _performanceCounterNumberConfiguredUsers.RawValue = configuredProfileUser;
            }

            var totalProfileCounts = GetTotalFeatureProfileCounts(day);

            var totalQty = totalProfileCounts.Values.Sum();

            if (_performanceCounterNumberLicensedUsers!=null)
            {
                _performanceCounterNumberLicensedUsers.RawValue = totalQty;
            }

            foreach (var totalProfileCount in totalProfileCounts)
            {
                int count = 0;
                if (profileInfos.TryGetValue(totalProfileCount.Key, out var profileInfo))
                {
                    count = profileInfo.UserCount ?? 0;
                }

                list[totalProfileCount.Key] = totalProfileCount.Value - count;
            }

            //Add profile without a license in the document
            foreach (var profileInfo in profileInfos)
            {
                if (!profileInfo.Key.HasValue)
                {
                    continue;
                }

                // The deactivated and empty profiles are skipped, so users on them never produce a
                // shortfall.
                if (profileInfo.Key.Value == FeatureProfileImport.DeactivatedPofileId ||
                    profileInfo.Key.Value == FeatureProfileImport.EmptyPofileId)
                {
                    continue;
                }

                if (!list.ContainsKey(profileInfo.Key.Value))
                {
                    // A configured profile with no valid license gets minus its user count. One
                    // with no users gets 0.
                    list[profileInfo.Key.Value] = 0 - (profileInfo.Value.UserCount ?? 0);
                }
            }

            return list;
        }

        /// <summary>
        /// Same rule for add-on features: licensed minus used. Features in use without any valid
        /// license become negative.
        /// </summary>
        private Dictionary<Guid, int> GetUserAddOnFeatureAvailableAmounts(DateTime day)
        {
            var list = new Dictionary<Guid, int>();
            if (!_initializedByLicenseDocument)
            {
                return new Dictionary<Guid, int>();
            }

            Dictionary<Guid, int> profileInfos = new AddOnFeatureDataAdapter().GetUserAddOnFeatureUsages();

            var totalProfileCounts = GetTotalAddOnFeaturesCounts(day);
            foreach (var totalProfileCount in totalProfileCounts)
            {
                profileInfos.TryGetValue(totalProfileCount.Key, out var count);
                list[totalProfileCount.Key] = totalProfileCount.Value - count;
            }

            //Add feature without a license in the document
            foreach (var profileInfo in profileInfos)
            {
                if (!list.ContainsKey(profileInfo.Key))
                {
                    list[profileInfo.Key] = 0 - profileInfo.Value;
                }
            }

            return list;
        }

        /// <summary>
        /// Only the three countable tenant features can go negative. Every other catalog feature
        /// gets its licensed amount, so it never raises an alert.
        /// </summary>
        private Dictionary<Guid, int> GetTenantFeatureAvailableAmounts(DateTime day)
        {
            var list = new Dictionary<Guid, int>();
            if (!_initializedByLicenseDocument)
            {
                return new Dictionary<Guid, int>();
            }

            var tenantFeatureCounts = GetTotalTenantFeatureCounts(day);

            foreach (var feature in _tenantFeatures)
            {
                tenantFeatureCounts.TryGetValue(feature.Key, out var count);

                if (feature.Key == FeatureListBase.SClTenantFeatureConferenceRooms)
                {
                    var adapter = new UserDataAdapter();
                    list[feature.Key] = count - adapter.GetConferenceRooms().Count(x => !string.IsNullOrEmpty(x.Number));
                }
                else if (feature.Key == FeatureListBase.SClTenantFeatureFaxServerChannels)
                {
                    var faxServerAdapter = new FaxServerDataAdapter();
                    list[feature.Key] = count -
                                        faxServerAdapter.GetFaxChannelEnabledInfos().Count(x => x.Enabled == true);
                }
                else if (feature.Key == FeatureListBase.SCLTenantFeatureVoiceMessageTranscription)
                {
                    var groupAdapter = new GroupDataAdapter();
                    list[feature.Key] = count -
                                        groupAdapter.GetAllGroupsWithVoiceTranscriptionEnabled().Count;
                }
                else
                {
                    list[feature.Key] = count;
                }
            }

            return list;
        }

        /// <summary>
        /// Returns add-on features with at least one valid license left today.
        /// TotalAddOnFeaturesCounts returns a fresh dictionary, so overwriting its values here
        /// leaves the broker unchanged. Features in use without a license are not in that
        /// dictionary and are ignored.
        /// </summary>
        internal List<Guid> GetAvailableUserAddOnFeatures()
        {
            var list = TotalAddOnFeaturesCounts;
            var addOnFeatureDataAdapter = new AddOnFeatureDataAdapter();
            var userCount = addOnFeatureDataAdapter.GetUserAddOnFeatureUsages();
            foreach (var userCountValue in userCount)
            {
                if (list.TryGetValue(userCountValue.Key, out var count))
                {
                    list[userCountValue.Key] = count - userCountValue.Value;
                }
            }

            return list.Where(x => x.Value > 0).Select(x => x.Key).ToList();
        }

        public bool IsFederatedAuthenticationInProfile(Guid? globalFeatureProfileId)
        {
            // A null id is never treated as federated.
            return globalFeatureProfileId != null && _profilesWithFederatedAuth.Contains((Guid)globalFeatureProfileId);
        }

        public Version CurrentVersion
        {
            get
            {
                // Parses the first space-separated token of the product version once and caches
                // it. On any exception it falls back to a fixed version, which is cached as well.
                if (_currentVersion == null)
                {
                    try
                    {
                        var v = LicenseManager.GetProductVersion().Split(' ');
                        _currentVersion = Version.Parse(v[0]);
                        ClassTrace.Trace("Init",
                            $"Current Version for VersionLimit checks is {_currentVersion}");
                    }
                    catch (Exception e)
                    {
                        ClassTrace.TraceError("Init",
                            "Cannot parse current product version " + LicenseManager.GetProductVersion() + " with " +
                            e.Message);
                        _currentVersion = new Version(11, 50);
                    }
                }

                return _currentVersion;
            }
        }

        private bool Validate(License license)
        {
            return Validate(license, DateTime.Today);
        }

        /// <summary>
        /// A Regular license is invalid once its ExpirationDate is before day, so one expiring on
        /// day D is valid for D and invalid for D+1. A null ExpirationDate makes the lifted
        /// comparison false, so the license stays valid. A Perpetual license fails when
        /// CurrentVersion is above its VersionLimit. Subscriptions always pass here.
        /// </summary>
        private bool Validate(License license, DateTime day)
        {
            if (license.LicenseType == LicenseType.Regular)
            {
                if (license.ExpirationDate < day)
                {
                    return false;
                }
            }

            if (license.LicenseType == LicenseType.Perpetual && CurrentVersion > license.VersionLimit.ToSystemVersion())
            {
                return false;
            }

            return true;
        }
    }
}
