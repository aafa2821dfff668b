using System;
using System.Collections.Generic;

namespace IpPbx.Cloud.RegistrationApi.Model.Licensing
{
    public class ActivationDocument
    {
    }

    public class FeatureLicenseInfo
    {
    }

    public class LicenseDocument
    {
    }

    public class ProfileLicenseInfo
    {
    }
}
