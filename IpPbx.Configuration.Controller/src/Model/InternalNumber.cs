/*
 * A phone number that can belong to a user or a group, since both ids are nullable, plus the
 * numbers that substitute for it.
 */
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
    public class InternalNumber
    {
        public InternalNumber()
        {
            // Starts empty so substitutions can be added without a null check.
            SubstitutedNumbers = new List<SubstitutedNumber>();
        }

        public int InternalNumberID { get; set; }
        public string Number { get; set; }
        public bool Hide { get; set; }
        public int? UserID { get; set; }
        public int? GroupID { get; set; }
        public bool IsFaxNumber { get; set; }

        public virtual ICollection<SubstitutedNumber> SubstitutedNumbers { get; set; }
    }
}
