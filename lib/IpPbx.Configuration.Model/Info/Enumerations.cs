using System;

namespace IpPbx.Configuration.Model.Info
{
    /// <summary>
    /// What a change notification reports.
    /// </summary>
    public enum KindOfChange
    {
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
    }

    /// <summary>
    /// The parts of a user's client data that an update holds.
    /// </summary>
    [Flags]
    public enum UserClientDataUpdateType
    {
        None = 0,
        AddressBook = 1,
        KeyValuePairs = 2,
        KeyValuePair = KeyValuePairs,
        DATA_CONTAINED_TABS = 4,
        DATA_CONTAINED_HOT_KEY = 8,
        UrlKeys = 16,
        UrlKeyLists = UrlKeys,
        LineKeys = 32,
        userLineKeysList = LineKeys,
        RingingSound = 64,
        CallbackOnBusy = 128,
    }

    public enum S3ConnectionStatus
    {
        Unknown = 0,
        Connected = 1,
        Failed = 2,
    }

    public enum SecurityLevels
    {
        None = 0,
        FullAuthorisation = 100,
    }

    [Flags]
    public enum PersonalContactSearchFlags
    {
        None = 0,
        StringStartsWith = 1,
        NumberStartsWith = 2,
        MatchCaseSearchString = 4,
        IgnoreCaseSearchString = 8,
    }

    public enum TrunkRecordingSorting
    {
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
