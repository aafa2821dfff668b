/*
 * Flattens a phonebook row from another site. Here ConnectedSite is a plain int, not the
 * ConnectedSite entity.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public class ExternalPhonebookEntry
    {
        public string Name { get; set; }
        public int UserId { get; set; }
        public string TelephoneNumber { get; set; }
        public int OwnerType { get; set; }
        public int OwnerId { get; set; }
        public int ConnectedSite { get; set; }
    }
}
