/*
 * Adds Port's navigation properties: its owning bundle, plus number-range and parameter
 * collections that the constructor sets to empty lists, so they are never null on a new port.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.Collections.Generic;

    public partial class Port
    {
        public Port()
        {
            this.PortNumberRanges = new List<PortNumberRange>();
            this.PortParameters = new List<PortParameter>();
        }

        public virtual PortBundle PortBundle { get; set; }
        public virtual ICollection<PortNumberRange> PortNumberRanges { get; set; }
        public virtual ICollection<PortParameter> PortParameters { get; set; }
    }
}
