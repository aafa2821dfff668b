/*
 * Describes one user's named list of client user data entries, with its created and updated times,
 * an optional import time and two integer settings, MaxCount and Filter.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using System.Collections.Generic;
    
    public class ClientUserDataList
    {
        public ClientUserDataList()
        {
            // Starts with an empty collection so callers can add entries to a new list without
            // first checking for null.
            this.ClientUserDataListEntries = new List<ClientUserDataListEntry>();
        }

        public int ClientUserDataListID { get; set; }
        public int UserID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public Nullable<DateTime> Imported { get; set; }
        public int MaxCount { get; set; }
        public int Filter { get; set; }
        public byte[] Timestamp { get; set; }

        public virtual ICollection<ClientUserDataListEntry> ClientUserDataListEntries { get; set; }
    }
}
