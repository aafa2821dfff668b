/*
 * Names a client user data key and gathers the list entries that use it. The constructor gives
 * every new key an empty entry collection rather than null.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.Collections.Generic;
    
    public class ClientUserDataKey
    {
        public ClientUserDataKey()
        {
            this.ClientUserDataListEntries = new List<ClientUserDataListEntry>();
        }

        public int ClientUserDataKeyID { get; set; }
        public string Name { get; set; }
        public byte[] Timestamp { get; set; }

        public virtual ICollection<ClientUserDataListEntry> ClientUserDataListEntries { get; set; }
    }
}
