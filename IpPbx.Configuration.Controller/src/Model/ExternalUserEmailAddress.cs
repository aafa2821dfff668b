/*
 * Holds one email address of an owner at a connected site, with a short type code and a long
 * timestamp, linked back to that site.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using IpPbx.Configuration.Controller.Model;
    
    public class ExternalUserEmailAddress
    {
        public int ExternalAddressID { get; set; }
        public int ConnectedIpPbxID { get; set; }
        public int OwnerID { get; set; }
        public string Address { get; set; }
        public short Type { get; set; }
        public long TimeStamp { get; set; }

        public virtual ConnectedSite ConnectedSite { get; set; }
    }
}
