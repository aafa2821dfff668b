namespace SWConfigDataClientLib.Proxies.AccessProfiles
{
    /// <summary>
    /// One access right of an access profile of the store.
    /// </summary>
    public class AccessProfileItemEntry
    {
    }
}
