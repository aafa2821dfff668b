/*
 * One row of the global phonebook, pairing a user or a group with its internal and public numbers.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public class GlobalPhonebookEntry
    {
        public string GlobalPhonebookId { get; set; }
        public int? UserId { get; set; }
        public string Username { get; set; }
        public string InternalNumber { get; set; }
        public string PublicNumber { get; set; }
        public int? GroupId { get; set; }
        public string GroupName { get; set; }
    }
}
