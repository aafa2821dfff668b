namespace SWConfigDataClientLib.Proxies.FaxServerConfig
{
    /// <summary>
    /// One fax server configuration of the store, as the fax setup tasks receive it.
    /// </summary>
    public class FaxServerConfigEntry
    {
    }
}
