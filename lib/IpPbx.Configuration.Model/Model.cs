using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model
{
    public enum CallDirection
    {
    }

    public class SipCredentials
    {
    }
}
