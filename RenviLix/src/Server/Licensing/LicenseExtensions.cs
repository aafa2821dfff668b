/*
 * Licensing helpers that convert a version limit to System.Version, copy reseller permission flags
 * into the shared product rating configuration, and decide whether a license document still grants
 * access.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Reseller;
using TenantPbxInstanceResellerInfo = IpPbx.Cloud.RegistrationApi.Model.TenantPbxInstanceResellerInfo;

namespace RenviLix.Server.Licensing
{
  public static class LicenseExtensions
  {
    public static Version ToSystemVersion(this VersionLimit limit)
    {
      // System.Version rejects negative parts with ArgumentOutOfRangeException.
      return new Version(limit.Major,limit.Minor,limit.Build,limit.Revision);
    }

    public static void CacheValues(this TenantPbxInstanceResellerInfo info)
    {
      if (ProductNetPromoterScoreConfiguration.CachedInstance == null)
      {
        ProductNetPromoterScoreConfiguration.CachedInstance = new ProductNetPromoterScoreConfiguration();
      }

      var pc = ProductNetPromoterScoreConfiguration.CachedInstance;

      // A null info turns both flags off.
      pc.ResellerAllowsProductRating = info?.AllowProductRating ?? false;
      pc.ResellersAllowsIdeas = info?.AllowIdeas ?? false;
    }

    public static bool GetAccessGranted(this LicenseDocument document, out bool licenseDocumentExpired)
    {
      // Anything dated before tomorrow counts as expired, so LicensedUntil today at 18:00 is
      // already expired because it is less than tomorrow 00:00.
      licenseDocumentExpired = (document.LicensedUntil < DateTime.Today.AddDays(1) || document.TenantEnabled == false);

      // Access stays granted while any license has a type other than Invalid, even when the
      // document itself has expired.
      return document.Licenses.Any(x => x.LicenseType != LicenseType.Invalid) || !licenseDocumentExpired;
    }
  }
}
