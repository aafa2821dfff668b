using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SWConfigDataLib.Datamanager.ClientUserData
{
    /// <summary>
    /// One value of a user's client data list (ClientUserDataListEntry): the key (an id of ClientUserDataKey)
    /// and its int and string value. A value that really changes raises PropertyChanged.
    /// </summary>
    public class ClientUserDataListEntry : INotifyPropertyChanged
    {
        private int valueInt;
        private string valueString;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ClientUserDataListEntryID { get; set; }

        public int ClientUserDataListID { get; set; }

        public int UserDataKey { get; set; }

        public int ValueInt
        {
            get => valueInt;
            set
            {
                if (valueInt != value)
                {
                    valueInt = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueInt)));
                }
            }
        }

        public string ValueString
        {
            get => valueString;
            set
            {
                if (valueString != value)
                {
                    valueString = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueString)));
                }
            }
        }
    }

    /// <summary>
    /// The names of the client data keys (ClientUserDataKey), cached for the process: loaded by GetKeys, reloaded
    /// when a key is not known yet, dropped by Reset.
    /// </summary>
    public static class ClientDataKeyList
    {
        private static readonly object Lock = new object();
        private static Dictionary<int, string> keys;

        /// <summary>Loads the keys from the database (again) and returns them by id.</summary>
        public static Dictionary<int, string> GetKeys()
        {
            Dictionary<int, string> loaded = new DMClientUserData().GetKeys();
            lock (Lock)
                keys = loaded;
            return new Dictionary<int, string>(loaded);
        }

        /// <summary>The name of a key id; null when the database has no such key.</summary>
        public static string GetKeyName(int keyID)
        {
            lock (Lock)
                if (keys != null && keys.TryGetValue(keyID, out string name))
                    return name;
            GetKeys().TryGetValue(keyID, out string loadedName);
            return loadedName;
        }

        /// <summary>The id of a key name; a name the database lacks is added when create is set, else the result is 0.</summary>
        public static int GetKeyID(string name, bool create)
        {
            int id = Find(name);
            if (id == 0)
            {
                GetKeys();
                id = Find(name);
            }
            if (id == 0 && create)
            {
                id = new DMClientUserData().AddKey(name);
                lock (Lock)
                    keys[id] = name;
            }
            return id;
        }

        public static void Reset()
        {
            lock (Lock)
                keys = null;
        }

        private static int Find(string name)
        {
            lock (Lock)
                return keys?.FirstOrDefault(k => k.Value == name).Key ?? 0;
        }
    }
}
