/*
 * Mirrors a user of a connected site, with a name, a comment, an email address and a long
 * timestamp.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using IpPbx.Configuration.Controller.Model;
    
    public class ExternalUser
    {
        public int ExternalUserID { get; set; }
        public int ConnectedIpPbxID { get; set; }
        public int UserID { get; set; }
        public string Name { get; set; }
        public long TimeStamp { get; set; }
        public string Comment { get; set; }
        public string EMailAddr { get; set; }
        /// <summary>
        /// Nullable, so a user may have no login device type recorded.
        /// </summary>
        public Nullable<int> LoginDeviceType { get; set; }

        public virtual ConnectedSite ConnectedSite { get; set; }
    }
}
