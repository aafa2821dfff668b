/*
 * Carries license dates, server identity and three license lists as settable properties. No
 * property has an initializer, so every list and date stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;

namespace IpPbx.Configuration.Controller.Info
{
    public class LicenseInfoCollections
    {
        public DateTimeOffset? LicenseDocumentDate { get; set; }

        public DateTime? LicensedUntil { get; set; }

        public DateTime? LastConnectedAt { get; set; }

        public string ServerType { get; set; }

        public string SerialNumber { get; set; }

        public List<ProfileLicenseInfo> ProfileLicenses { get; set; }

        public List<FeatureLicenseInfo> TenantFeatureLicenses { get; set; }

        public List<FeatureLicenseInfo> UserAddOnFeatureLicenses { get; set; }
    }
}
