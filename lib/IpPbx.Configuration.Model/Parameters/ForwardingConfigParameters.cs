using System;

namespace IpPbx.Configuration.Model.Parameter
{
    public class ForwardingConfigParameters
    {
    }
}
