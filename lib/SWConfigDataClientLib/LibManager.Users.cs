/*
 * Hands out proxies for the user, internal number and public number enumeration services; each is
 * built on the shared binding and an address formed from its service name, then passed to Connect
 * together with a selector for its Endpoint.
 */
using SWConfigDataClientLib.Proxies.Numbers;
using SWConfigDataClientLib.Proxies.Users;

namespace SWConfigDataClientLib
{
    /// <summary>The proxies of the user and number facades; the caller closes them.</summary>
    public partial class LibManager
    {
        public UserEnum GetUserEnum() => Connect(new UserEnum(binding, CreateAddress("CUserEnumImpl")), p => p.Endpoint);

        public InternalNumberEnum GetInternalNumberEnum() => Connect(new InternalNumberEnum(binding, CreateAddress("CInternalNumberEnumImpl")), p => p.Endpoint);

        public PublicNumberEnum GetPublicNumberEnum() => Connect(new PublicNumberEnum(binding, CreateAddress("CPublicNumberEnumImpl")), p => p.Endpoint);
    }
}
