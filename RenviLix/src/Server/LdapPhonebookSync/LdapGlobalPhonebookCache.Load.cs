using System;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Server.LdapPhonebookSync
{
    public partial class LdapGlobalPhonebookCache
    {
        /// <summary>
        /// Fills the user, group and editable phonebook caches from the database (the external
        /// entries are loaded by ReloadExternalPhoneBookEntries).
        /// </summary>
        private void LoadDataCache()
        {
            ClassTrace.TraceVerbose(nameof(LoadDataCache), "Loading phonebook entries...");
            var adapter = new GlobalPhonebookAdapter();
            StoreGlobalPhonebookEntriesToCache(adapter.GetGlobalPhonebookEntries());
            StoreEditablePhonebookEntriesToCache(adapter.GetEditablePhonebookEntries());
            ClassTrace.TraceVerbose(nameof(LoadDataCache), "Loading phonebook entries done: {0} users, {1} groups, {2} editable",
                _ldapGlobalPhonebookEntryDict.Count, _ldapGroupPhonebookEntryDict.Count, _ldapEditablePhonebookEntryDict.Count);
        }

        /// <summary>
        /// The role of this server in a standby pair: 0 standalone, 1 master, 2 standby (backup or
        /// hot replicated standby). False while the standby configuration cannot be read.
        /// </summary>
        private static bool GetServerType(out int serverType)
        {
            serverType = 0;
            try
            {
                IFBManager.GetConfig(out StandbyServerType type, out _, out _, out _);
                switch (type)
                {
                    case StandbyServerType.MasterServer:
                        serverType = 1;
                        break;
                    case StandbyServerType.BackupServer:
                    case StandbyServerType.HotReplicatedStandby:
                        serverType = 2;
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(GetServerType), "Standby configuration not readable: {0}", ex.Message);
                return false;
            }
        }
    }
}
