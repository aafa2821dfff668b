/*
 * An Entity Framework 6 context that maps entity classes onto the configuration database's
 * existing tables and views, so callers can query and save them through one unit of work. The
 * static constructor turns off database initialization once per process, before any instance is
 * made. Each instance wraps a connection the caller opens or supplies and attaches a
 * materialization hook that runs DateTimeKindAttribute.Apply on every entity EF creates from a
 * query row. OnModelCreating builds the model once: first the dedicated mapping classes, then
 * plain table and key settings for entities without a map, and last the SignalRelation relations.
 */
using System.Data.Common;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using Export.Database.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Web.Model.DataAnotations;

namespace IpPbx.Configuration.Controller.Common
{
    /// <summary>
    /// The main context over the configuration database: the tables and views that the smaller
    /// contexts do not cover.
    /// </summary>
    public class IpPbxContext : DbContext
    {
        /// <summary>
        /// A static constructor runs exactly once, before the first instance is created or any
        /// static member is used. The initializer is therefore in place before EF first touches the
        /// database through this context type.
        /// </summary>
        static IpPbxContext()
        {
            // Passing null means EF neither creates, migrates nor checks the schema for this
            // context type. The tables and views named by the maps must already exist, and a
            // mismatch shows up only when a query or save hits the missing column or table. The
            // setting is per generic type argument, so it does not apply to the other contexts.
            Database.SetInitializer<IpPbxContext>(null);
        }

        /// <summary>
        /// Disposing the context also disposes the connection.
        /// </summary>
        public IpPbxContext(DbConnection connection)
            : base(connection, true)
        {
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter)this).ObjectContext.ObjectMaterialized +=
                (sender, e) => DateTimeKindAttribute.Apply(e.Entity);
        }

        /// <summary>
        /// DbContext fills every public settable DbSet property when an instance is built, so these
        /// sets are never null. Each set's type also enters the model by being listed here. Types
        /// such as ExternalMembership, FaxServerConfig and SubstitutedNumber are configured in
        /// OnModelCreating but have no set. They are reached only through Set&lt;T&gt;() or through
        /// navigations.
        /// </summary>
        public DbSet<AbandonedPublicNumberProvisioningTask> AbandonedPublicNumberProvisioningTasks { get; set; }
        public DbSet<AbandonedTrunkRecording> AbandonedTrunkRecordings { get; set; }
        public DbSet<AbandonedVoiceMessage> AbandonedVoiceMessages { get; set; }
        public DbSet<AdminNote> AdminNotes { get; set; }
        public DbSet<CallDetailRecordFileMetaData> CallDetailRecordFileMetaData { get; set; }
        public DbSet<CallDetailRecord> CallDetailRecords { get; set; }
        public DbSet<CallingRightsProfile> CallingRightsProfiles { get; set; }
        public DbSet<Certificate> Certificates { get; set; }
        public DbSet<ConferenceRoom> ConferenceRooms { get; set; }
        public DbSet<ConnectedSite> ConnectedSites { get; set; }
        public DbSet<DectSystem> DectSystems { get; set; }
        public DbSet<EditablePhonebookEntry> EditablePhonebookEntries { get; set; }
        public DbSet<EmergencyNumber> EmergencyNumbers { get; set; }
        public DbSet<EndPoint> EndPoints { get; set; }
        public DbSet<ExternalNumber> ExternalNumbers { get; set; }
        public DbSet<ExternalUser> ExternalUsers { get; set; }
        public DbSet<FaxChannel> FaxChannels { get; set; }
        public DbSet<FaxForwardingConfigEntry> FaxForwardingEntries { get; set; }
        public DbSet<FeatureListEntry> FeatureList { get; set; }
        public DbSet<FeatureProfileEntry> FeatureProfileEntries { get; set; }
        public DbSet<FeatureProfile> FeatureProfiles { get; set; }
        public DbSet<FeatureProfileUsage> FeatureProfileUsages { get; set; }
        public DbSet<FederatedAppointment> FederatedAppointments { get; set; }
        public DbSet<FederatedContactNumber> FederatedContactNumbers { get; set; }
        public DbSet<FederatedContactOwner> FederatedContactOwners { get; set; }
        public DbSet<FederatedContact> FederatedContacts { get; set; }
        public DbSet<FederatedIdentity> FederatedIdentities { get; set; }
        public DbSet<FederatedIdentityListEntry> FederatedIdentityList { get; set; }
        public DbSet<FederationLogEntry> FederationLog { get; set; }
        public DbSet<FileCategory> FileCategories { get; set; }
        public DbSet<FileCategoryDataGroupUsage> FileCategoryDataGroupUsages { get; set; }
        public DbSet<FileCategoryDataUsage> FileCategoryDataUsages { get; set; }
        public DbSet<FileCategoryDataUserUsage> FileCategoryDataUserUsages { get; set; }
        public DbSet<FileDataEntry> FileDataEntries { get; set; }
        public DbSet<FileHash> FileHashes { get; set; }
        public DbSet<FileListEntry> FileList { get; set; }
        public DbSet<FilesWithWrongLocation> FilesWithWrongLocations { get; set; }
        public DbSet<GlobalConfigItem> GlobalConfigItems { get; set; }
        public DbSet<GlobalConfig> GlobalConfigs { get; set; }
        public DbSet<GlobalPhonebookEntry> GlobalPhonebookEntries { get; set; }
        public DbSet<GroupInternalContactNumber> GroupInternalContactNumbers { get; set; }
        public DbSet<GroupPublicContactNumber> GroupPublicContactNumbers { get; set; }
        /// <summary>
        /// The set is typed GroupEntry, which GroupEntryMap configures. The other class over the
        /// same table, Group, is ignored in the model, so it cannot be queried here.
        /// </summary>
        public DbSet<GroupEntry> Groups { get; set; }
        public DbSet<InternalNumberPhoneKeyContent> InternalNumberPhoneKeyContents { get; set; }
        public DbSet<InternalNumber> InternalNumbers { get; set; }
        /// <summary>
        /// The key set in OnModelCreating is LicenseDataType. EF therefore tracks at most one
        /// LicenseData object per type value in a context.
        /// </summary>
        public DbSet<LicenseData> LicenseData { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<LorveniaDeviceInfo> LorveniaDeviceInfos { get; set; }
        public DbSet<LorveniaDevicePhoneKeyConfiguration> LorveniaDevicePhoneKeyConfigurations { get; set; }
        public DbSet<UserLorveniaPhoneKey> LorveniaPhoneKeys { get; set; }
        public DbSet<MailServer> MailServers { get; set; }
        public DbSet<Membership> Memberships { get; set; }
        public DbSet<NumberProfile> NumberProfiles { get; set; }
        public DbSet<OpenVpnConfiguration> OpenVpnConfiguration { get; set; }
        public DbSet<PersistentScriptVariable> PersistentScriptVariables { get; set; }
        public DbSet<PortBundle> PortBundles { get; set; }
        public DbSet<PortParameter> PortParameters { get; set; }
        public DbSet<PortProvisioning> PortProvisionings { get; set; }
        public DbSet<Port> Ports { get; set; }
        public DbSet<ProviderProfile> ProviderProfiles { get; set; }
        public DbSet<ProvisioningTask> ProvisioningTasks { get; set; }
        public DbSet<PublicAccessPrefix> PublicAccessPrefixes { get; set; }
        public DbSet<PublicNumberProvisioning> PublicNumberProvisionings { get; set; }
        /// <summary>
        /// Entry types named after views are backed by the matching ViewMap classes below. Whether
        /// they can be saved as well as read depends on those maps and on the view itself.
        /// </summary>
        public DbSet<PublicNumberProvisioningViewEntry> PublicNumberProvisioningView { get; set; }
        public DbSet<PublicNumber> PublicNumbers { get; set; }
        public DbSet<RedialItem> RedialItems { get; set; }
        public DbSet<RemoteConnectorConfig> RemoteConnectorConfigs { get; set; }
        /// <summary>
        /// The six restricted-internal sets are all registered through ViewMap classes. They are
        /// read through views rather than tables of their own.
        /// </summary>
        public DbSet<RestrictedInternalGroupDirectUsage> RestrictedInternalGroupDirectUsages { get; set; }
        public DbSet<RestrictedInternalGroupRangeUsage> RestrictedInternalGroupRangeUsages { get; set; }
        public DbSet<RestrictedInternalNumber> RestrictedInternalNumbers { get; set; }
        public DbSet<RestrictedInternalPublicAccessPrefixUsage> RestrictedInternalPublicAccessPrefixUsages { get; set; }
        public DbSet<RestrictedInternalUserDirectUsage> RestrictedInternalUserDirectUsages { get; set; }
        public DbSet<RestrictedInternalUserRangeUsage> RestrictedInternalUserRangeUsages { get; set; }
        public DbSet<RevocationListEntry> RevocationList { get; set; }
        public DbSet<SignalRelation> SignalRelations { get; set; }
        public DbSet<SipCredentials> SipCredentials { get; set; }
        public DbSet<SyncPort> SyncPorts { get; set; }
        public DbSet<TrunkRecordingLogEntry> TrunkRecordingLog { get; set; }
        public DbSet<TrunkRecording> TrunkRecordings { get; set; }
        public DbSet<TrunkRecordingViewEntry> TrunkRecordingView { get; set; }
        public DbSet<UserAddOnFeature> UserAddOnFeatures { get; set; }
        public DbSet<UserEmailAddress> UserEmailAddresses { get; set; }
        public DbSet<UserFederatedContactNumber> UserFederatedContactNumbers { get; set; }
        public DbSet<UserInternalContactNumber> UserInternalContactNumbers { get; set; }
        public DbSet<UserIntrusionNumber> UserIntrusionNumbers { get; set; }
        public DbSet<UserLorveniaDevice> UserLorveniaDevices { get; set; }
        public DbSet<UserNTAccount> UserNTAccounts { get; set; }
        public DbSet<PhoneBookEntry> UserPhoneBooks { get; set; }
        public DbSet<UserPhoneCallbackRequest> UserPhoneCallbackRequests { get; set; }
        public DbSet<UserPhoneCallListViewEntry> UserPhoneCallListEntries { get; set; }
        public DbSet<UserPhoneCall> UserPhoneCalls { get; set; }
        public DbSet<UserPhoneConfig> UserPhones { get; set; }
        public DbSet<UserProfileInfo> UserProfileInfos { get; set; }
        public DbSet<UserPublicContactNumber> UserPublicContactNumbers { get; set; }
        public DbSet<UserRemoteInquiryConfig> UserRemoteInquiry { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserSoftwareDevice> UserSoftwareDevices { get; set; }
        public DbSet<UserTwoFactorAuthKey> UserTwoFactorAuthKeys { get; set; }
        public DbSet<UserEntryUaCsta> UserUaCstaInfo { get; set; }
        public DbSet<UserWidgetConfiguration> UserWidgetConfigurations { get; set; }
        public DbSet<VoiceMessage> VoiceMessages { get; set; }
        public DbSet<VoiceMessageTranscription> VoiceMessageTranscriptions { get; set; }
        public DbSet<WebExtensionUserAssignment> WebExtensionAssignments { get; set; }
        public DbSet<WebExtension> WebExtensions { get; set; }
        public DbSet<WebExtensionGroup> WebExtensionGroups { get; set; }
        public DbSet<WebExtensionUser> WebExtensionUsers { get; set; }

        /// <summary>
        /// EF6 calls this only the first time a context of this type needs its model, then caches
        /// the model for every later instance. Edits here take effect after a restart, not per
        /// instance. An entity type that ends up with no key, by map, HasKey or convention, makes
        /// that first model build throw, and no query works after that.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The registration order of maps has no effect on the result. EF combines all
            // configurations before it validates the model, so a new map can go anywhere in this
            // list.
            modelBuilder.Configurations.Add(new AbandonedPublicNumberProvisioningTaskMap());
            modelBuilder.Configurations.Add(new AbandonedTrunkRecordingMap());
            modelBuilder.Configurations.Add(new AbandonedVoiceMessageMap());
            modelBuilder.Configurations.Add(new AdminNoteMap());
            // Several maps here, such as BotLinkInfoMap, CallingRightsProfileItemMap,
            // ExternalGroupMap and PortNumberRangeMap, add entity types that have no set of their
            // own above. Their data is reached only through Set<T>() or through navigations from
            // mapped types.
            modelBuilder.Configurations.Add(new BotLinkInfoMap());
            modelBuilder.Configurations.Add(new CallDetailRecordFileMetaDataMap());
            modelBuilder.Configurations.Add(new CallingRightsProfileItemMap());
            modelBuilder.Configurations.Add(new CallingRightsProfileMap());
            modelBuilder.Configurations.Add(new CertificateMap());
            modelBuilder.Configurations.Add(new ConferenceRoomMap());
            modelBuilder.Configurations.Add(new ConnectedSiteMap());
            modelBuilder.Configurations.Add(new DectSystemMap());
            modelBuilder.Configurations.Add(new EditablePhonebookEntryMap());
            modelBuilder.Configurations.Add(new EmergencyNumberMap());
            modelBuilder.Configurations.Add(new EndPointMap());
            modelBuilder.Configurations.Add(new ExternalGroupMap());
            modelBuilder.Configurations.Add(new FederatedAppointmentMap());
            modelBuilder.Configurations.Add(new FederatedContactMap());
            modelBuilder.Configurations.Add(new FederatedContactNumberMap());
            modelBuilder.Configurations.Add(new FederatedContactOwnerMap());
            modelBuilder.Configurations.Add(new FederatedIdentityListMap());
            modelBuilder.Configurations.Add(new FederatedIdentityMap());
            modelBuilder.Configurations.Add(new FederationLogMap());
            modelBuilder.Configurations.Add(new FileCategoryDataGroupUsageMap());
            modelBuilder.Configurations.Add(new FileCategoryDataUsageMap());
            modelBuilder.Configurations.Add(new FileCategoryDataUserUsageMap());
            modelBuilder.Configurations.Add(new FileCategoryMap());
            modelBuilder.Configurations.Add(new FileDataMap());
            modelBuilder.Configurations.Add(new FileHashMap());
            modelBuilder.Configurations.Add(new FileMap());
            modelBuilder.Configurations.Add(new FilesWithWrongLocationMap());
            modelBuilder.Configurations.Add(new GlobalConfigItemMap());
            modelBuilder.Configurations.Add(new GroupEntryMap());
            modelBuilder.Configurations.Add(new GroupInternalContactNumberMap());
            modelBuilder.Configurations.Add(new GroupPublicContactNumberMap());
            modelBuilder.Configurations.Add(new InternalNumberPhoneKeyContentMap());
            modelBuilder.Configurations.Add(new LorveniaDeviceInfoViewMap());
            modelBuilder.Configurations.Add(new LorveniaDevicePhoneKeyConfigurationMap());
            modelBuilder.Configurations.Add(new MembershipMap());
            modelBuilder.Configurations.Add(new NumberProfileMap());
            modelBuilder.Configurations.Add(new OpenVpnConfigurationMap());
            modelBuilder.Configurations.Add(new RemoteConnectorConfigMap());
            modelBuilder.Configurations.Add(new PersistentScriptVariableMap());
            modelBuilder.Configurations.Add(new PhoneBookMap());
            modelBuilder.Configurations.Add(new PortBundleMap());
            modelBuilder.Configurations.Add(new PortMap());
            modelBuilder.Configurations.Add(new PortNumberRangeMap());
            modelBuilder.Configurations.Add(new PortParameterMap());
            modelBuilder.Configurations.Add(new PortProvisioningMap());
            modelBuilder.Configurations.Add(new ProviderProfileMap());
            modelBuilder.Configurations.Add(new ProvisioningTaskMap());
            modelBuilder.Configurations.Add(new PublicAccessPrefixMap());
            modelBuilder.Configurations.Add(new PublicNumberMap());
            modelBuilder.Configurations.Add(new PublicNumberProvisioningMap());
            modelBuilder.Configurations.Add(new PublicNumberProvisioningViewMap());
            modelBuilder.Configurations.Add(new RedialItemMap());
            modelBuilder.Configurations.Add(new RestrictedInternalGroupDirectUsageViewMap());
            modelBuilder.Configurations.Add(new RestrictedInternalGroupRangeUsageViewMap());
            modelBuilder.Configurations.Add(new RestrictedInternalNumbersViewMap());
            modelBuilder.Configurations.Add(new RestrictedInternalPublicAccessPrefixUsageViewMap());
            modelBuilder.Configurations.Add(new RestrictedInternalUserDirectUsageViewMap());
            modelBuilder.Configurations.Add(new RestrictedInternalUserRangeUsageViewMap());
            modelBuilder.Configurations.Add(new RevocationListMap());
            modelBuilder.Configurations.Add(new TrunkRecordingDownloadLogMap());
            modelBuilder.Configurations.Add(new TrunkRecordingMap());
            modelBuilder.Configurations.Add(new TrunkRecordingViewMap());
            modelBuilder.Configurations.Add(new UserAddOnFeatureMap());
            modelBuilder.Configurations.Add(new UserFederatedContactNumberMap());
            modelBuilder.Configurations.Add(new UserInternalContactNumberMap());
            modelBuilder.Configurations.Add(new UserIntrusionNumberMap());
            modelBuilder.Configurations.Add(new UserLorveniaDeviceMap());
            modelBuilder.Configurations.Add(new UserLorveniaPhoneKeyMap());
            modelBuilder.Configurations.Add(new UserMap());
            modelBuilder.Configurations.Add(new UserNTAccountMap());
            modelBuilder.Configurations.Add(new UserPhoneCallListViewMap());
            modelBuilder.Configurations.Add(new UserPhoneCallMap());
            modelBuilder.Configurations.Add(new UserPhoneCallbackRequestMap());
            modelBuilder.Configurations.Add(new UserPhoneViewMap());
            modelBuilder.Configurations.Add(new UserProfileViewMap());
            modelBuilder.Configurations.Add(new UserPublicContactNumberMap());
            modelBuilder.Configurations.Add(new UserRemoteInquiryConfigMap());
            modelBuilder.Configurations.Add(new UserSoftwareDeviceMap());
            modelBuilder.Configurations.Add(new UserWidgetConfigurationMap());
            modelBuilder.Configurations.Add(new VoiceMessageMap());
            modelBuilder.Configurations.Add(new VoiceMessageTranscriptionMap());
            modelBuilder.Configurations.Add(new WebExtensionAssignmentMap());
            modelBuilder.Configurations.Add(new WebExtensionGroupMap());
            modelBuilder.Configurations.Add(new WebExtensionMap());
            modelBuilder.Configurations.Add(new WebExtensionUserMap());
            // These three maps are registered after the main list. Their position makes no
            // difference to the model.
            modelBuilder.Configurations.Add(new GlobalConfigMap());
            modelBuilder.Configurations.Add(new MailServerMap());
            modelBuilder.Configurations.Add(new UserEmailAddressMap());

            // No set above is declared for the admin profile entities. Reading them needs Set<T>()
            // with the type these maps configure.
            modelBuilder.Configurations.Add(new AdminProfileMap());
            modelBuilder.Configurations.Add(new AdminProfileEntryMap());

            // Entities without a map of their own: their tables (the names SWConfigDataLib's data managers use
            // too) and keys; columns by convention.
            modelBuilder.Entity<CallDetailRecord>().ToTable("CallDetailRecords");
            // For a composite key, the order of the anonymous type's members is the key order.
            // DbSet.Find on ExternalMembership therefore takes its values as ConnectedIpPbxID,
            // UserID, GroupID, for example Find(siteId, userId, groupId). Swapping two arguments
            // looks up a different row or none.
            modelBuilder.Entity<ExternalMembership>().ToTable("ExternalMembership").HasKey(x => new { x.ConnectedIpPbxID, x.UserID, x.GroupID });
            modelBuilder.Entity<ExternalNumber>().ToTable("ExternalNumbers");
            modelBuilder.Entity<ExternalUser>().ToTable("ExternalUsers");
            // Table names given by ToTable must match the database exactly. With no initializer,
            // EF never compares them with the schema.
            modelBuilder.Entity<ExternalUserEmailAddress>().ToTable("ExternalUserEmailAddresses").HasKey(x => x.ExternalAddressID);
            // Calls that pass only ToTable leave the key to convention, a property named Id or
            // <TypeName>Id. Calls that set HasKey name a key column that convention would not
            // find.
            modelBuilder.Entity<FaxChannel>().ToTable("FaxChannels").HasKey(x => x.ChannelId);
            modelBuilder.Entity<FaxForwardingConfigEntry>().ToTable("FaxForwarding").HasKey(x => x.FaxForwardingID);
            modelBuilder.Entity<FaxServerConfig>().ToTable("FaxServerConfig").HasKey(x => x.ServerId);
            modelBuilder.Entity<FeatureListEntry>().ToTable("FeatureList").HasKey(x => x.FeatureID);
            // FeatureProfile, like CallDetailRecord, ExternalNumber, ExternalUser, InternalNumber,
            // Location and SubstitutedNumber, gets no HasKey. Its key must come from the Id or
            // <TypeName>Id convention or from an attribute on the class. Without one, the first
            // model build throws.
            modelBuilder.Entity<FeatureProfile>().ToTable("FeatureProfile");
            modelBuilder.Entity<FeatureProfileEntry>().ToTable("FeatureProfileEntry").HasKey(x => x.EntryID);
            // FeatureProfileUsage is keyed by FeatureProfileID alone, so EF treats that value as
            // unique. Two rows with the same profile id are materialized as the same tracked
            // object in one context.
            modelBuilder.Entity<FeatureProfileUsage>().ToTable("FeatureProfileUsages").HasKey(x => x.FeatureProfileID);
            modelBuilder.Entity<GlobalPhonebookEntry>().ToTable("GlobalPhonebookEntries").HasKey(x => x.GlobalPhonebookId);
            modelBuilder.Entity<InternalNumber>().ToTable("InternalNumbers");
            // Each LicenseDataType value identifies one row. Adding a second LicenseData with a
            // type already tracked makes the context throw on attach or add.
            modelBuilder.Entity<LicenseData>().ToTable("LicenseData").HasKey(x => x.LicenseDataType);
            modelBuilder.Entity<Location>().ToTable("Locations");
            // This call and the relation calls at the end of the method configure the same entity.
            // EF merges every Entity<SignalRelation>() call into one configuration, so the table
            // and key set here hold for the relations too.
            modelBuilder.Entity<SignalRelation>().ToTable("SignalRelations").HasKey(x => x.SigRelID);
            modelBuilder.Entity<SipCredentials>().ToTable("SipCredentials").HasKey(x => x.EntryID);
            modelBuilder.Entity<SubstitutedNumber>().ToTable("SubstitutedNumbers");
            // A SyncPort is identified by PortID. Find(portId) returns a tracked instance without
            // a query if one is already loaded.
            modelBuilder.Entity<SyncPort>().ToTable("SyncPorts").HasKey(x => x.PortID);
            // Keyed by UserID, so EF holds at most one UserEntryUaCsta per user in a context.
            modelBuilder.Entity<UserEntryUaCsta>().ToTable("UserEntryUaCstas").HasKey(x => x.UserID);
            // The key is the user's id, not one the database makes.
            modelBuilder.Entity<UserTwoFactorAuthKey>().ToTable("UserTwoFactorAuthKeys").HasKey(x => x.UserId)
                .Property(x => x.UserId).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // Group is a second class over the Groups table beside GroupEntry (mapped above): it came in only through
            // SignalRelation's navigations and made a second table. The relation's ends are its own columns.
            modelBuilder.Ignore<Group>();
            // A SignalRelation has two required links to ConnectedSite. One uses SiteId, pairing
            // the ConnectedSite navigation with the SignalRelations collection. The other uses
            // SignalToSiteId, pairing ConnectedSite1 with SignalRelations1. With cascade turned
            // off, deleting a site makes EF delete none of the relations that point at it. The
            // caller removes or repoints them first, and the database decides what happens to any
            // that remain.
            modelBuilder.Entity<SignalRelation>().HasRequired(x => x.ConnectedSite).WithMany(x => x.SignalRelations).HasForeignKey(x => x.SiteId).WillCascadeOnDelete(false);
            // The pairing goes by name: ConnectedSite belongs with SignalRelations and
            // ConnectedSite1 with SignalRelations1. Crossing them would fill each site's
            // collections with the relations of the wrong end.
            modelBuilder.Entity<SignalRelation>().HasRequired(x => x.ConnectedSite1).WithMany(x => x.SignalRelations1).HasForeignKey(x => x.SignalToSiteId).WillCascadeOnDelete(false);
            // Both user ends are optional and have no inverse collection on User, since WithMany()
            // takes no argument. An optional relation needs a nullable foreign key, so UserId
            // holds null when the relation has no user at this end. A non-nullable UserId fails
            // model validation on first use.
            modelBuilder.Entity<SignalRelation>().HasOptional(x => x.User).WithMany().HasForeignKey(x => x.UserId);
            // The second user end uses SignalToUserId through the User1 navigation and follows the
            // same rules. It is independent of UserId, so either end can be null while the other
            // is set.
            modelBuilder.Entity<SignalRelation>().HasOptional(x => x.User1).WithMany().HasForeignKey(x => x.SignalToUserId);
        }
    }
}
