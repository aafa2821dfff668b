using SWConfigDataClientLib.Proxies.Numbers;
using SWConfigDataClientLib.Proxies.Users;

namespace SWConfigDataClientLib
{
    /// <summary>The proxies of the user and number facades; the caller closes them.</summary>
    public partial class LibManager
    {
        public UserEnum GetUserEnum() => new UserEnum(binding, CreateAddress("UserEnum"));

        public InternalNumberEnum GetInternalNumberEnum() => new InternalNumberEnum(binding, CreateAddress("InternalNumberEnum"));

        public PublicNumberEnum GetPublicNumberEnum() => new PublicNumberEnum(binding, CreateAddress("PublicNumberEnum"));
    }
}
