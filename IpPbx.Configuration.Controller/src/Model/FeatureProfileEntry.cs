/*
 * Links one feature Guid to a profile by its numeric id.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
    public class FeatureProfileEntry
    {
        public int EntryID { get; set; }
        public int FeatureProfileID { get; set; }
        public Guid FeatureID { get; set; }
        public virtual FeatureProfile FeatureProfile { get; set; }
    }
}
