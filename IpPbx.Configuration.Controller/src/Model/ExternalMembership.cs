/*
 * Links a user to a group at one connected site using three integer ids and no separate id
 * property.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using IpPbx.Configuration.Controller.Model;
    
    public class ExternalMembership
    {
        public int ConnectedIpPbxID { get; set; }
        public int UserID { get; set; }
        public int GroupID { get; set; }

        public virtual ConnectedSite ConnectedSite { get; set; }
    }
}
