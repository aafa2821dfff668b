/*
 * Holds one access profile's name, description, id, key and its access entries as plain mutable
 * fields.
 */
using SWConfigDataClientLib.Proxies.AccessProfiles;

internal sealed class AccessItemClass {
    public string GlobalConfigKey;
    public string ProfileName;
    public string ProfileDescription;
    public int ProfileId;
    public AccessProfileItemEntry[] Access;
}
