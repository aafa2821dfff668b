/*
 * Plain data class for one signal relation: integer keys for a user, group and site, and for the
 * user, group and site it signals to, plus a numeric type, an optional Guid and virtual navigation
 * properties.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
    public class SignalRelation
    {
        public int SigRelID { get; set; }
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        public int Type { get; set; }
        public int? SignalToUserId { get; set; }
        public int? SignalToGroupId { get; set; }
        public int SignalToSiteId { get; set; }
        public int SiteId { get; set; }
        public Guid? GlobalID { get; set; }

        /// <summary>
        /// Nothing in this class ties each of the paired navigation properties to a particular key.
        /// </summary>
        public virtual ConnectedSite ConnectedSite { get; set; }
        public virtual ConnectedSite ConnectedSite1 { get; set; }
        public virtual Group Group { get; set; }
        public virtual Group Group1 { get; set; }
        public virtual User User { get; set; }
        public virtual User User1 { get; set; }
    }
}
