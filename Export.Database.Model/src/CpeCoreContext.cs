namespace Export.Database.Model
{
    using System;
    using System.Data.Entity;
    using System.ComponentModel.DataAnnotations.Schema;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class CpeCoreContext : DbContext, ICpeCoreContext
    {
        static CpeCoreContext()
        {
            Database.SetInitializer<CpeCoreContext>(null);
        }

        public CpeCoreContext(string connectionString)
            : base(connectionString)
        {
        }

        public CpeCoreContext(string connectionString, System.Data.Entity.Infrastructure.DbCompiledModel model)
            : base(connectionString, model)
        {
        }

        public CpeCoreContext(System.Data.Common.DbConnection existingConnection, bool contextOwnsConnection)
            : base(existingConnection, contextOwnsConnection)
        {
        }

        public CpeCoreContext(System.Data.Common.DbConnection existingConnection, System.Data.Entity.Infrastructure.DbCompiledModel model, bool contextOwnsConnection)
            : base(existingConnection, model, contextOwnsConnection)
        {
        }

        protected override void Dispose(bool disposing) => base.Dispose(disposing);

        public bool IsSqlParameterNull(System.Data.SqlClient.SqlParameter param)
        {
            object value = param.SqlValue;
            
            if (value is System.Data.SqlTypes.INullable nullable)
            {
                return nullable.IsNull;
            }
            
            return (value == null) || (value == System.DBNull.Value);
        }

        public System.Data.Entity.DbSet<ActiveFaxJob> ActiveFaxJobs { get; set; } // ActiveFaxJob
        public System.Data.Entity.DbSet<AdminNote> AdminNotes { get; set; } // AdminNote
        public System.Data.Entity.DbSet<AdminProfile> AdminProfiles { get; set; } // AdminProfile
        public System.Data.Entity.DbSet<AdminProfileEntry> AdminProfileEntries { get; set; } // AdminProfileEntry
        public System.Data.Entity.DbSet<AdminUser> AdminUsers { get; set; } // AdminUser
        public System.Data.Entity.DbSet<AdminUserTokenReference> AdminUserTokenReferences { get; set; } // AdminUserTokenReference
        public System.Data.Entity.DbSet<AdOwner> AdOwners { get; set; } // AdOwner
        public System.Data.Entity.DbSet<AudioCodesLivePlatform> AudioCodesLivePlatforms { get; set; } // AudioCodesLivePlatform
        public System.Data.Entity.DbSet<CallbackOnBusyItem> CallbackOnBusyItems { get; set; } // CallbackOnBusyItem
        public System.Data.Entity.DbSet<CallbackOnBusyList> CallbackOnBusyLists { get; set; } // CallbackOnBusyList
        public System.Data.Entity.DbSet<CallDetailRecord> CallDetailRecords { get; set; } // CallDetailRecord
        public System.Data.Entity.DbSet<CallDetailRecordFileMetaData> CallDetailRecordFileMetaDatas { get; set; } // CallDetailRecordFileMetaData
        public System.Data.Entity.DbSet<Certificate> Certificates { get; set; } // Certificate
        public System.Data.Entity.DbSet<ChangeList> ChangeLists { get; set; } // ChangeList
        public System.Data.Entity.DbSet<ChangeLog> ChangeLogs { get; set; } // ChangeLog
        public System.Data.Entity.DbSet<ChangeNotificationSubscription> ChangeNotificationSubscriptions { get; set; } // ChangeNotificationSubscription
        public System.Data.Entity.DbSet<ChatConfiguration> ChatConfigurations { get; set; } // ChatConfiguration
        public System.Data.Entity.DbSet<ClientUserDataKey> ClientUserDataKeys { get; set; } // ClientUserDataKey
        public System.Data.Entity.DbSet<ClientUserDataList> ClientUserDataLists { get; set; } // ClientUserDataList
        public System.Data.Entity.DbSet<ClientUserDataListEntry> ClientUserDataListEntries { get; set; } // ClientUserDataListEntry
        public System.Data.Entity.DbSet<ConnectedSite> ConnectedSites { get; set; } // ConnectedSite
        public System.Data.Entity.DbSet<Credential> Credentials { get; set; } // Credential
        public System.Data.Entity.DbSet<CtiSetting> CtiSettings { get; set; } // CtiSetting
        public System.Data.Entity.DbSet<CurrentPortDevice> CurrentPortDevices { get; set; } // CurrentPortDevice
        public System.Data.Entity.DbSet<CurrentUserDevice> CurrentUserDevices { get; set; } // CurrentUserDevice
        public System.Data.Entity.DbSet<DectSystem> DectSystems { get; set; } // DectSystem
        public System.Data.Entity.DbSet<EditablePhonebook> EditablePhonebooks { get; set; } // EditablePhonebook
        public System.Data.Entity.DbSet<EmergencyNumber> EmergencyNumbers { get; set; } // EmergencyNumber
        public System.Data.Entity.DbSet<EnabledCrmRule> EnabledCrmRules { get; set; } // EnabledCrmRule
        public System.Data.Entity.DbSet<EndPoint> EndPoints { get; set; } // EndPoint
        public System.Data.Entity.DbSet<ExternalGroup> ExternalGroups { get; set; } // ExternalGroup
        public System.Data.Entity.DbSet<ExternalMembership> ExternalMemberships { get; set; } // ExternalMembership
        public System.Data.Entity.DbSet<ExternalNumber> ExternalNumbers { get; set; } // ExternalNumber
        public System.Data.Entity.DbSet<ExternalUser> ExternalUsers { get; set; } // ExternalUser
        public System.Data.Entity.DbSet<ExternalUserEmailAddress> ExternalUserEmailAddresses { get; set; } // ExternalUserEmailAddress
        public System.Data.Entity.DbSet<FaxAttachment> FaxAttachments { get; set; } // FaxAttachment
        public System.Data.Entity.DbSet<FaxChannel> FaxChannels { get; set; } // FaxChannel
        public System.Data.Entity.DbSet<FaxClientLocalConfig> FaxClientLocalConfigs { get; set; } // FaxClientLocalConfig
        public System.Data.Entity.DbSet<FaxForwarding> FaxForwardings { get; set; } // FaxForwarding
        public System.Data.Entity.DbSet<FaxJob> FaxJobs { get; set; } // FaxJob
        public System.Data.Entity.DbSet<FaxJournal> FaxJournals { get; set; } // FaxJournal
        public System.Data.Entity.DbSet<FaxPrinter> FaxPrinters { get; set; } // FaxPrinter
        public System.Data.Entity.DbSet<FaxServerConfig> FaxServerConfigs { get; set; } // FaxServerConfig
        public System.Data.Entity.DbSet<FeatureList> FeatureLists { get; set; } // FeatureList
        public System.Data.Entity.DbSet<FeatureProfile> FeatureProfiles { get; set; } // FeatureProfile
        public System.Data.Entity.DbSet<FeatureProfileEntry> FeatureProfileEntries { get; set; } // FeatureProfileEntry
        public System.Data.Entity.DbSet<FederatedAppointment> FederatedAppointments { get; set; } // FederatedAppointment
        public System.Data.Entity.DbSet<FederatedContact> FederatedContacts { get; set; } // FederatedContact
        public System.Data.Entity.DbSet<FederatedContactNumber> FederatedContactNumbers { get; set; } // FederatedContactNumber
        public System.Data.Entity.DbSet<FederatedIdentity> FederatedIdentities { get; set; } // FederatedIdentity
        public System.Data.Entity.DbSet<FederationEndpoint> FederationEndpoints { get; set; } // FederationEndpoint
        public System.Data.Entity.DbSet<FederationIdentityImportConfiguration> FederationIdentityImportConfigurations { get; set; } // FederationIdentityImportConfiguration
        public System.Data.Entity.DbSet<FederationLog> FederationLogs { get; set; } // FederationLog
        public System.Data.Entity.DbSet<File> Files { get; set; } // File
        public System.Data.Entity.DbSet<FileCategory> FileCategories { get; set; } // FileCategory
        public System.Data.Entity.DbSet<FileData> FileDatas { get; set; } // FileData
        public System.Data.Entity.DbSet<FileFolderEntry> FileFolderEntries { get; set; } // FileFolderEntry
        public System.Data.Entity.DbSet<FileHash> FileHashes { get; set; } // FileHash
        public System.Data.Entity.DbSet<FileReference> FileReferences { get; set; } // FileReference
        public System.Data.Entity.DbSet<Firmware> Firmwares { get; set; } // Firmware
        public System.Data.Entity.DbSet<FirmwareLorvenia> FirmwareDcfs { get; set; } // FirmwareLorvenia
        public System.Data.Entity.DbSet<FreePublicNumber> FreePublicNumbers { get; set; } // FreePublicNumber
        public System.Data.Entity.DbSet<GlobalConfig> GlobalConfigs { get; set; } // GlobalConfig
        public System.Data.Entity.DbSet<GlobalConfigItem> GlobalConfigItems { get; set; } // GlobalConfigItem
        public System.Data.Entity.DbSet<Group> Groups { get; set; } // Group
        public System.Data.Entity.DbSet<HotKeyList> HotKeyLists { get; set; } // HotKeyList
        public System.Data.Entity.DbSet<HotKeyListEntry> HotKeyListEntries { get; set; } // HotKeyListEntry
        public System.Data.Entity.DbSet<InternalNumber> InternalNumbers { get; set; } // InternalNumber
        public System.Data.Entity.DbSet<InternalNumberPhoneKeyContent> InternalNumberPhoneKeyContents { get; set; } // InternalNumberPhoneKeyContent
        public System.Data.Entity.DbSet<LcrRate> LcrRates { get; set; } // LcrRate
        public System.Data.Entity.DbSet<LicenseData> LicenseDatas { get; set; } // LicenseData
        public System.Data.Entity.DbSet<LineKeyList> LineKeyLists { get; set; } // LineKeyList
        public System.Data.Entity.DbSet<LineKeyListEntry> LineKeyListEntries { get; set; } // LineKeyListEntry
        public System.Data.Entity.DbSet<Location> Locations { get; set; } // Location
        public System.Data.Entity.DbSet<MacAddress> MacAddresses { get; set; } // MacAddress
        public System.Data.Entity.DbSet<Membership> Memberships { get; set; } // Membership
        public System.Data.Entity.DbSet<MobileIdentificationNumber> MobileIdentificationNumbers { get; set; } // MobileIdentificationNumber
        public System.Data.Entity.DbSet<NameKeyList> NameKeyLists { get; set; } // NameKeyList
        public System.Data.Entity.DbSet<NameKeyListEntry> NameKeyListEntries { get; set; } // NameKeyListEntry
        public System.Data.Entity.DbSet<NumberHistoryList> NumberHistoryLists { get; set; } // NumberHistoryList
        public System.Data.Entity.DbSet<NumberHistoryListEntry> NumberHistoryListEntries { get; set; } // NumberHistoryListEntry
        public System.Data.Entity.DbSet<NumberProfile> NumberProfiles { get; set; } // NumberProfile
        public System.Data.Entity.DbSet<NumberProfilesV2> NumberProfilesV2 { get; set; } // NumberProfilesV2
        public System.Data.Entity.DbSet<OpenVpnConfiguration> OpenVpnConfigurations { get; set; } // OpenVpnConfiguration
        public System.Data.Entity.DbSet<ParallelCall> ParallelCalls { get; set; } // ParallelCall
        public System.Data.Entity.DbSet<PersistentScriptVariable> PersistentScriptVariables { get; set; } // PersistentScriptVariable
        public System.Data.Entity.DbSet<PhoneBook> PhoneBooks { get; set; } // PhoneBook
        public System.Data.Entity.DbSet<PhoneController> PhoneControllers { get; set; } // PhoneController
        public System.Data.Entity.DbSet<PhoneControllerAddressRange> PhoneControllerAddressRanges { get; set; } // PhoneControllerAddressRange
        public System.Data.Entity.DbSet<PhoneSetting> PhoneSettings { get; set; } // PhoneSetting
        public System.Data.Entity.DbSet<PhoneSettingProgKey> PhoneSettingProgKeys { get; set; } // PhoneSettingProgKey
        public System.Data.Entity.DbSet<Port> Ports { get; set; } // Port
        public System.Data.Entity.DbSet<PortBundle> PortBundles { get; set; } // PortBundle
        public System.Data.Entity.DbSet<PortBundleLineOutNumRepl> PortBundleLineOutNumRepls { get; set; } // PortBundleLineOutNumRepl
        public System.Data.Entity.DbSet<PortBundleParameter> PortBundleParameters { get; set; } // PortBundleParameter
        public System.Data.Entity.DbSet<PortNumberRanx> PortNumberRanges { get; set; } // PortNumberRanx
        public System.Data.Entity.DbSet<PortParameter> PortParameters { get; set; } // PortParameter
        public System.Data.Entity.DbSet<PortProvisioning> PortProvisionings { get; set; } // PortProvisioning
        public System.Data.Entity.DbSet<PortPsk> PortPsks { get; set; } // PortPsk
        public System.Data.Entity.DbSet<PortPublicNumber> PortPublicNumbers { get; set; } // PortPublicNumber
        public System.Data.Entity.DbSet<PreferredPublicNumber> PreferredPublicNumbers { get; set; } // PreferredPublicNumber
        public System.Data.Entity.DbSet<Profile> Profiles { get; set; } // Profile
        public System.Data.Entity.DbSet<ProfileItem> ProfileItems { get; set; } // ProfileItem
        public System.Data.Entity.DbSet<ProfileItemForLocation> ProfileItemForLocations { get; set; } // ProfileItemForLocation
        public System.Data.Entity.DbSet<ProviderProfile> ProviderProfiles { get; set; } // ProviderProfile
        public System.Data.Entity.DbSet<ProviderProfilesV2> ProviderProfilesV2 { get; set; } // ProviderProfilesV2
        public System.Data.Entity.DbSet<ProvisioningTask> ProvisioningTasks { get; set; } // ProvisioningTask
        public System.Data.Entity.DbSet<Psk> Psks { get; set; } // Psk
        public System.Data.Entity.DbSet<PublicAccessPrefix> PublicAccessPrefixes { get; set; } // PublicAccessPrefix
        public System.Data.Entity.DbSet<PublicNumber> PublicNumbers { get; set; } // PublicNumber
        public System.Data.Entity.DbSet<PublicNumberProvisioning> PublicNumberProvisionings { get; set; } // PublicNumberProvisioning
        public System.Data.Entity.DbSet<PublicNumbersInRanx> PublicNumbersInRanges { get; set; } // PublicNumbersInRanx
        public System.Data.Entity.DbSet<PublishedItem> PublishedItems { get; set; } // PublishedItem
        public System.Data.Entity.DbSet<RedialItem> RedialItems { get; set; } // RedialItem
        public System.Data.Entity.DbSet<RemoteConnectorConfig> RemoteConnectorConfigs { get; set; } // RemoteConnectorConfig
        public System.Data.Entity.DbSet<RevocationList> RevocationLists { get; set; } // RevocationList
        public System.Data.Entity.DbSet<RingingSoundSetting> RingingSoundSettings { get; set; } // RingingSoundSetting
        public System.Data.Entity.DbSet<RingingSoundSettingList> RingingSoundSettingLists { get; set; } // RingingSoundSettingList
        public System.Data.Entity.DbSet<Role> Roles { get; set; } // Role
        public System.Data.Entity.DbSet<RoleMember> RoleMembers { get; set; } // RoleMember
        public System.Data.Entity.DbSet<RoutedNumber> RoutedNumbers { get; set; } // RoutedNumber
        public System.Data.Entity.DbSet<SchemaVersion> SchemaVersions { get; set; } // SchemaVersion
        public System.Data.Entity.DbSet<BeldanixCertificateInfo> BeldanixCertificateInfoes { get; set; } // BeldanixCertificateInfo
        public System.Data.Entity.DbSet<BeldanixCertificateInstallationState> BeldanixCertificateInstallationStates { get; set; } // BeldanixCertificateInstallationState
        public System.Data.Entity.DbSet<BeldanixConfiguration> BeldanixConfigurations { get; set; } // BeldanixConfiguration
        public System.Data.Entity.DbSet<ServiceSetting> ServiceSettings { get; set; } // ServiceSetting
        public System.Data.Entity.DbSet<SignalRelation> SignalRelations { get; set; } // SignalRelation
        public System.Data.Entity.DbSet<SipCredential> SipCredentials { get; set; } // SipCredential
        public System.Data.Entity.DbSet<SpecialRelation> SpecialRelations { get; set; } // SpecialRelation
        public System.Data.Entity.DbSet<SpecialRelationList> SpecialRelationLists { get; set; } // SpecialRelationList
        public System.Data.Entity.DbSet<SubstitutedNumber> SubstitutedNumbers { get; set; } // SubstitutedNumber
        public System.Data.Entity.DbSet<SyncPort> SyncPorts { get; set; } // SyncPort
        public System.Data.Entity.DbSet<Tab> Tabs { get; set; } // Tab
        public System.Data.Entity.DbSet<TabList> TabLists { get; set; } // TabList
        public System.Data.Entity.DbSet<TimeSlice> TimeSlice { get; set; } // TimeSlice
        public System.Data.Entity.DbSet<TimeZone> TimeZones { get; set; } // TimeZone
        public System.Data.Entity.DbSet<TrunkRecording> TrunkRecordings { get; set; } // TrunkRecording
        public System.Data.Entity.DbSet<TrunkRecordingDownloadLog> TrunkRecordingDownloadLogs { get; set; } // TrunkRecordingDownloadLog
        public System.Data.Entity.DbSet<UrlKeyList> UrlKeyLists { get; set; } // UrlKeyList
        public System.Data.Entity.DbSet<UrlKeyListEntry> UrlKeyListEntries { get; set; } // UrlKeyListEntry
        public System.Data.Entity.DbSet<User> Users { get; set; } // User
        public System.Data.Entity.DbSet<UserCredential> UserCredentials { get; set; } // UserCredential
        public System.Data.Entity.DbSet<UserCredentialHistory> UserCredentialHistories { get; set; } // UserCredentialHistory
        public System.Data.Entity.DbSet<UserData> UserDatas { get; set; } // UserData
        public System.Data.Entity.DbSet<UserLorveniaDevice> UserLorveniaDevices { get; set; } // UserLorveniaDevice
        public System.Data.Entity.DbSet<UserLorveniaPhoneKey> UserLorveniaPhoneKeys { get; set; } // UserLorveniaPhoneKey
        public System.Data.Entity.DbSet<UserEmailAddress> UserEmailAddresses { get; set; } // UserEmailAddress
        public System.Data.Entity.DbSet<UserFileFolder> UserFileFolders { get; set; } // UserFileFolder
        public System.Data.Entity.DbSet<UserIntrusionNumber> UserIntrusionNumbers { get; set; } // UserIntrusionNumber
        public System.Data.Entity.DbSet<UserNtAccount> UserNtAccounts { get; set; } // UserNtAccount
        public System.Data.Entity.DbSet<UserPasswordResetRequest> UserPasswordResetRequests { get; set; } // UserPasswordResetRequest
        public System.Data.Entity.DbSet<UserPhoneCall> UserPhoneCalls { get; set; } // UserPhoneCall
        public System.Data.Entity.DbSet<UserPhoneCallbackRequest> UserPhoneCallbackRequests { get; set; } // UserPhoneCallbackRequest
        public System.Data.Entity.DbSet<UserPresenceData> UserPresenceDatas { get; set; } // UserPresenceData
        public System.Data.Entity.DbSet<UserSituation> UserSituations { get; set; } // UserSituation
        public System.Data.Entity.DbSet<UserSoftwareDevice> UserSoftwareDevices { get; set; } // UserSoftwareDevice
        public System.Data.Entity.DbSet<UserTokenReference> UserTokenReferences { get; set; } // UserTokenReference
        public System.Data.Entity.DbSet<UserTwoFactorAuthKey> UserTwoFactorAuthKeys { get; set; } // UserTwoFactorAuthKey
        public System.Data.Entity.DbSet<UserWidgetConfiguration> UserWidgetConfigurations { get; set; } // UserWidgetConfiguration
        public System.Data.Entity.DbSet<VendorPackage> VendorPackages { get; set; } // VendorPackage
        public System.Data.Entity.DbSet<VoiceMessage> VoiceMessages { get; set; } // VoiceMessage
        public System.Data.Entity.DbSet<WebExtension> WebExtensions { get; set; } // WebExtension

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Configurations.Add(new ActiveFaxJobMap());
            modelBuilder.Configurations.Add(new AdminNoteMap());
            modelBuilder.Configurations.Add(new AdminProfileMap());
            modelBuilder.Configurations.Add(new AdminProfileEntryMap());
            modelBuilder.Configurations.Add(new AdminUserMap());
            modelBuilder.Configurations.Add(new AdminUserTokenReferenceMap());
            modelBuilder.Configurations.Add(new AdOwnerMap());
            modelBuilder.Configurations.Add(new AudioCodesLivePlatformMap());
            modelBuilder.Configurations.Add(new CallbackOnBusyItemMap());
            modelBuilder.Configurations.Add(new CallbackOnBusyListMap());
            modelBuilder.Configurations.Add(new CallDetailRecordMap());
            modelBuilder.Configurations.Add(new CallDetailRecordFileMetaDataMap());
            modelBuilder.Configurations.Add(new CertificateMap());
            modelBuilder.Configurations.Add(new ChangeListMap());
            modelBuilder.Configurations.Add(new ChangeLogMap());
            modelBuilder.Configurations.Add(new ChangeNotificationSubscriptionMap());
            modelBuilder.Configurations.Add(new ChatConfigurationMap());
            modelBuilder.Configurations.Add(new ClientUserDataKeyMap());
            modelBuilder.Configurations.Add(new ClientUserDataListMap());
            modelBuilder.Configurations.Add(new ClientUserDataListEntryMap());
            modelBuilder.Configurations.Add(new ConnectedSiteMap());
            modelBuilder.Configurations.Add(new CredentialMap());
            modelBuilder.Configurations.Add(new CtiSettingMap());
            modelBuilder.Configurations.Add(new CurrentPortDeviceMap());
            modelBuilder.Configurations.Add(new CurrentUserDeviceMap());
            modelBuilder.Configurations.Add(new DectSystemMap());
            modelBuilder.Configurations.Add(new EditablePhonebookMap());
            modelBuilder.Configurations.Add(new EmergencyNumberMap());
            modelBuilder.Configurations.Add(new EnabledCrmRuleMap());
            modelBuilder.Configurations.Add(new EndPointMap());
            modelBuilder.Configurations.Add(new ExternalGroupMap());
            modelBuilder.Configurations.Add(new ExternalMembershipMap());
            modelBuilder.Configurations.Add(new ExternalNumberMap());
            modelBuilder.Configurations.Add(new ExternalUserMap());
            modelBuilder.Configurations.Add(new ExternalUserEmailAddressMap());
            modelBuilder.Configurations.Add(new FaxAttachmentMap());
            modelBuilder.Configurations.Add(new FaxChannelMap());
            modelBuilder.Configurations.Add(new FaxClientLocalConfigMap());
            modelBuilder.Configurations.Add(new FaxForwardingMap());
            modelBuilder.Configurations.Add(new FaxJobMap());
            modelBuilder.Configurations.Add(new FaxJournalMap());
            modelBuilder.Configurations.Add(new FaxPrinterMap());
            modelBuilder.Configurations.Add(new FaxServerConfigMap());
            modelBuilder.Configurations.Add(new FeatureListMap());
            modelBuilder.Configurations.Add(new FeatureProfileMap());
            modelBuilder.Configurations.Add(new FeatureProfileEntryMap());
            modelBuilder.Configurations.Add(new FederatedAppointmentMap());
            modelBuilder.Configurations.Add(new FederatedContactMap());
            modelBuilder.Configurations.Add(new FederatedContactNumberMap());
            modelBuilder.Configurations.Add(new FederatedIdentityMap());
            modelBuilder.Configurations.Add(new FederationEndpointMap());
            modelBuilder.Configurations.Add(new FederationIdentityImportConfigurationMap());
            modelBuilder.Configurations.Add(new FederationLogMap());
            modelBuilder.Configurations.Add(new FileMap());
            modelBuilder.Configurations.Add(new FileCategoryMap());
            modelBuilder.Configurations.Add(new FileDataMap());
            modelBuilder.Configurations.Add(new FileFolderEntryMap());
            modelBuilder.Configurations.Add(new FileHashMap());
            modelBuilder.Configurations.Add(new FileReferenceMap());
            modelBuilder.Configurations.Add(new FirmwareMap());
            modelBuilder.Configurations.Add(new FirmwareLorveniaMap());
            modelBuilder.Configurations.Add(new FreePublicNumberMap());
            modelBuilder.Configurations.Add(new GlobalConfigMap());
            modelBuilder.Configurations.Add(new GlobalConfigItemMap());
            modelBuilder.Configurations.Add(new GroupMap());
            modelBuilder.Configurations.Add(new HotKeyListMap());
            modelBuilder.Configurations.Add(new HotKeyListEntryMap());
            modelBuilder.Configurations.Add(new InternalNumberMap());
            modelBuilder.Configurations.Add(new InternalNumberPhoneKeyContentMap());
            modelBuilder.Configurations.Add(new LcrRateMap());
            modelBuilder.Configurations.Add(new LicenseDataMap());
            modelBuilder.Configurations.Add(new LineKeyListMap());
            modelBuilder.Configurations.Add(new LineKeyListEntryMap());
            modelBuilder.Configurations.Add(new LocationMap());
            modelBuilder.Configurations.Add(new MacAddressMap());
            modelBuilder.Configurations.Add(new MembershipMap());
            modelBuilder.Configurations.Add(new MobileIdentificationNumberMap());
            modelBuilder.Configurations.Add(new NameKeyListMap());
            modelBuilder.Configurations.Add(new NameKeyListEntryMap());
            modelBuilder.Configurations.Add(new NumberHistoryListMap());
            modelBuilder.Configurations.Add(new NumberHistoryListEntryMap());
            modelBuilder.Configurations.Add(new NumberProfileMap());
            modelBuilder.Configurations.Add(new NumberProfilesV2Map());
            modelBuilder.Configurations.Add(new OpenVpnConfigurationMap());
            modelBuilder.Configurations.Add(new ParallelCallMap());
            modelBuilder.Configurations.Add(new PersistentScriptVariableMap());
            modelBuilder.Configurations.Add(new PhoneBookMap());
            modelBuilder.Configurations.Add(new PhoneControllerMap());
            modelBuilder.Configurations.Add(new PhoneControllerAddressRangeMap());
            modelBuilder.Configurations.Add(new PhoneSettingMap());
            modelBuilder.Configurations.Add(new PhoneSettingProgKeyMap());
            modelBuilder.Configurations.Add(new PortMap());
            modelBuilder.Configurations.Add(new PortBundleMap());
            modelBuilder.Configurations.Add(new PortBundleLineOutNumReplMap());
            modelBuilder.Configurations.Add(new PortBundleParameterMap());
            modelBuilder.Configurations.Add(new PortNumberRanxMap());
            modelBuilder.Configurations.Add(new PortParameterMap());
            modelBuilder.Configurations.Add(new PortProvisioningMap());
            modelBuilder.Configurations.Add(new PortPskMap());
            modelBuilder.Configurations.Add(new PortPublicNumberMap());
            modelBuilder.Configurations.Add(new PreferredPublicNumberMap());
            modelBuilder.Configurations.Add(new ProfileMap());
            modelBuilder.Configurations.Add(new ProfileItemMap());
            modelBuilder.Configurations.Add(new ProfileItemForLocationMap());
            modelBuilder.Configurations.Add(new ProviderProfileMap());
            modelBuilder.Configurations.Add(new ProviderProfilesV2Map());
            modelBuilder.Configurations.Add(new ProvisioningTaskMap());
            modelBuilder.Configurations.Add(new PskMap());
            modelBuilder.Configurations.Add(new PublicAccessPrefixMap());
            modelBuilder.Configurations.Add(new PublicNumberMap());
            modelBuilder.Configurations.Add(new PublicNumberProvisioningMap());
            modelBuilder.Configurations.Add(new PublicNumbersInRanxMap());
            modelBuilder.Configurations.Add(new PublishedItemMap());
            modelBuilder.Configurations.Add(new RedialItemMap());
            modelBuilder.Configurations.Add(new RemoteConnectorConfigMap());
            modelBuilder.Configurations.Add(new RevocationListMap());
            modelBuilder.Configurations.Add(new RingingSoundSettingMap());
            modelBuilder.Configurations.Add(new RingingSoundSettingListMap());
            modelBuilder.Configurations.Add(new RoleMap());
            modelBuilder.Configurations.Add(new RoleMemberMap());
            modelBuilder.Configurations.Add(new RoutedNumberMap());
            modelBuilder.Configurations.Add(new SchemaVersionMap());
            modelBuilder.Configurations.Add(new BeldanixCertificateInfoMap());
            modelBuilder.Configurations.Add(new BeldanixCertificateInstallationStateMap());
            modelBuilder.Configurations.Add(new BeldanixConfigurationMap());
            modelBuilder.Configurations.Add(new ServiceSettingMap());
            modelBuilder.Configurations.Add(new SignalRelationMap());
            modelBuilder.Configurations.Add(new SipCredentialMap());
            modelBuilder.Configurations.Add(new SpecialRelationMap());
            modelBuilder.Configurations.Add(new SpecialRelationListMap());
            modelBuilder.Configurations.Add(new SubstitutedNumberMap());
            modelBuilder.Configurations.Add(new SyncPortMap());
            modelBuilder.Configurations.Add(new TabMap());
            modelBuilder.Configurations.Add(new TabListMap());
            modelBuilder.Configurations.Add(new TimeSliceMap());
            modelBuilder.Configurations.Add(new TimeZoneMap());
            modelBuilder.Configurations.Add(new TrunkRecordingMap());
            modelBuilder.Configurations.Add(new TrunkRecordingDownloadLogMap());
            modelBuilder.Configurations.Add(new UrlKeyListMap());
            modelBuilder.Configurations.Add(new UrlKeyListEntryMap());
            modelBuilder.Configurations.Add(new UserMap());
            modelBuilder.Configurations.Add(new UserCredentialMap());
            modelBuilder.Configurations.Add(new UserCredentialHistoryMap());
            modelBuilder.Configurations.Add(new UserDataMap());
            modelBuilder.Configurations.Add(new UserLorveniaDeviceMap());
            modelBuilder.Configurations.Add(new UserLorveniaPhoneKeyMap());
            modelBuilder.Configurations.Add(new UserEmailAddressMap());
            modelBuilder.Configurations.Add(new UserFileFolderMap());
            modelBuilder.Configurations.Add(new UserIntrusionNumberMap());
            modelBuilder.Configurations.Add(new UserNtAccountMap());
            modelBuilder.Configurations.Add(new UserPasswordResetRequestMap());
            modelBuilder.Configurations.Add(new UserPhoneCallMap());
            modelBuilder.Configurations.Add(new UserPhoneCallbackRequestMap());
            modelBuilder.Configurations.Add(new UserPresenceDataMap());
            modelBuilder.Configurations.Add(new UserSituationMap());
            modelBuilder.Configurations.Add(new UserSoftwareDeviceMap());
            modelBuilder.Configurations.Add(new UserTokenReferenceMap());
            modelBuilder.Configurations.Add(new UserTwoFactorAuthKeyMap());
            modelBuilder.Configurations.Add(new UserWidgetConfigurationMap());
            modelBuilder.Configurations.Add(new VendorPackageMap());
            modelBuilder.Configurations.Add(new VoiceMessageMap());
            modelBuilder.Configurations.Add(new WebExtensionMap());
        }

        public static DbModelBuilder CreateModel(DbModelBuilder modelBuilder, string schema)
        {
            modelBuilder.Configurations.Add(new ActiveFaxJobMap(schema));
            modelBuilder.Configurations.Add(new AdminNoteMap(schema));
            modelBuilder.Configurations.Add(new AdminProfileMap(schema));
            modelBuilder.Configurations.Add(new AdminProfileEntryMap(schema));
            modelBuilder.Configurations.Add(new AdminUserMap(schema));
            modelBuilder.Configurations.Add(new AdminUserTokenReferenceMap(schema));
            modelBuilder.Configurations.Add(new AdOwnerMap(schema));
            modelBuilder.Configurations.Add(new AudioCodesLivePlatformMap(schema));
            modelBuilder.Configurations.Add(new CallbackOnBusyItemMap(schema));
            modelBuilder.Configurations.Add(new CallbackOnBusyListMap(schema));
            modelBuilder.Configurations.Add(new CallDetailRecordMap(schema));
            modelBuilder.Configurations.Add(new CallDetailRecordFileMetaDataMap(schema));
            modelBuilder.Configurations.Add(new CertificateMap(schema));
            modelBuilder.Configurations.Add(new ChangeListMap(schema));
            modelBuilder.Configurations.Add(new ChangeLogMap(schema));
            modelBuilder.Configurations.Add(new ChangeNotificationSubscriptionMap(schema));
            modelBuilder.Configurations.Add(new ChatConfigurationMap(schema));
            modelBuilder.Configurations.Add(new ClientUserDataKeyMap(schema));
            modelBuilder.Configurations.Add(new ClientUserDataListMap(schema));
            modelBuilder.Configurations.Add(new ClientUserDataListEntryMap(schema));
            modelBuilder.Configurations.Add(new ConnectedSiteMap(schema));
            modelBuilder.Configurations.Add(new CredentialMap(schema));
            modelBuilder.Configurations.Add(new CtiSettingMap(schema));
            modelBuilder.Configurations.Add(new CurrentPortDeviceMap(schema));
            modelBuilder.Configurations.Add(new CurrentUserDeviceMap(schema));
            modelBuilder.Configurations.Add(new DectSystemMap(schema));
            modelBuilder.Configurations.Add(new EditablePhonebookMap(schema));
            modelBuilder.Configurations.Add(new EmergencyNumberMap(schema));
            modelBuilder.Configurations.Add(new EnabledCrmRuleMap(schema));
            modelBuilder.Configurations.Add(new EndPointMap(schema));
            modelBuilder.Configurations.Add(new ExternalGroupMap(schema));
            modelBuilder.Configurations.Add(new ExternalMembershipMap(schema));
            modelBuilder.Configurations.Add(new ExternalNumberMap(schema));
            modelBuilder.Configurations.Add(new ExternalUserMap(schema));
            modelBuilder.Configurations.Add(new ExternalUserEmailAddressMap(schema));
            modelBuilder.Configurations.Add(new FaxAttachmentMap(schema));
            modelBuilder.Configurations.Add(new FaxChannelMap(schema));
            modelBuilder.Configurations.Add(new FaxClientLocalConfigMap(schema));
            modelBuilder.Configurations.Add(new FaxForwardingMap(schema));
            modelBuilder.Configurations.Add(new FaxJobMap(schema));
            modelBuilder.Configurations.Add(new FaxJournalMap(schema));
            modelBuilder.Configurations.Add(new FaxPrinterMap(schema));
            modelBuilder.Configurations.Add(new FaxServerConfigMap(schema));
            modelBuilder.Configurations.Add(new FeatureListMap(schema));
            modelBuilder.Configurations.Add(new FeatureProfileMap(schema));
            modelBuilder.Configurations.Add(new FeatureProfileEntryMap(schema));
            modelBuilder.Configurations.Add(new FederatedAppointmentMap(schema));
            modelBuilder.Configurations.Add(new FederatedContactMap(schema));
            modelBuilder.Configurations.Add(new FederatedContactNumberMap(schema));
            modelBuilder.Configurations.Add(new FederatedIdentityMap(schema));
            modelBuilder.Configurations.Add(new FederationEndpointMap(schema));
            modelBuilder.Configurations.Add(new FederationIdentityImportConfigurationMap(schema));
            modelBuilder.Configurations.Add(new FederationLogMap(schema));
            modelBuilder.Configurations.Add(new FileMap(schema));
            modelBuilder.Configurations.Add(new FileCategoryMap(schema));
            modelBuilder.Configurations.Add(new FileDataMap(schema));
            modelBuilder.Configurations.Add(new FileFolderEntryMap(schema));
            modelBuilder.Configurations.Add(new FileHashMap(schema));
            modelBuilder.Configurations.Add(new FileReferenceMap(schema));
            modelBuilder.Configurations.Add(new FirmwareMap(schema));
            modelBuilder.Configurations.Add(new FirmwareLorveniaMap(schema));
            modelBuilder.Configurations.Add(new FreePublicNumberMap(schema));
            modelBuilder.Configurations.Add(new GlobalConfigMap(schema));
            modelBuilder.Configurations.Add(new GlobalConfigItemMap(schema));
            modelBuilder.Configurations.Add(new GroupMap(schema));
            modelBuilder.Configurations.Add(new HotKeyListMap(schema));
            modelBuilder.Configurations.Add(new HotKeyListEntryMap(schema));
            modelBuilder.Configurations.Add(new InternalNumberMap(schema));
            modelBuilder.Configurations.Add(new InternalNumberPhoneKeyContentMap(schema));
            modelBuilder.Configurations.Add(new LcrRateMap(schema));
            modelBuilder.Configurations.Add(new LicenseDataMap(schema));
            modelBuilder.Configurations.Add(new LineKeyListMap(schema));
            modelBuilder.Configurations.Add(new LineKeyListEntryMap(schema));
            modelBuilder.Configurations.Add(new LocationMap(schema));
            modelBuilder.Configurations.Add(new MacAddressMap(schema));
            modelBuilder.Configurations.Add(new MembershipMap(schema));
            modelBuilder.Configurations.Add(new MobileIdentificationNumberMap(schema));
            modelBuilder.Configurations.Add(new NameKeyListMap(schema));
            modelBuilder.Configurations.Add(new NameKeyListEntryMap(schema));
            modelBuilder.Configurations.Add(new NumberHistoryListMap(schema));
            modelBuilder.Configurations.Add(new NumberHistoryListEntryMap(schema));
            modelBuilder.Configurations.Add(new NumberProfileMap(schema));
            modelBuilder.Configurations.Add(new NumberProfilesV2Map(schema));
            modelBuilder.Configurations.Add(new OpenVpnConfigurationMap(schema));
            modelBuilder.Configurations.Add(new ParallelCallMap(schema));
            modelBuilder.Configurations.Add(new PersistentScriptVariableMap(schema));
            modelBuilder.Configurations.Add(new PhoneBookMap(schema));
            modelBuilder.Configurations.Add(new PhoneControllerMap(schema));
            modelBuilder.Configurations.Add(new PhoneControllerAddressRangeMap(schema));
            modelBuilder.Configurations.Add(new PhoneSettingMap(schema));
            modelBuilder.Configurations.Add(new PhoneSettingProgKeyMap(schema));
            modelBuilder.Configurations.Add(new PortMap(schema));
            modelBuilder.Configurations.Add(new PortBundleMap(schema));
            modelBuilder.Configurations.Add(new PortBundleLineOutNumReplMap(schema));
            modelBuilder.Configurations.Add(new PortBundleParameterMap(schema));
            modelBuilder.Configurations.Add(new PortNumberRanxMap(schema));
            modelBuilder.Configurations.Add(new PortParameterMap(schema));
            modelBuilder.Configurations.Add(new PortProvisioningMap(schema));
            modelBuilder.Configurations.Add(new PortPskMap(schema));
            modelBuilder.Configurations.Add(new PortPublicNumberMap(schema));
            modelBuilder.Configurations.Add(new PreferredPublicNumberMap(schema));
            modelBuilder.Configurations.Add(new ProfileMap(schema));
            modelBuilder.Configurations.Add(new ProfileItemMap(schema));
            modelBuilder.Configurations.Add(new ProfileItemForLocationMap(schema));
            modelBuilder.Configurations.Add(new ProviderProfileMap(schema));
            modelBuilder.Configurations.Add(new ProviderProfilesV2Map(schema));
            modelBuilder.Configurations.Add(new ProvisioningTaskMap(schema));
            modelBuilder.Configurations.Add(new PskMap(schema));
            modelBuilder.Configurations.Add(new PublicAccessPrefixMap(schema));
            modelBuilder.Configurations.Add(new PublicNumberMap(schema));
            modelBuilder.Configurations.Add(new PublicNumberProvisioningMap(schema));
            modelBuilder.Configurations.Add(new PublicNumbersInRanxMap(schema));
            modelBuilder.Configurations.Add(new PublishedItemMap(schema));
            modelBuilder.Configurations.Add(new RedialItemMap(schema));
            modelBuilder.Configurations.Add(new RemoteConnectorConfigMap(schema));
            modelBuilder.Configurations.Add(new RevocationListMap(schema));
            modelBuilder.Configurations.Add(new RingingSoundSettingMap(schema));
            modelBuilder.Configurations.Add(new RingingSoundSettingListMap(schema));
            modelBuilder.Configurations.Add(new RoleMap(schema));
            modelBuilder.Configurations.Add(new RoleMemberMap(schema));
            modelBuilder.Configurations.Add(new RoutedNumberMap(schema));
            modelBuilder.Configurations.Add(new SchemaVersionMap(schema));
            modelBuilder.Configurations.Add(new BeldanixCertificateInfoMap(schema));
            modelBuilder.Configurations.Add(new BeldanixCertificateInstallationStateMap(schema));
            modelBuilder.Configurations.Add(new BeldanixConfigurationMap(schema));
            modelBuilder.Configurations.Add(new ServiceSettingMap(schema));
            modelBuilder.Configurations.Add(new SignalRelationMap(schema));
            modelBuilder.Configurations.Add(new SipCredentialMap(schema));
            modelBuilder.Configurations.Add(new SpecialRelationMap(schema));
            modelBuilder.Configurations.Add(new SpecialRelationListMap(schema));
            modelBuilder.Configurations.Add(new SubstitutedNumberMap(schema));
            modelBuilder.Configurations.Add(new SyncPortMap(schema));
            modelBuilder.Configurations.Add(new TabMap(schema));
            modelBuilder.Configurations.Add(new TabListMap(schema));
            modelBuilder.Configurations.Add(new TimeSliceMap(schema));
            modelBuilder.Configurations.Add(new TimeZoneMap(schema));
            modelBuilder.Configurations.Add(new TrunkRecordingMap(schema));
            modelBuilder.Configurations.Add(new TrunkRecordingDownloadLogMap(schema));
            modelBuilder.Configurations.Add(new UrlKeyListMap(schema));
            modelBuilder.Configurations.Add(new UrlKeyListEntryMap(schema));
            modelBuilder.Configurations.Add(new UserMap(schema));
            modelBuilder.Configurations.Add(new UserCredentialMap(schema));
            modelBuilder.Configurations.Add(new UserCredentialHistoryMap(schema));
            modelBuilder.Configurations.Add(new UserDataMap(schema));
            modelBuilder.Configurations.Add(new UserLorveniaDeviceMap(schema));
            modelBuilder.Configurations.Add(new UserLorveniaPhoneKeyMap(schema));
            modelBuilder.Configurations.Add(new UserEmailAddressMap(schema));
            modelBuilder.Configurations.Add(new UserFileFolderMap(schema));
            modelBuilder.Configurations.Add(new UserIntrusionNumberMap(schema));
            modelBuilder.Configurations.Add(new UserNtAccountMap(schema));
            modelBuilder.Configurations.Add(new UserPasswordResetRequestMap(schema));
            modelBuilder.Configurations.Add(new UserPhoneCallMap(schema));
            modelBuilder.Configurations.Add(new UserPhoneCallbackRequestMap(schema));
            modelBuilder.Configurations.Add(new UserPresenceDataMap(schema));
            modelBuilder.Configurations.Add(new UserSituationMap(schema));
            modelBuilder.Configurations.Add(new UserSoftwareDeviceMap(schema));
            modelBuilder.Configurations.Add(new UserTokenReferenceMap(schema));
            modelBuilder.Configurations.Add(new UserTwoFactorAuthKeyMap(schema));
            modelBuilder.Configurations.Add(new UserWidgetConfigurationMap(schema));
            modelBuilder.Configurations.Add(new VendorPackageMap(schema));
            modelBuilder.Configurations.Add(new VoiceMessageMap(schema));
            modelBuilder.Configurations.Add(new WebExtensionMap(schema));
            return modelBuilder;
        }
        System.Data.Entity.Infrastructure.DbChangeTracker                                        ICpeCoreContext.ChangeTracker                                               => this.ChangeTracker;
        System.Data.Entity.Infrastructure.DbContextConfiguration                                 ICpeCoreContext.Configuration                                               => this.Configuration;
        System.Data.Entity.Database                                                              ICpeCoreContext.Database                                                    => this.Database;
        System.Data.Entity.Infrastructure.DbEntityEntry<TEntity>                                 ICpeCoreContext.Entry<TEntity>                            (TEntity entity)  => this.Entry(entity);
        System.Data.Entity.Infrastructure.DbEntityEntry                                          ICpeCoreContext.Entry                                     (object entity)   => this.Entry(entity);
        System.Collections.Generic.IEnumerable<System.Data.Entity.Validation.DbEntityValidationResult> ICpeCoreContext.GetValidationErrors() => this.GetValidationErrors();
    }
}
