/*
 * Records a group known at a connected site, identified by its own ExternalGroupID and a GroupID,
 * with a long timestamp and a comment.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using IpPbx.Configuration.Controller.Model;
    
    public class ExternalGroup
    {
        public int ExternalGroupID { get; set; }
        public int ConnectedIpPbxID { get; set; }
        public string Name { get; set; }
        public long Timestamp { get; set; }
        public int GroupID { get; set; }
        public string Comment { get; set; }

        public virtual ConnectedSite ConnectedSite { get; set; }
    }
}
