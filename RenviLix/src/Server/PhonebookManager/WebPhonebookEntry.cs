/*
 * Holds one phonebook entry: an employee record with its numbers and presence, plus a list of
 * telephone strings used for text search. Match tests a search string against the name and those
 * strings. WithOwnPresence gives a per-receiver copy whose presence can be set without touching
 * the shared entry.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbx.Web.Model;
using IpPbxCDSSharedServiceLib.CommonModules;

namespace RenviLix.Server.PhonebookManager
{
    class WebPhonebookEntry
    {
        /// <summary>
        /// Creates the nested objects and lists so IsEmpty and the Telephone loop in Match work on
        /// a new entry.
        /// </summary>
        public WebPhonebookEntry()
        {
            Employee = new Employee();
            Employee.Presence = new Presence();
            Employee.AllEmployeeNumbers = new List<EmployeeNumber>();
            Telephone = new List<string>();
        }

        internal bool IsEmpty()
        {
            // Only Phone and Mobile numbers count; an entry holding just other number types is
            // still empty.
            return !Employee.AllEmployeeNumbers.Any(x => x.NumberType == EmployeeNumberType.Phone || x.NumberType == EmployeeNumberType.Mobile);
        }

        public QualilifiedEntityID UserEntitiy { get; set; }
        public Employee Employee { get; set; }
        public List<string> Telephone { get; set; }

        public bool Match(string search)
        {
            // Searches under three characters never match; a whitespace-only search of three or
            // more characters matches every entry.
            if (search.Length < 3)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            // Case-insensitive substring test, so "123" finds a telephone string "+49 1234" and
            // "ANN" finds a name containing "ann".
            if (Employee.Name.IndexOf(search, System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (var word in Telephone)
            {
                if (word.IndexOf(search, System.StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A copy of the entry whose employee has a presence of its own, to be filled with what one
        /// receiver may see; the cached entry stays untouched.
        /// </summary>
        internal WebPhonebookEntry WithOwnPresence()
        {
            // Only Presence is new; the Telephone list and AllEmployeeNumbers are the same
            // instances as in the original, so changing them changes the cached entry too.
            return new WebPhonebookEntry
            {
                UserEntitiy = UserEntitiy,
                Telephone = Telephone,
                Employee = new Employee
                {
                    SiteId = Employee.SiteId,
                    EmployeeId = Employee.EmployeeId,
                    Name = Employee.Name,
                    ChatUserId = Employee.ChatUserId,
                    Bitmap = Employee.Bitmap,
                    AllEmployeeNumbers = Employee.AllEmployeeNumbers,
                    Presence = new Presence(),
                },
            };
        }
    }
}
