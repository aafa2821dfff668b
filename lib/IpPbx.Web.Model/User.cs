using System;
using System.Collections.Generic;

namespace IpPbx.Web.Model
{
    /// <summary>
    /// The signed-in user as the mobile client sees it: identity, site, location, the licensed
    /// features of the user's feature profile and the granted functional permissions.
    /// </summary>
    public class User
    {
        public int UserId { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public string ShortName { get; set; }
        public string EmailAddress { get; set; }
        public int LocationId { get; set; }
        public int FeatureProfileId { get; set; }
        public ICollection<Feature> Features { get; set; }
        public ICollection<Permission> Permissions { get; set; }
    }

    /// <summary>
    /// A feature of a feature profile that the installation's licence enables.
    /// </summary>
    public class Feature
    {
        public Guid FeatureId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// An entry of the feature list the feature profiles draw from.
    /// </summary>
    public class FeatureInfo
    {
        public Guid FeatureId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class FeatureProfile
    {
        public int FeatureProfileId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ICollection<Feature> Features { get; set; }
    }

    /// <summary>
    /// The location and feature profile a user's push subscriptions are grouped by.
    /// </summary>
    public class UserProfileInfo
    {
        public int UserId { get; set; }
        public int LocationId { get; set; }
        public int FeatureId { get; set; }
    }

    /// <summary>
    /// Credentials a client registers a SIP or CSTA session with.
    /// </summary>
    public class SipRegisterToken
    {
        public string SipRegisterId { get; set; }
        public string PresharedKey { get; set; }
    }

    public class ServerStatus
    {
        public bool Active { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    /// <summary>
    /// Counters of the user's call journal; the names are the ones the clients read.
    /// </summary>
    public class CallJournalStatistics
    {
        public int newCallsCount { get; set; }
        public int viewedCallsCount { get; set; }
        public int newVoicemailsCount { get; set; }
        public int oldVoicemailsCount { get; set; }
        public DateTime lastChangeTimestamp { get; set; }
    }

    /// <summary>
    /// A file the user keeps in the server's file store.
    /// </summary>
    public class FileInformation
    {
        public Guid FileInformationId { get; set; }
        public string Name { get; set; }
        public Scope Scope { get; set; }
        public FileCategory Category { get; set; }
        public bool Compressed { get; set; }
        public int OriginalFileSize { get; set; }
    }

    /// <summary>
    /// Who a file belongs to, with the values stored in Files.Scope.
    /// </summary>
    public enum Scope
    {
        User = 1,
        System = 2,
        Group = 4,
        Global = 8,
        Public = 16,
        Site = 32,
        LocalServer = 64,
    }

    /// <summary>
    /// File categories by the names stored in Files.Category; any other name reads as Unknown.
    /// </summary>
    public enum FileCategory
    {
        Unknown, Auth, Avatar, AvatarBitmap, Cacert, CallCenterCallHistory, CallRouting, CallRules,
        CloudPbxXmlStorage, Directory, Fax, FaxOutgoing, FaxOutgoingPdf, FaxOutgoingThumbnail,
        Localization, Lorvenia, OperationHoursAction, Provisioning, ProvisioningTemplate, Recording,
        RemoteConnectorTrustedIssuerCertificates, ScheduledCallRule, Style, TrunkRecording,
        UriPatternsCallRules, VoiceMail, VoiceMessage,
    }
}
