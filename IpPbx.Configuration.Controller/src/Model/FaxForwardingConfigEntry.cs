/*
 * Stores one fax forwarding rule for a user: a short type code, an address and an extra data
 * string.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    
    public class FaxForwardingConfigEntry
    {
        public int FaxForwardingID { get; set; }
        public int UserID { get; set; }
        public short Type { get; set; }
        public string Address { get; set; }
        public string Data { get; set; }

        public virtual User User { get; set; }
    }
}
