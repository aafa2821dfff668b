using System;
using System.Collections.Generic;

namespace IpPbx.Cloud.RegistrationApi.Model
{
    public class TenantPbxInstanceResellerInfo
    {
    }
}
