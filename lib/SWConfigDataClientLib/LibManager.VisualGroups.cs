using System.ServiceModel.Description;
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

        public GroupEnum GetGroupEnum() => WithCredentials(new GroupEnum(binding, CreateAddress("GroupEnum")), p => p.ClientCredentials);

        public FilesFacade GetFilesFacade() => WithCredentials(new FilesFacade(binding, CreateAddress("FilesFacade")), p => p.ClientCredentials);

        public FeatureProfileEnum GetFeatureProfileEnum() =>
            WithCredentials(new FeatureProfileEnum(binding, CreateAddress("FeatureProfileEnum")), p => p.ClientCredentials);

        private T WithCredentials<T>(T proxy, System.Func<T, ClientCredentials> credentials)
        {
            if (AuthenticationMode != SProxyObject.AuthenticationMode.WindowsTrusted)
            {
                credentials(proxy).UserName.UserName = Username;
                credentials(proxy).UserName.Password = Password;
            }
            return proxy;
        }
    }
}
