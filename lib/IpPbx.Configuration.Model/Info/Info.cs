/*
 * Holds the plain data types and enums that the configuration model passes between its services
 * and clients. They cover call and callback records, per-user client data such as hot keys, line
 * keys, name keys and ringing sounds, provisioning tasks, mail, storage and credential settings,
 * and the calendar and contact results of the federation sync. Most types are property bags.
 * KeyValuePairInfo and LineKey carry the only logic: one maps a text key onto a known enum member,
 * the other decides whether a line key holds any setting. Most enums take their values from
 * declaration order, so their first member is what any non-nullable field of that enum holds until
 * it is set.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Interfaces;
using SWConfigDataSharedLib.Enums;

namespace IpPbx.Configuration.Model.Info
{
    public class CallIntrusionInfo
    {
        public string Number { get; set; }
        public int NumberId { get; set; }
        public string UserName { get; set; }
    }

    public class CallbackOnBusyRequest
    {
        public int ItemId { get; set; }
        public string OwnExtension { get; set; }
        public int OwnLine { get; set; }
        public int? PeerUserId { get; set; }
        public string PeersNumber { get; set; }
        public string PeersPbxUserName { get; set; }
        public bool Singaled { get; set; }
        /// <summary>
        /// Time is a DateTime here, while CallbackOnBusyRequestWebDto has the same members with
        /// Time as a string, so copying between the two needs an explicit conversion and a chosen
        /// format in both directions.
        /// </summary>
        public DateTime Time { get; set; }
    }

    public class CallbackOnBusyRequestWebDto
    {
        public int ItemId { get; set; }
        public string OwnExtension { get; set; }
        public int OwnLine { get; set; }
        public int? PeerUserId { get; set; }
        public string PeersNumber { get; set; }
        public string PeersPbxUserName { get; set; }
        public bool Singaled { get; set; }
        public string Time { get; set; }
    }

    public class ChangeInfo
    {
        public string ItemAttributeName { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string NewValue { get; set; }
        public string OldValue { get; set; }
        public string ParentName { get; set; }
        public KindOfChange Type { get; set; }
    }

    /// <summary>
    /// Values follow declaration order, so AddressUpdated is 0 and Success, the last member, is 5;
    /// a field of this type that was never set therefore reads AddressUpdated.
    /// </summary>
    public enum CreateOrUpdateFederatedIdentityResult
    {
        AddressUpdated,
        AlreadyExists,
        Created,
        DisplayNameUpdated,
        EmailAddressFound,
        Success,
    }

    public class CredentialsConfiguration
    {
        /// <summary>
        /// This type is the input side of a credential and carries the password and the raw
        /// certificate bytes, while CredentialsConfigurationInfo reports only thumbprint, expiry,
        /// status and user name.
        /// </summary>
        public byte[] CertificateData { get; set; }
        public CredentialType CredentialType { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// ValidForDays is nullable, so giving no value and giving 0 days are different inputs.
        /// </summary>
        public int? ValidForDays { get; set; }
    }

    public class CurrentAvailableCount
    {
        public int CurrentReceive { get; set; }
        public int CurrentSend { get; set; }
    }

    /// <summary>
    /// With explicit values 0 and 1, Disabled is what
    /// VoiceMessageServerDefaultSettings.ServerDefaultVoiceTranscriptionEnabled holds until it is
    /// set.
    /// </summary>
    public enum DefaultVoiceTranscriptionEnabled
    {
        Disabled = 0,
        Enabled = 1,
    }

    /// <summary>
    /// Values are by position, from Device at 0 to the last member at 10, so inserting a member
    /// shifts the number of every member after it.
    /// </summary>
    public enum DeviceConfigType
    {
        Device,
        GenericSipDevice,
        IAD,
        Lorvenia,
        LorveniaOpenApp,
        LorveniaPhone,
        MicrosoftLync,
        Android,
        Desktop,
        PBX,
        Velvodex,
    }

    /// <summary>
    /// Kind of a calendar entry, as the calendar service names them.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// SingleInstance is 0, so a UserEvent whose Type was never set counts as a single
        /// instance.
        /// </summary>
        SingleInstance,
        Occurrence,
        Exception,
        SeriesMaster,
    }

    public class FaxForwardingEntryInfo
    {
        public string Address { get; set; }
        public string Data { get; set; }
        public int FaxForwardingId { get; set; }
        public short Type { get; set; }
        public int UserId { get; set; }
    }

    public class FederationConfigInfo
    {
        public bool Confirmed { get; set; }
        public bool FederationEnabled { get; set; }
        public bool OperatorTenant { get; set; }
        public string TenantDomain { get; set; }
    }

    public class GetAllowedInternalNumberListReturnModel
    {
    }

    public class GroupMemberWebInfo
    {
        public int UserID { get; set; }
        public string Username { get; set; }
        public int GroupID { get; set; }
    }

    public class HotKeyInfo
    {
        public int Command { get; set; }
        public int HotKeyNumber { get; set; }
        public bool HotkeyAlt { get; set; }
        public bool HotkeyCtrl { get; set; }
        public bool HotkeyShift { get; set; }
        public int KeyCode { get; set; }
        public int ScanCode { get; set; }
    }

    public class InternalNumberInfo
    {
        public bool Hide { get; set; }
        public string InternalNumber { get; set; }
        public int InternalNumberId { get; set; }
        public bool IsFaxNumber { get; set; }
        public bool IsGroup { get; set; }
        public int? PrincipalId { get; set; }
        public string PrincipalName { get; set; }
        /// <summary>
        /// PublicNumbers has no initializer and stays null until a list is assigned.
        /// </summary>
        public List<string> PublicNumbers { get; set; }
    }

    public class KeyValuePairInfo
    {
        /// <summary>
        /// Sets PredefinedKey from Key: the client data key of that name, or None.
        /// </summary>
        public void HandlePredefinedKey()
        {
            // Enum.IsDefined with a string matches member names exactly and case-sensitively. Key
            // "SkinName" gives SkinName, while "skinname", "5" or an unknown name give None. The
            // null check comes first because IsDefined throws on a null value. PredefinedKey is a
            // plain property, so it only follows Key when this method is called after Key has been
            // set.
            PredefinedKey = Key != null && Enum.IsDefined(typeof(PredefinedClientDataKey), Key)
                ? (PredefinedClientDataKey)Enum.Parse(typeof(PredefinedClientDataKey), Key)
                : PredefinedClientDataKey.None;
        }

        public string Key { get; set; }
        public PredefinedClientDataKey PredefinedKey { get; set; }
        public int? ValueInt { get; set; }
        public string ValueString { get; set; }
        /// <summary>
        /// Members have implicit values by position, with None at 0. HandlePredefinedKey matches by
        /// name, but any stored or sent number of PredefinedKey changes if members are inserted or
        /// reordered.
        /// </summary>
        public enum PredefinedClientDataKey
        {
            None,
            AcceptCallsWithReturn,
            AlwaysAutoredial,
            AlwaysOnTop,
            AppSharingAllowed,
            AppSharingEnabled,
            AutoredialTimeout,
            CallUserDefinedVideo,
            ChangeLineNumbersAllowed,
            ChangeOwnUserPicture,
            CtiRingingMode,
            DefaultForwardImmediately,
            DefaultForwardImmediatelyDialNumber,
            DefaultForwardImmediatelyToVoicemail,
            DontShowTransferDlg,
            EnableCrmObjects,
            EnableForwardings,
            EnableKnockingSound,
            EnableLocalSettings,
            EnableNumlock,
            EnableSCriptEditor,
            EnableSkinChange,
            EnableSkinEditor,
            EnableUserProfile,
            ExternalRingingLevel,
            ExternalRingingSound,
            ExternalRingingSoundInterval,
            ForwardDelayed,
            ForwardDelayedDialnumber,
            ForwardDelayedTimeout,
            ForwardDelayedToVoicemail,
            ForwardOnBusy,
            ForwardOnBusyDialnumber,
            ForwardOnBusyToVoicemail,
            ImUserDefinedEncryptionAllowed,
            InternalRingingLevel,
            InternalRingingSound,
            InternalRingingSoundInterval,
            MaximizeOnSecondCall,
            MinimizeToTray,
            MinimizeWhenInactive,
            PhoneControl,
            PopupOnCall,
            PopupWhenActive,
            RecordAllCalls,
            RecordedCallsFolder,
            RecordingEnabled,
            ShowInSystray,
            ShowNumberOnSystray,
            SignalGroupNotificationCall,
            SkinName,
            StoreRecordsToSeparateDirectory,
            TemporaryForwardImmediately,
            TemporaryForwardImmediatelyDialNumber,
            TemporaryForwardImmediatelyToVoicemail,
            TransferViaHookon,
            UploadOwnUserPicture,
            UseIMClient,
            UsePhoneHeadset,
            UseVanityNumbers,
            AlwaysFlashIntercom,
            AlwaysOnTopEnabled,
            AttendedTransferConfType,
            AutoAddAllListKeys,
            AutoAnswerEnabled,
            AutoMuteZeroVolumeEnabled,
            AutoRegisterTabs,
            AutoStartRecordingEnabled,
            BlfPollTimer,
            BradTabInitiallyVisible,
            CallForwardingAlwaysActive,
            CallForwardingBusyActive,
            CallTimeoutTimer,
            ConsultationTransfer,
            DisableBackground,
            DisableCallLogRefreshButton,
            DisableHoverEffectForButtons,
            DoNotDisturbFromSwa,
            EnableMainLogoLinkToContactsView,
            EnableMainLogoLinkToMainView,
            EnableMainLogoLinkToPhoneView,
            EnableMainLogoLinkToPreferencesView,
            EnableMainLogoLinkToRecentView,
            EnableParallelIncomingCallAlerting,
            EndOnSecondHangupEnabled,
            FilterExtensionRanges,
            FilterExtensionSpecific,
            FlashGui,
            HideVoiceMail,
            IgnorePresenceFromCc,
            InitialListTab,
            MaxBufferedCalls,
            MaxCallLogs,
            MaxParticipantsInSwConferenceMain,
            MaxParticipantsInSwConferenceNotBridgeManager,
            MotifUiEnabled,
            ReturnVmHotKeyEnabled,
            SavedCallDuration,
            ShowCallInformationInRecentWindow,
            ShowExtension,
            ShowExtensionPopup,
            ShowHuntGroupName,
            ShowMyPhoneInSimpleView,
            ShowPhonesWithoutDefaultLocation,
            ShowPreviousDay,
            ShowTooltipsOnMouseOver,
            ShowUserIdAtTop,
            ShowVoiceMessageIndicator,
            Theme,
            TooltipMode,
            TransferType,
            UseBuiltInResolving,
            UseComboBoxInPhoneView,
            UseLargeFontOnFlashcall,
            UseTiledButtonsInViews,
            UserDndServiceEnabled,
        }
    }

    public class LineKey
    {
        /// <summary>
        /// A key counts as configured when it has a label or an extension, or any of its flags
        /// is set; a key with none of them is the empty default.
        /// </summary>
        public bool IsLineKeyEntryConfigured()
        {
            // Index, LineKeyConfigurationId and WrapUpTimeout are not checked: a key with only
            // WrapUpTimeout = 30 returns false, while IsWrapUpTimeEnabled alone returns true.
            // IsNullOrEmpty treats whitespace as text, so a Label of one space already makes the
            // key configured.
            return !string.IsNullOrEmpty(Label) || !string.IsNullOrEmpty(ExtensionOutgoing) || !string.IsNullOrEmpty(ExtensionsIncoming)
                || IsDefault || Disabled || IsDialNumberHidden || IsWrapUpTimeEnabled || ExtOutByAdmin;
        }

        public bool Disabled { get; set; }
        public bool ExtOutByAdmin { get; set; }
        public string ExtensionOutgoing { get; set; }
        public string ExtensionsIncoming { get; set; }
        public int Index { get; set; }
        public bool IsDefault { get; set; }
        public bool IsDialNumberHidden { get; set; }
        public bool IsWrapUpTimeEnabled { get; set; }
        public string Label { get; set; }
        public int LineKeyConfigurationId { get; set; }
        public int? WrapUpTimeout { get; set; }
    }

    public class LoadContactsResult
    {
        /// <summary>
        /// Contacts is typed as the interface, so it can hold the LoadedContact objects of the
        /// sync. DeltaQuery keeps the DeltaLink and LastSyncAt that the next delta read starts
        /// from.
        /// </summary>
        public List<IContactSyncInfo> Contacts { get; set; }
        public bool FullSync { get; set; }
        public string Source { get; set; }
        public ContactsDelta DeltaQuery { get; set; }
    }

    /// <summary>
    /// Filled by LoadedContact.CreateNumber: NumberType is Home, Business or Mobile, and OrigNumber
    /// is the untrimmed input. SearchNumber keeps only the digits plus a leading plus, so " +12
    /// (34) 56-7 " becomes "+1234567", while "12 +3" becomes "123".
    /// </summary>
    public class LoadedContactNumber
    {
        public string NumberType { get; set; }
        public string SearchNumber { get; set; }
        public string OrigNumber { get; set; }
    }

    public enum LorveniaDeviceAction
    {
        /// <summary>
        /// Values follow declaration order, so DeleteAndReboot is 0 and is the default of this
        /// enum, and None is 1.
        /// </summary>
        DeleteAndReboot,
        None,
        ChangeCredentials,
    }

    public enum LorveniaDeviceInfoFilter
    {
        MacAddress,
        Name,
        PhonNumber,
        UserAllocation,
    }

    public enum LorveniaKeyModule
    {
        /// <summary>
        /// None = 0 is the only member, so it is also the default of any field of this type.
        /// </summary>
        None = 0,
    }

    public class LorveniaProvisioningNotifyInfo
    {
        /// <summary>
        /// EventType is nullable, so a notification can arrive with no event type at all, next to
        /// its plain string members.
        /// </summary>
        public ProvisioningEventType? EventType { get; set; }
        public string SipUserId { get; set; }
        public string SipRegisterCallId { get; set; }
        public string Uri { get; set; }
    }

    public class MailServerConfiguration
    {
        public MailMode MailMode { get; set; }
        /// <summary>
        /// NewSmtpPassword and NewSmtpPasswordSet are separate members; nothing in this type sets
        /// one from the other.
        /// </summary>
        public string NewSmtpPassword { get; set; }
        public bool NewSmtpPasswordSet { get; set; }
        public string SenderAddress { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpServer { get; set; }
        public string SmtpUserName { get; set; }
        public bool SmtpWithTls { get; set; }
        public bool UseSmtpAuthentication { get; set; }
    }

    /// <summary>
    /// None is 6, not 0, so a field of this type that was never set reads EditablePhonebook, and
    /// PersonalPhoneBook is 7.
    /// </summary>
    public enum NameByNumberMatchType
    {
        EditablePhonebook,
        InternalNumberListGroup,
        InternalNumberListUser,
        NameOnExternal,
        NameOnWatched,
        NameOnWatchedFromSubscribed,
        None,
        PersonalPhoneBook,
    }

    public class NameKeyListEntryInfo
    {
        /// <summary>
        /// Unlike HotKeyInfo, the command and hot key members are nullable here, so a name key can
        /// exist without any hot key, and null stays distinct from false or 0.
        /// </summary>
        public int? Command { get; set; }
        public bool DeleteForDial { get; set; }
        public bool DialImmediately { get; set; }
        public string DialNumber { get; set; }
        public bool DirectCall { get; set; }
        public bool? HotkeyAlt { get; set; }
        public bool? HotkeyCtrl { get; set; }
        public bool? HotkeyShift { get; set; }
        public int? IpPbxEntityId { get; set; }
        public QualilifiedEntityType IpPbxEntityType { get; set; }
        public int? IpPbxSelectedNumberId { get; set; }
        public QualilifiedEntityNumberType IpPbxSelectedNumberType { get; set; }
        public int? IpPbxSiteId { get; set; }
        public int? KeyCode { get; set; }
        public string Label { get; set; }
        public int NameKeyListEntryId { get; set; }
        public int NameKeyListId { get; set; }
        public int NameKeyNumber { get; set; }
        public string PluginContactId { get; set; }
        public string PluginId { get; set; }
        public string PluginSelectedNumberId { get; set; }
        public int? ScanCode { get; set; }
        public NamekeyContactDataSource SelectedLabelSource { get; set; }
        public NamekeyContactDataSource SelectedNumberSource { get; set; }
        public string UserBitmap { get; set; }
    }

    /// <summary>
    /// Completed is 0, so SystemConfigurationInfo.OpenVpnServerSetupState reads Completed, not
    /// NotConfigured (2), until it is set.
    /// </summary>
    public enum OpenVpnServerSetupState
    {
        Completed,
        ConfReady,
        NotConfigured,
        ConfigurationUnprovisioned,
        Disabled,
        Provisioned,
    }

    public class PhoneSettingDto
    {
        public DateTime Created { get; set; }
        public int LabelContrastValue { get; set; }
        public int LcdContrastValue { get; set; }
        public int MaxProgKeyCount { get; set; }
        public int OptionLabelContrastValue1 { get; set; }
        public int OptionLabelContrastValue2 { get; set; }
        public int OptionLabelContrastValue3 { get; set; }
        public int OptionLabelContrastValue4 { get; set; }
        /// <summary>
        /// PhoneSettingProgKeys has no initializer and stays null until a list is assigned.
        /// </summary>
        public List<PhoneSettingProgKeyDto> PhoneSettingProgKeys { get; set; }
        public string PhoneType { get; set; }
        public int? RingingToneExternal { get; set; }
        public int? RingingToneInternal { get; set; }
        public int? SelfLabelingFlags { get; set; }
        public DateTime Updated { get; set; }
        public int UserId { get; set; }
        public int? VolumeOfHandsetSpeaker { get; set; }
        public int? VolumeOfHandsfreeMicrophone { get; set; }
        public int? VolumeOfHandsfreeSpeaker { get; set; }
        public int? VolumeOfHeadsetSpeaker { get; set; }
        public int? VolumeOfRingingToneExternal { get; set; }
        public int? VolumeOfRingingToneInternal { get; set; }
    }

    /// <summary>Type of a port bundle (PortBundle.PortBundleType); a Teams trunk is stored as 128.</summary>
    public enum PortBundleType
    {
        Analog,
        BotLinkProfile,
        Iplus,
        Isdn,
        /// <summary>
        /// After an explicit value the count continues from it: Analog to Isdn are 0 to 3 and
        /// MsTeams is 128. Without its own = 5, MsTeamsProfile would be 129. With it, Nat is 6, Sip
        /// 7, SipTrunk 8, AudioCodes 9 and the last member 10, and 4 is unused.
        /// </summary>
        MsTeams = 128,
        MsTeamsProfile = 5,
        Nat,
        Sip,
        SipTrunk,
        AudioCodes,
        VelvodexAccessLink,
    }

    public class ProfileEntry
    {
        public string Key { get; set; }
        public int? ValueInt { get; set; }
        public string ValueString { get; set; }
    }

    public class ProfileInfo
    {
        public int AdminProfileId { get; set; }
        public int CallRightsId { get; set; }
        public int FeatureId { get; set; }
        public int LocationId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>The result of a provisioning task; the backend's result is stored as Succeeded and read as Success.</summary>
    public enum ProvTaskResult
    {
        Success,
        Aborted,
        Cancelled,
        Failed,
        /// <summary>
        /// Succeeded has the same value 0 as Success, so the two compare equal and either name
        /// parses to 0. ProvisioningTaskDto.TaskResult is nullable, so a task without a result is
        /// null rather than 0, which would read as Success.
        /// </summary>
        Succeeded = Success,
    }

    public enum ProvTaskState
    {
        /// <summary>
        /// Cancelled is 0, so the non-nullable ProvisioningTaskDto.TaskState reads Cancelled until
        /// it is set, not New, which is 2.
        /// </summary>
        Cancelled,
        Finished,
        New,
        Aborted,
        NotSent,
        ReadyToCancel,
        Sent,
    }

    public enum ProvTaskType
    {
        DayOne,
        Unassign,
        Activate,
        AssignPublicNumber,
        CreateOrUpdateCustomer,
        Deactivate,
        Deprovision,
        Provision,
        RemovePublicNumber,
    }

    public class ProvisioningTaskDto
    {
        /// <summary>
        /// BackEndTaskId, SentAt, FinishedAt and TaskResult are nullable, so a task that was never
        /// sent or finished leaves them null. The times are DateTimeOffset and keep their offset.
        /// </summary>
        public int? BackEndTaskId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string Description { get; set; }
        public string DisplayResult { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public string History { get; set; }
        public int Id { get; set; }
        public string Item { get; set; }
        public string RequestDocument { get; set; }
        public string ResponseDocment { get; set; }
        public DateTimeOffset? SentAt { get; set; }
        public ProvTaskResult? TaskResult { get; set; }
        public ProvTaskState TaskState { get; set; }
        public ProvTaskType TaskType { get; set; }
    }

    public class PublicNumberProvisioningStatus
    {
        public bool IsTeamsNumber { get; set; }
        public int PublicNumberId { get; set; }
        public int UserId { get; set; }
    }

    public class RestrictedInternalNumberUsageViewEntry
    {
        public string CountryCode { get; set; }
        public string GroupMatch { get; set; }
        public string GroupRangeMatch { get; set; }
        public string LocationMatch { get; set; }
        public string MatchingGroupNumber { get; set; }
        public string MatchingUserNumber { get; set; }
        public string RestrictedEmergencyNumber { get; set; }
        public long RowNumber { get; set; }
        public string UserDirectMatch { get; set; }
        public string UserRangeMatch { get; set; }
    }

    public class RingingSoundInfo
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public int RingingInterval { get; set; }
        public int RingingLevel { get; set; }
        public int RingingSoundSettingNumber { get; set; }
    }

    public class S3Configuration
    {
        public S3Credentials Credentials { get; set; }
        public string ServiceUrl { get; set; }
    }

    public class S3ConfigurationInfo
    {
        /// <summary>
        /// Reports the access key and connection state only; the secret key of S3Credentials is not
        /// part of it.
        /// </summary>
        public string AccessKey { get; set; }
        public S3ConnectionStatus S3ConnectionStatus { get; set; }
        public string ServiceUrl { get; set; }
    }

    public enum Sensitivity
    {
        /// <summary>
        /// Normal is 0, so it is what UserEvent.Sensitivity holds until it is set.
        /// </summary>
        Normal = 0,
        Personal = 1,
        Private = 2,
        Confidential = 3,
    }

    /// <summary>What a service last reported about itself.</summary>
    /// <summary>
    /// The state a local service reports (POST instance/service/telemetry): the service sends
    /// Enabled, LastProcessRun (ISO 8601) and LastProcessStatus.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ServiceTelemetry
    {
        [System.Runtime.Serialization.DataMember] public string ServiceName { get; set; }
        /// <summary>
        /// The wire names come from the DataMember Name values, so Active is read and written as
        /// Enabled and LastStatusMessage as LastProcessStatus. Renaming these C# properties leaves
        /// the contract as it is; changing Name does not.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Enabled")] public bool Active { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "LastProcessStatus")] public string LastStatusMessage { get; set; }
        /// <summary>
        /// LastProcessRun is kept as the string that was sent; nothing here parses it into a date.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public string LastProcessRun { get; set; }
    }

    public enum ShowAs
    {
        /// <summary>
        /// Unknown is -1, while the default of an enum is 0, so UserEvent.ShowAs reads Free, not
        /// Unknown, until it is set.
        /// </summary>
        Unknown = -1,
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OOF = 3,
        WorkingElsewhere = 4,
    }

    public class SignalRelationWebInfo
    {
        public int SigRelID { get; set; }
        public string FromGroupsName { get; set; }
        public string FromUserName { get; set; }
        public int GroupId { get; set; }
        public int SignalToGroupId { get; set; }
        public int SignalToSiteId { get; set; }
        public int SignalToUserId { get; set; }
        public int SiteId { get; set; }
        public string ToGroupsName { get; set; }
        public string ToUserName { get; set; }
        public int UserId { get; set; }
    }

    public class SipUserAgentInfo
    {
        public string CurrentFirmwareVersion { get; set; }
        public bool CheckPromoteMasterBase { get; set; }
    }

    /// <summary>How a vendor's SIP user agent string is read: the pattern and the group of each part.</summary>
    public class SipUserAgentRegExpressionInfo
    {
        public string RegularExpression { get; set; }
        public int VendorPosition { get; set; }
        public int ProductNamePosition { get; set; }
        public int ProductVersionPosition { get; set; }
        public int FirmwareVersionPosition { get; set; }
    }

    public class SyncConfiguration
    {
        public ActionOnRemovedFederationIdentity RemoveVelvodexWareUserOnDeletedFederationIdentity { get; set; }
    }

    public class SystemConfigurationInfo
    {
        public OpenVpnServerSetupState OpenVpnServerSetupState { get; set; }
    }

    public class TabInfo
    {
        public int GroupId { get; set; }
        public int PageNumber { get; set; }
        public int TabNumber { get; set; }
        public string Title { get; set; }
    }

    public class UrlKeyInfo
    {
        public string CommandLine { get; set; }
        public string CurrentDirectory { get; set; }
        public string Label { get; set; }
        public int UrlKeyListEntryId { get; set; }
        public int UrlKeyListId { get; set; }
        public int UrlKeyNumber { get; set; }
        public string UserBitmap { get; set; }
    }

    public class UserClientDataUpdate
    {
        /// <summary>
        /// None of the lists has an initializer, so each stays null until it is assigned.
        /// </summary>
        public List<CallbackOnBusyRequest> CallbackOnBusyRequests { get; set; }
        public UserClientDataUpdateType ContainedClientDataUpdateTypes { get; set; }
        /// <summary>
        /// HotKeyListLength, NameKeyListLength and UrlKeyListLength are separate ints beside their
        /// lists, as TotalNumberOfRingingSounds is beside RingingSounds; nothing here keeps them
        /// equal to the list counts.
        /// </summary>
        public int HotKeyListLength { get; set; }
        public List<HotKeyInfo> HotKeys { get; set; }
        public List<KeyValuePairInfo> KeyValuePairs { get; set; }
        public List<LineKey> LineKeys { get; set; }
        public string ListName { get; set; }
        public List<NameKeyListEntryInfo> NameKeyListEntries { get; set; }
        public int NameKeyListLength { get; set; }
        public List<RingingSoundInfo> RingingSounds { get; set; }
        public List<TabInfo> Tabs { get; set; }
        public int TotalNumberOfRingingSounds { get; set; }
        public int UrlKeyListLength { get; set; }
        public List<UrlKeyInfo> UrlKeys { get; set; }
        public int UserId { get; set; }
        public ReloadContent ReloadContent { get; set; }

        /// <summary>The subscription of the client that made the change; it is not told of it.</summary>
        public Guid? OriginatingSubscription { get; set; }
    }

    public class UserEntryUaCsta
    {
        public int UserID { get; set; }
    }

    public class UserEvent
    {
        /// <summary>
        /// StartDate and EndDate are DateTimeOffset, so comparing two events in different offsets
        /// compares the instants, not the local clock times.
        /// </summary>
        public DateTimeOffset EndDate { get; set; }
        public Sensitivity Sensitivity { get; set; }
        public ShowAs ShowAs { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public string Subject { get; set; }
        public EventType Type { get; set; }
        public string Id { get; set; }
        public bool IsRemovedOrCancelled { get; set; }
        public string SeriesMasterId { get; set; }
    }

    public class UserFederatedAppointmentConfig
    {
        public bool ShowFederatedAppointmentAsAwayText { get; set; }
        public bool ShowMeAwayFromFederatedAppointments { get; set; }
        public int UserId { get; set; }
    }

    public class UserInfo
    {
        public int AdminProfileId { get; set; }
        public int CallAccessProfileId { get; set; }
        public int FeatureProfileId { get; set; }
        public int LocationId { get; set; }
        public bool Locked { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public int UserId { get; set; }
        public string UserPin { get; set; }
    }

    public class UserWebInfo
    {
        public bool Locked { get; set; }
        public string Name { get; set; }
        public int RequiredSecurityLevel { get; set; }
        public string Shortname { get; set; }
        public string UserEmailAddress { get; set; }
        public int UserID { get; set; }
    }

    public class VoiceMessageServerDefaultSettings
    {
        public DefaultVoiceTranscriptionEnabled ServerDefaultVoiceTranscriptionEnabled { get; set; }
    }

    /// <summary>
    /// ErrorTranscriptionFailed is 0, so a field of this type that was never set reads it rather
    /// than None, which is 7.
    /// </summary>
    public enum VoiceMessageTranscriptionState
    {
        ErrorTranscriptionFailed,
        ErrorUploadFailed,
        Ready,
        Requested,
        Disabled,
        Failed,
        Initiated,
        None,
        Pending,
        TranscriptionFailed,
    }

    public class CallParty
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string NumberCanonical { get; set; }
    }

    /// <summary>
    /// The final state of a call in a user's call journal (the values of the data managers'
    /// SPCState).
    /// </summary>
    public enum SPCStateModel : short
    {
        /// <summary>
        /// Backed by short, with values 8 to 14. The default 0 is not a named member, so a field of
        /// this type that was never set holds a value whose ToString is "0".
        /// </summary>
        Missed = 8,
        MissedNotified = 9,
        Success = 10,
        OGLocalClear = 11,
        OGRemoteClear = 12,
        CallForwarded = 13,
        CallForwardedNotified = 14,
    }

    public class S3Credentials
    {
        public string AccessKey { get; set; }
        /// <summary>
        /// JsonEncryptionHelper.EncryptSecretsInObject looks only at top-level string properties
        /// whose name contains "Secret", ignoring case. SecretKey is encrypted when an
        /// S3Credentials itself is passed, not when it sits inside S3Configuration.Credentials.
        /// </summary>
        public string SecretKey { get; set; }
    }

    public class CredentialsConfigurationInfo
    {
        /// <summary>
        /// CertificateExpirationDate is nullable, so a credential can be reported with no expiry
        /// date.
        /// </summary>
        public DateTime? CertificateExpirationDate { get; set; }
        public string CertificateThumbprint { get; set; }
        public CredentialType CredentialType { get; set; }
        public CredentialsStatus CredentialsStatus { get; set; }
        public string Username { get; set; }
    }

    public class FileDataLocationMoveRatio
    {
        public TimeSpan BaseInterval { get; set; }
        public int MaxMovements { get; set; }
    }

    /// <summary>
    /// ItspKeyCode, Mapping and SortOfKey are plain ints with no range check in this type.
    /// </summary>
    public class PhoneSettingProgKeyDto
    {        public int ItspKeyCode { get; set; }        public int Mapping { get; set; }        public int SortOfKey { get; set; }
    }

}
