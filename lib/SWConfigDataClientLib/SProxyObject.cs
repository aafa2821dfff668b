namespace SWConfigDataClientLib
{
    /// <summary>
    /// Base settings of the facade proxies.
    /// </summary>
    public class SProxyObject
    {
        /// <summary>How a client logs in to the configuration data store.</summary>
        public enum AuthenticationMode
        {
            WindowsTrusted,
            UsernamePassword,
            Simple
        }
    }
}
