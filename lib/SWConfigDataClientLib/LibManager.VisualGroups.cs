using SWConfigDataClientLib.Proxies.FeatureProfiles;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.Groups;

namespace SWConfigDataClientLib
{
    /// <summary>The account the store is called with, and the proxies of the group, file and feature profile facades (the caller closes them).</summary>
    public partial class LibManager
    {
        /// <summary>Login of the store account, used in the UsernamePassword and Simple modes.</summary>
        public string Username { get; set; }

        public string Password { get; set; }

        public GroupEnum GetGroupEnum() => Connect(new GroupEnum(binding, CreateAddress("CGroupEnumImpl")), p => p.Endpoint);

        public FilesFacade GetFilesFacade() => Connect(new FilesFacade(binding, CreateAddress("CFilesFacadeImpl")), p => p.Endpoint);

        public FeatureProfileEnum GetFeatureProfileEnum() => Connect(new FeatureProfileEnum(binding, CreateAddress("CFeatureProfileEnumImpl")), p => p.Endpoint);
    }
}
