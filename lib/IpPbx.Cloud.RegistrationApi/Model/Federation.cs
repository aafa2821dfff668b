using System;
using System.Collections.Generic;

namespace IpPbx.Cloud.RegistrationApi.Model.Model.Federation
{
    public class FederationConfig
    {
    }
}
