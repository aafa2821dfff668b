/*
 * Names and describes one feature, keyed by a Guid.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
    public class FeatureListEntry
    {
        public Guid FeatureID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
