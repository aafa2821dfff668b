using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model.Interfaces
{
    public class IUserSyncInfo
    {
    }
}
