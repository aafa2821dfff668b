/*
 * Carries one phonebook entry for editing: its id, name, number, a separate search number and a
 * hide flag.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public class EditablePhonebookEntry
    {
        public int EntryId { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public bool Hide { get; set; }
        public string SearchNumber { get; set; }
    }
}
