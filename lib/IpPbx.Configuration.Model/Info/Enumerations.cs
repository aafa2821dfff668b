/*
 * Declares the enums the configuration model shares with its clients. They cover what a change
 * notification reports, which parts of a user's client data an update holds, S3 connection states,
 * security levels, contact search flags, and the sort and filter columns of recording, user and
 * device lists. Most members have no explicit value, so their numbers follow declaration order
 * from 0 and inserting a member shifts every later one. The [Flags] enums use single bits instead,
 * combined with OR.
 */
using System;

namespace IpPbx.Configuration.Model.Info
{
    /// <summary>
    /// What a change notification reports.
    /// </summary>
    public enum KindOfChange
    {
        /// <summary>
        /// ChangeInfo.Type carries one of these. With no explicit values, Change is 0, Update 4,
        /// Create 6, Delete 9 and AssignmentsModified 12, and pairs such as Update and UPDATE stay
        /// separate numbers.
        /// </summary>
        Change,
        Changed,
        Modified,
        Edited,
        Update,
        UPDATE,
        Create,
        Added,
        ADD,
        Delete,
        DELETE,
        Removed,
        AssignmentsModified,
        AudioCodesLivePlatformChanged,
        AudioCodesLivePlatformCreated,
        AudioCodesLivePlatformDeleted,
        BeldanixCertificateChange,
        BeldanixConfigurationChange,
        FeatureSetting,
        PublicNumberChanged,
        SuccessfulPasswordChange,
        TeamsIntegrationEnabled,
        UserForwardingUpdated,
        AUTO_SCRIPT_ADDED,
        AUTO_SCRIPT_CHANGED,
        AUTO_SCRIPT_REMOVED,
        Add,
        AddRemovePublicNumber,
        AddUserAddonFeature,
        AddUser_Sipinfo,
        AutoLoginPhone,
        CONFERENCE_INTERNAL_NUMBER,
        CONFERENCE_ROOM_ADDED,
        CONFERENCE_ROOM_REMOVED,
        CallDetailsDeleted,
        CallProfileAdded,
        CallProfileEntryAdded,
        CallProfileEntryRemoved,
        CallProfileRemoved,
        ConferenceInternalNumberDeleted,
        DelEntity,
        DetSystemConfigurationChanged,
        FaxChannelAdded,
        FaxChannelRemoved,
        FeatureProfileAdded,
        FeatureProfileEntryPermissionGranted,
        FeatureProfileEntryPermissionRemoved,
        FeatureProfileRemoved,
        GROUP_ADDED,
        GROUP_REMOVED,
        GroupInternalFaxNumberAdded,
        GroupInternalFaxNumberRemoved,
        GroupInternalNumberAdded,
        GroupInternalNumberRemoved,
        GroupNameChanged,
        InternalFaxNumberAdded,
        InternalFaxNumberRemoved,
        InternalMaxConferenceNumberChanged,
        InternalNumberAdded,
        InternalNumberRemoved,
        LOCATION_ADDED,
        LOCATION_PAP_ADDED,
        LOCATION_PAP_REMOVED,
        LOCATION_REMOVED,
        PublicNumberAdded,
        PublicNumberRemoved,
        RemoveFeature,
        Reporting_ClientRegistration,
        StandardDeploymentChanged,
        TenantFeatureFaxDisabled,
        USER_SCRIPT_ADDED,
        USER_SCRIPT_CHANGED,
        USER_SCRIPT_REMOVED,
        UpdateUser,
        Updated,
        UpdatingGroup,
        UserAdded,
        UserEmailAddressAdded,
        UserEmailAddressRemoved,
        UserGroupMembershipAdded,
        UserGroupMembershipChanged,
        UserGroupMembershipRemoved,
        UserGroupSubstituteAdded,
        UserGroupSubstituteRemoved,
        UserNameChanged,
        UserPhonebookPermissionReadGranted,
        UserPhonebookPermissionReadRevoked,
        UserRemoved,
        UserSubstitutedByUserAdded,
        UserSubstitutedByUserRemoved,
    }

    /// <summary>
    /// The parts of a user's client data that an update holds.
    /// </summary>
    [Flags]
    public enum UserClientDataUpdateType
    {
        /// <summary>
        /// Each part is one bit, so an update holding the address book and the line keys carries 1
        /// | 32 = 33, and a part is tested with (value &amp; LineKeys) != 0.
        /// </summary>
        None = 0,
        AddressBook = 1,
        KeyValuePairs = 2,
        /// <summary>
        /// The second names (KeyValuePair, UrlKeyLists, HotKeys, NameKeyList and the like) reuse an
        /// existing bit rather than add one, so References (512) stays the highest bit.
        /// </summary>
        KeyValuePair = KeyValuePairs,
        DATA_CONTAINED_TABS = 4,
        DATA_CONTAINED_HOT_KEY = 8,
        UrlKeys = 16,
        UrlKeyLists = UrlKeys,
        LineKeys = 32,
        userLineKeysList = LineKeys,
        RingingSound = 64,
        CallbackOnBusy = 128,
        CallbackOnBusyRequests = CallbackOnBusy,
        GROUP_MEMBERSHIP = 256,
        References = 512,
        HotKeys = DATA_CONTAINED_HOT_KEY,
        KeyValuePairsUpdate = KeyValuePairs,
        LineKeyConfiguration = LineKeys,
        NameKeyList = AddressBook,
        TabConfiguration = DATA_CONTAINED_TABS,
    }

    public enum S3ConnectionStatus
    {
        Unknown = 0,
        Connected = 1,
        Failed = 2,
        NotConfigured = 3,
        /// <summary>
        /// Success and Error are second names for Connected (1) and Failed (2), and Enum.ToString
        /// may give either name for those numbers; NotConfigured is 3.
        /// </summary>
        Success = Connected,
        Error = Failed,
    }

    public enum SecurityLevels
    {
        None = 0,
        /// <summary>
        /// Only 0 and 100 have names, so a number such as 50 is still a valid value of the type but
        /// matches no member.
        /// </summary>
        FullAuthorisation = 100,
    }

    [Flags]
    public enum PersonalContactSearchFlags
    {
        /// <summary>
        /// Bits combine, so a search for strings that start with the text, ignoring case, is
        /// StringStartsWith | IgnoreCaseSearchString = 9.
        /// </summary>
        None = 0,
        StringStartsWith = 1,
        NumberStartsWith = 2,
        MatchCaseSearchString = 4,
        IgnoreCaseSearchString = 8,
        DisableBackend = 16,
    }

    public enum TrunkRecordingSorting
    {
        /// <summary>
        /// Start (0) and StartTimeUtc (1) are separate values, and each number here comes from its
        /// position.
        /// </summary>
        Start,
        StartTimeUtc,
        EndTimeUtc,
        Name,
        TrunkName,
        InternalAddress,
        RemoteAddress,
        OriginationAddress,
    }

    public enum TrunkRecordingLogSorting
    {
        Date,
        Action,
        CallId,
        FileName,
        Username,
    }

    public enum UserFilterColumn
    {
        Username,
        Id,
        DisabledAccount,
    }

    public enum UserLorveniaDeviceColumn
    {
        Name,
        MacAddress,
        Ipei,
        OpenVpnState,
    }

    public enum UserLorveniaDeviceFilterColumn
    {
        Name,
        MacAddress,
        Ipei,
        HardwareId,
        PhoneId,
        DECTSystem,
        DECTSystemName,
        OpenVpnConfigState,
        Unassigned,
    }
}
