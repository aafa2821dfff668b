/*
 * Gives a bundle its ports collection, set to an empty list so a new bundle can take ports at
 * once.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.Collections.Generic;

    public partial class PortBundle
    {
        public PortBundle()
        {
            this.Ports = new List<Port>();
        }

        public virtual ICollection<Port> Ports { get; set; }
    }
}
