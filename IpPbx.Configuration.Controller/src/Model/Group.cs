/*
 * Describes a call group with its calling settings, and the numbers, memberships and signal
 * relations that belong to it. Membership and SignalRelation come from the
 * IpPbx.Configuration.Model.Entities namespace.
 */
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
    public class Group
    {
        /// <summary>
        /// All four collections start empty, so code can add to them without first checking for
        /// null.
        /// </summary>
        public Group()
        {
            InternalNumbers = new List<InternalNumber>();
            Memberships = new List<Membership>();
            SignalRelations = new List<SignalRelation>();
            SignalRelations1 = new List<SignalRelation>();
        }

        public int GroupID { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public string InternalName { get; set; }
        public int ProfileId { get; set; }
        public int LocationId { get; set; }
        public bool? IsEveryoneGroup { get; set; }
        public int CallingType { get; set; }
        public int CallingTimeout { get; set; }
        public int LastCalledPosition { get; set; }
        public bool AllowMemCalls { get; set; }

        public virtual ICollection<InternalNumber> InternalNumbers { get; set; }
        public virtual ICollection<Membership> Memberships { get; set; }
        public virtual ICollection<SignalRelation> SignalRelations { get; set; }
        /// <summary>
        /// A second collection of the same SignalRelation type as the one above, kept as a separate
        /// property.
        /// </summary>
        public virtual ICollection<SignalRelation> SignalRelations1 { get; set; }
    }
}
