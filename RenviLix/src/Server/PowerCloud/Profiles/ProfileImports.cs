using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using RenviLix.ChangeManagement;
using RenviLix.Server.PowerCloud.Model;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.PowerCloud.Profiles
{
    /// <summary>The admin profiles the licence service publishes, written to the configuration.</summary>
    internal static class AdminProfileImport
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigService, typeof(AdminProfileImport));

        internal static void ImportListFromPowerCloud(AdminProfileInfoList list)
        {
            int written = new UserDataAdapter().PutAdminProfiles(list.AdminProfiles);
            ClassTrace.TraceInfo(nameof(ImportListFromPowerCloud), "{0} admin profiles, {1} rows written", list.AdminProfiles.Count, written);
        }
    }

    /// <summary>
    /// The SIP provider profiles the licence service publishes: they become the profiles of origin PowerCloud (those
    /// no longer published are removed), and the clients are told the provider profiles changed.
    /// </summary>
    internal static class SipProviderProfiles
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigService, typeof(SipProviderProfiles));

        internal static void ImportListFromPowerCloud(SipProviderProfileInfoList list)
        {
            var profiles = list.ProviderProfiles.ToList();
            // A newer date than the stored one lets the list replace the stored profiles of the same id.
            profiles.ForEach(x => { x.Origin = ProfileOrigin.PowerCloud; x.OriginDate = x.OriginDate ?? System.DateTimeOffset.UtcNow; });
            if (new ProfileDataAdapter().AddProviderList(ClassTrace, ProfileOrigin.PowerCloud, profiles))
            {
                ChangeManager.NotifyChanged(SubscriptionType.ProviderProfiles, -1, false, false);
            }
        }
    }
}
