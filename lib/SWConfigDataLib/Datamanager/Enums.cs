// Enumerations of the configuration data: their names are what the database and the callers store and compare.
using System;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The roles a principal can hold; a role is granted and checked by its name.</summary>
    public enum BuildInRoles
    {
        AccessRoleExtendedSecurityLevel24, AccessRoleToAllowToLockUsers, AccessRoleToUseThePBX, AccountReseller, AdminRole, Admin_Users_Role_Read,
        Administrator, Administrator_FAX, Administrators, ApiAdmin, ApiCanRead, ApplicationAdmin,
        ApplicationDeviceAdmin, ApplicationManager, ApplicationSuperUser, ApplicationSystemSettingAccess, ApplicationSystemSettingAdmin, ApplicationSystemSettingManager,
        ApplicationUser, AtLeastOneBackendOrAdminRoles, BuildInAdministrator, BuildInHelpdesk, BuiltInMonitoringClients, BuiltInPortServers,
        CanRead, Client, ConferenceManager, ConfigAdmin, ConfigAdvanced, ConfigCritical,
        ConfigPhoneBookWriteable, ConfigRead, ConfigStandard, CustomApplicationsRead, CustomApplicationsWrite, DockerGatewayServiceHost,
        FaxAdmin, FaxJournal, FaxJournalReader, FaxUser, Fax_FaxSender, Fax_ManageFaxChannels,
        IPPBX_ADMIN, IPPBX_ADMINISTRATORS, IPPBX_GLM_READ, IPPBX_READERS, IPPBX_REST_FILE, IPPBX_REST_FILE_ADMIN,
        IPPBX_REST_FILE_GLOBAL, IPPBX_REST_FILE_GLOBAL_MEMBER_LIST, IPPBX_REST_FILE_GROUP, IPPBX_REST_FILE_PERSONAL, IPPBX_REST_FILE_USER, IPPBX_REST_SCRIPT_FILE_UPLOAD,
        IPPBX_REST_TRUNK_RECORDING_FILE, IPPBX_REST_TRUNK_RECORDING_FILE_ADMIN, IPPBX_REST_VOICE_MESSAGE_FILE_ADMIN, IPPBX_SYSADMIN, IPPBX_SYSTEM, IPPBX_SYSTEM_MAINTENANCE,
        IPPBX_SYSTEM_MAINTENANCE_ADMIN, IPPBX_SYSTEM_TTS, IPPBX_TENANT, InPassoFaxPrinterGateway, InternalNumberAdministrator, IpPbx,
        IpPbxAdminScopeReadAccess, IpPbxAdminScopeWriteAccess, IpPbxAdministrator, IpPbxAdmins, IpPbxClient, IpPbxServiceAccount,
        IpPbxUser, IpPbxUserManagement, IpPbxUsers, LicensingAdministrator, LocationRead, LocationWrite,
        MachineAccount, NetPhone, NtCanWrite, Operator, PHONEMANAGER, PhoneCallRead,
        PhoneClientLocalUser, PowerCloudCallCenter, ROLE_PRIVATE_USERPROFILE, ROLE_PRIVATE_USERPROFILE_VIEW, ROLE_TAPI_CALL, ROLE_TAPI_CONFIG,
        ROLE_WEB_ADMIN, ROLE_WEB_SUPERADMIN, Receptionist, RedirectProvisioningServiceSecretary, ReportingAdmin, ReportingOperator,
        Reporting_ReportGeneration, Reporting_ReportGeneration_Admin, ResellerWrite, RoleAny, RoleVelvodexWareConfigDataUser, RoleVelvodexWareConfigDataWSUser,
        RootAdministrator, RouteEditor, SC_Admin, SC_ReadOnlyUser, SC_ReadWriteUser, SWSAdministrator,
        SecureAdminPhonebookAccess, SecureConfigurationValueReadAccess, SecureLorveniaServerAccess, SecurePhonebookAccess, SecureValuesR, Self,
        ServerApp, Server_FaxServerManager, ServiceProvider, SuperAdmin, SuperAdministrator, Supervisor,
        Supervisor_FAX, SysCanReadLorvenia, SystemAdmin, SystemAdministrator, SystemPhone, SystemSupervisor,
        TelephonyInterSiteRouteChange, TelephonyIntraSiteRouteChange, TelephonyPrepaidRouteChange, TelephonySessionChange, TenantAdmin, USERAGENT,
        UaAdmin, User, UserOrAdmin, UserPhoneBookAdmin, UserPhoneBookReadOnly, UserPhoneBookWriteable,
        UserRead, UserStatusReadAll, Users, VoiceMailAdmin, Voicemail, WebAdministrator,
        WebClientAdmin, WebClientAdminWrite, WebServiceUsers, WindowsClients, configDisplayRO, configDisplayRW,
    }

    /// <summary>The file categories the server knows; stored by name in Files.Category.</summary>
    public enum PreDefinedFileCategory
    {
        Unknown, Auth, Avatar, AvatarBitmap, CONFUND_LORVENIA_EXAMPLEFILE, Cacert,
        CallCenterCallHistory, CallRouting, CallRules, CloudPbxXmlStorage, Directory, Fax,
        FaxOutgoing, FaxOutgoingPdf, FaxOutgoingThumbnail, Localization, Lorvenia, OperationHoursAction,
        Provisioning, ProvisioningTemplate, Recording, RemoteConnectorTrustedIssuerCertificates, ScheduledCallRule, Style,
        TrunkRecording, UriPatternsCallRules, VoiceMail, VoiceMessage, _CALLHISTORY_S3_, _CONFIGMOHFILES_S3_,
        _LOGFILES_S3_, _PHONE_LOCK_LOGO_S3_, _PHONE_LOGO_S3_, _SIGNALMELODY_S3_, _TFT_XML_S3_,
    }

    /// <summary>
    /// Who a file belongs to (Files.Scope). Queries take a combination as a mask; the upper-case names
    /// are the older spellings of the same scopes.
    /// </summary>
    [Flags]
    public enum FileScope
    {
        User = 1, USER = User,
        System = 2, SYSTEM = System,
        GROUP = 4,
        GLOBAL = 8,
        PUBLIC = 16,
        SITE = 32,
        LocalServer = 64,
        Device = 128,
        CallRoutingScript = 256,
        ProfileManagerScript = 512,
        ALL = int.MaxValue,
    }

    /// <summary>
    /// State of a phone call in the call journal (UserPhoneCalls.State) and of a callback request. The spcs names
    /// are those of the stored states (8-14) that the REST call list reads; spcsHost is none of them.
    /// </summary>
    public enum SPCState
    {
        Idle, Alerting, Ringing, Talking, Hold, Detached, Disconnected, Offline,
        Missed, MissedNotified, Success, OGLocalClear, OGRemoteClear, CallForwarded, CallForwardedNotified,
        spcsUnanswered = Missed, spcsVoiceMailed = MissedNotified, spcsAnswered = Success, spcsConnected = OGLocalClear,
        spcsRemoteAnswered = OGRemoteClear, spcsCallForwarded = CallForwarded, spcsDone = CallForwardedNotified, spcsHost,
    }

    /// <summary>State of a callback-on-busy request.</summary>
    public enum SPCBState { Pending = 0 }

    /// <summary>Role of this server in a master / standby installation.</summary>
    public enum StandbyServerType { None = 0, StandbyNone = None, Standalone = 1, MasterServer = 2, BackupServer = 3, HotReplicatedStandby = 4 }

    /// <summary>Kinds of port bundle (PortBundle.PortBundleType) the port manager selects: the site links.</summary>
    public enum PortBundleType { TrunkSyncCDS5 = 4, PBT_SyncClient = 5 }

    /// <summary>Owner of a number: a user or a group (ExternalNumbers.OwnerType, 0 for users).</summary>
    public enum OwnerType : short { DMOwnerkUser = 0, DMOwnerkGroup = 1 }

    /// <summary>Which devices a user may log in with.</summary>
    public enum LoginDeviceType { Default = 0, IMAGK_PC_LOGIN = 1, LOGIN_IPPHONE = 2, LOGIN_SYNCHPHONE = 4, LOGIN_ALL = 7 }

    /// <summary>How a trunk connects two sites (Port.SiteConnectionType).</summary>
    public enum SiteConnectionType { Disconnect = 0, TightP2P = 1, TightTransit = 2 }

    /// <summary>What a site link synchronises (Port.SyncDataType, flags).</summary>
    [Flags]
    public enum TrunkSyncInfoType { None = 0, IncludeInternalNumbers = 1, IncludePublicNumbers = 2, IncludeAvatars = 4 }

    /// <summary>Kind of a usage report.</summary>
    public enum ReportType : short { automatic = 0, manual = 1 }

    /// <summary>Licensing state of a client server.</summary>
    public enum ClientStatus { AccessGranted = 0, Disabled = 1, Missing = 2 }

    /// <summary>Account state of a hosted client (Client.Status); deactivated clients are no longer active.</summary>
    public enum SClientStatus : short { AccessGranted = 0, Disabled = 1, Missing = 2, Deactivated = 3 }

    /// <summary>Kind of an accounting position in a usage report.</summary>
    public enum AccountingPositionType { User }

    /// <summary>Who a report document is sent to: the vendor (s) or the provider (p).</summary>
    public enum Recipient { s, p }

    /// <summary>Kind of a pre-shared key: the user's static one, the cloud one, or a port's.</summary>
    public enum PSKType : short { Static = 0, Cloud = 1, Port = 2 }

    /// <summary>Who places a call: a user, a group or a trunk port.</summary>
    public enum CallingPartyType { User = 0, Group = 1, Port = 2 }

    /// <summary>How a line-out number replacement treats the number (PortBundleLineOutNumRepls.ReplacementType).</summary>
    public enum ReplacementType { Replace = 0, Prefix = 1, Remove = 2 }

    /// <summary>Which party of a call a line-out number replacement applies to.</summary>
    public enum PartyType { Calling = 0, Called = 1 }

    /// <summary>Server default app mode (GlobalConfig.ServerDefaultAppMode), as a user's app mode without the server default.</summary>
    public enum DefaultAppMode { Modern = 0, Classic = 1, Teams = 2 }

    /// <summary>Whether the password policy applies to users by default (GlobalConfig.DefaultPasswordPolicyEnabled).</summary>
    public enum DefaultPasswordPolicyEnabled : byte { No = 0, Yes = 1 }

    /// <summary>How call detail records are written (GlobalConfig.LogCDRMode).</summary>
    public enum SLogCDRMode : byte { LogCDRModeOff = 0, LogCDRModeTextfile = 1, LogCDRModeDatabase = 2, LogCDRModeInternal = 3 }

    /// <summary>Media encryption of a user's or the server's calls (MediaEncryptionType).</summary>
    public enum UserMediaEncryptionType : short { None = 0, Optional = 1, Required = 2, ServerDefault = 3 }

    /// <summary>Codec of recordings (RecCodec, RecordingCodec).</summary>
    public enum RecordingCodec : byte { Pcm = 0, Gsm = 1, G711 = 2 }

    /// <summary>How SIP registrations authenticate (SIPAuthMode).</summary>
    public enum SIPAuthMode : byte { None = 0, Digest = 1, DigestWithRealm = 2 }

    /// <summary>Which call directions are recorded (RecDirections, flags).</summary>
    [Flags]
    public enum SRecDirection : byte { None = 0, Incoming = 1, Outgoing = 2, Both = 3 }

    /// <summary>
    /// Kind of installation and licensing this server runs as (global config Server/Licensing/ServerType,
    /// stored as its number). An unset value is AllInOne: a stand-alone server with a licence file.
    /// </summary>
    public enum ServerType
    {
        AllInOne = 0, Client = 1, IpPbx = 2, Cloud = 3,
        Pbx = 4, Cds = 5, Provisioning = 6, PowerCloud = 7, Standard = 8, Community = 9,
        InterCluster = 10, IntraCluster = 11, SBC = 12, Active = 13, Ucc = 14, Cc = 15, CTS = 16, FenveDor = 17, VelvodexCD = 18,
    }

    /// <summary>
    /// What a client asks the fax service to do with a fax job: the fax service's action code, which the
    /// server hands on unchanged.
    /// </summary>
    public enum EFaxJobControlAction : uint { }

    /// <summary>Which users DMUserView.fillDataSet selects (the PBX server's user queries).</summary>
    public enum UserViewQuery
    {
        /// <summary>All users.</summary>
        GetAllUsers = 0,
        /// <summary>The user whose UserID is the value.</summary>
        GroupByUser = 1,
        /// <summary>The user whose name is the value.</summary>
        QueryByUserName = 2,
        /// <summary>A forced logout: the caller resolves the login ID (the value) and asks for its user by GroupByUser.</summary>
        ForceUserLogout = 3,
        /// <summary>All users, as the preloaded user list holds them.</summary>
        GetAllUsersCached = 4,
    }
}
