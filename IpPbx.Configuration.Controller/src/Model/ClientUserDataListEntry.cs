/*
 * Holds one value in a client user data list, as an integer and a string, linked both to its
 * owning list and to a client user data key.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public class ClientUserDataListEntry
    {
        public int ClientUserDataListEntryID { get; set; }
        public int ClientUserDataListID { get; set; }
        public int UserDataKey { get; set; }
        public int ValueInt { get; set; }
        public string ValueString { get; set; }
        public byte[] Timestamp { get; set; }

        public virtual ClientUserDataKey ClientUserDataKey { get; set; }
        public virtual ClientUserDataList ClientUserDataList { get; set; }
    }
}
