/*
 * Groups features under a named profile through its list of entries, optionally tagged with a
 * global Guid.
 */
using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
    public class FeatureProfile
    {
        public FeatureProfile()
        {
            // Starting with an empty list lets entries be added right after construction.
            FeatureProfileEntries = new List<FeatureProfileEntry>();
        }

        public int FeatureProfileID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public Guid? GlobalId { get; set; }

        public virtual ICollection<FeatureProfileEntry> FeatureProfileEntries { get; set; }
    }
}
