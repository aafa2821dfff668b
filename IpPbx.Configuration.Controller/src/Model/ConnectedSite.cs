/*
 * Represents one connected PBX site, local or remote, with its SIP realm, master and standby
 * servers and last confirmation time. It owns the external groups, memberships, numbers, users,
 * email addresses, signal relations and sync ports recorded for it. The External types point back
 * to a site through ConnectedIpPbxID and, where they have one, a ConnectedSite property.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using System.Collections.Generic;
    
    public class ConnectedSite
    {
        /// <summary>
        /// Every collection is created empty here, so a new site can be filled or enumerated
        /// without null checks.
        /// </summary>
        public ConnectedSite()
        {
            this.ExternalGroups = new List<ExternalGroup>();
            this.ExternalMemberships = new List<ExternalMembership>();
            this.ExternalNumbers = new List<ExternalNumber>();
            this.ExternalUserEmailAddresses = new List<ExternalUserEmailAddress>();
            this.ExternalUsers = new List<ExternalUser>();
            this.SignalRelations = new List<IpPbx.Configuration.Controller.Model.SignalRelation>();
            this.SignalRelations1 = new List<IpPbx.Configuration.Controller.Model.SignalRelation>();
            this.SyncPorts = new List<SyncPort>();
        }

        public int ConnectedIpPbxID { get; set; }
        public Guid SiteGUID { get; set; }
        public string SIPRealm { get; set; }
        public DateTime LastConfirmation { get; set; }
        public bool IsLocalSite { get; set; }
        public string MasterServer { get; set; }
        public string StandbyServer { get; set; }

        public virtual ICollection<ExternalGroup> ExternalGroups { get; set; }
        public virtual ICollection<ExternalMembership> ExternalMemberships { get; set; }
        public virtual ICollection<ExternalNumber> ExternalNumbers { get; set; }
        public virtual ICollection<ExternalUserEmailAddress> ExternalUserEmailAddresses { get; set; }
        public virtual ICollection<ExternalUser> ExternalUsers { get; set; }
        public virtual ICollection<IpPbx.Configuration.Controller.Model.SignalRelation> SignalRelations { get; set; }
        /// <summary>
        /// This is a second, separate collection of the same SignalRelation type, so a relation can
        /// be reached from a site through either of two links.
        /// </summary>
        public virtual ICollection<IpPbx.Configuration.Controller.Model.SignalRelation> SignalRelations1 { get; set; }
        public virtual ICollection<SyncPort> SyncPorts { get; set; }
    }
}
