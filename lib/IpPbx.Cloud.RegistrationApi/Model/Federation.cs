using System;
using System.Collections.Generic;

namespace IpPbx.Cloud.RegistrationApi.Model.Model.Federation
{
    public class FederationConfig
    {
        public bool Confirmed { get; set; }
        public bool FederationEnabled { get; set; }
        public string OperatorTenant { get; set; }
        public string TenantDomain { get; set; }
    }
}
