/*
 * Holds a number at a connected site for an owner given by OwnerType and OwnerID, flagged as
 * internal, fax or hidden. It has no ConnectedSite navigation property.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using IpPbx.Configuration.Controller.Model;
    
    public class ExternalNumber
    {
        public int ExternalNumberID { get; set; }
        public int ConnectedIpPbxID { get; set; }
        public short OwnerType { get; set; }
        public int OwnerID { get; set; }
        public bool IsInternal { get; set; }
        public string Number { get; set; }
        public bool IsFaxNumber { get; set; }
        public bool Hide { get; set; }
    }
}
