/*
 * Reads a string setting by key, with an optional default and encrypted flag.
 */
using NLog;

namespace Velvodex.Core.PresenceSync.MsTeams.ConfigReader
{
    public interface IConfigReader
    {
        string ReadString(string key, string defaultValue = null, bool encrypted = false);
    }
}
