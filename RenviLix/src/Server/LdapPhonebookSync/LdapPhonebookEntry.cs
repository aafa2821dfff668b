/*
 * Holds one directory record: a name, a primary internal (IpPhone) and public (TelephoneNumber)
 * number, and lists for further numbers of each kind. ClearNumbers empties all of these but keeps
 * Name.
 */
using System.Collections.Generic;

namespace RenviLix.Server.LdapPhonebookSync
{
    public class LdapPhonebookEntry
    {
        public LdapPhonebookEntry()
        {
            OtherIpPhone = new List<string>();
            OtherTelephone = new List<string>();
        }

        public string Name { get; set; }
        public string IpPhone { get; set; }
        public string TelephoneNumber { get; set; }
        public List<string> OtherIpPhone { get; set; }
        public List<string> OtherTelephone { get; set; }

        public void ClearNumbers()
        {
            IpPhone = string.Empty;
            TelephoneNumber = string.Empty;
            OtherIpPhone.Clear();
            OtherTelephone.Clear();
        }
    }
}
