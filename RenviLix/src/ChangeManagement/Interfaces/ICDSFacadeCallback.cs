/*
 * Declares the duplex callback operations through which subscribed clients receive change
 * notifications. Every operation is marked one-way, so under WCF it must return void and the
 * sender gets no reply or fault from the client's handler. Almost every call starts with a
 * TChangeInfo followed by the changed object; the global configuration calls and OnNotifyChanged
 * also carry the names of the changed properties. Because every implementer must provide every
 * member, adding or changing an operation changes the contract that all subscribed clients
 * implement.
 */
namespace RenviLix.ChangeManagement.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using RenviLix.ChangeManagement.Detection.Partials;
    using RenviLix.Server.PhonebookManager;

    /// <summary>
    /// Callback contract of the change subscriptions (ICallbackFacade): the notifications ChangeManager and
    /// UserNotifyQueue send to the subscribed clients, one way each.
    /// </summary>
    public interface ICDSFacadeCallback
    {
        /// <summary>
        /// Carries only the change information and the property names, without a configuration
        /// object, so the receiver has to find out what changed from these alone.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyChanged(TChangeInfo changeInfo, List<string> modifiedProperties);

        /// <summary>
        /// modifiedProperties matches what the global row detectors pass to ChangeManager: the
        /// changed column names of the global configuration row.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyGlobalConfigChanged(TChangeInfo changeInfo, TGlobalConfig config, List<string> modifiedProperties);

        /// <summary>
        /// Same shape as the global configuration call: the config carries the entry id and the
        /// list names the changed media columns.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyGlobalMediaConfigChanged(TChangeInfo changeInfo, TGlobalMediaConfig config, List<string> modifiedProperties);

        [OperationContract(IsOneWay = true)]
        void OnNotifyGlobalFirmwareConfigChanged(TChangeInfo changeInfo, TGlobalFirmware config, List<string> modifiedProperties);

        [OperationContract(IsOneWay = true)]
        void OnNotifyGlobalRecordingConfigChanged(TChangeInfo changeInfo, TRecordingConfig config, List<string> modifiedProperties);

        [OperationContract(IsOneWay = true)]
        void OnNotifyGlobalUserConfigChanged(TChangeInfo changeInfo, TGlobalUserConfig config, List<string> modifiedProperties);

        /// <summary>
        /// Unlike the global calls, the per-user calls have no list of changed columns; the
        /// receiver gets the whole configuration built from the written row.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyUserForwardingChanged(TChangeInfo changeInfo, TForwardingConfig config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserMediaChanged(TChangeInfo changeInfo, TUserMediaConfig config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserSystemPhoneChanged(TChangeInfo changeInfo, TUserSystemPhone config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyMobileIndentificationNumberChanged(TChangeInfo changeInfo, TMobileIdentificationNumber config);

        /// <summary>
        /// Fits the voicemail counter detector, which sends these without any change log entry.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyVoiceMailCounterChanged(TChangeInfo changeInfo, TVoicemailCounter config);

        /// <summary>
        /// Firmware is a different entity type from the TGlobalFirmware sent by
        /// OnNotifyGlobalFirmwareConfigChanged.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnLorveniaFirmwareChanged(TChangeInfo changeInfo, Firmware config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyFeatureChange(TChangeInfo changeInfo, FeatureChanges config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserRemoteInquiryChanged(TChangeInfo changeInfo, TRemoteInquiry config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserStaticChanged(TChangeInfo changeInfo, TUserStatic config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserMeuChanged(TChangeInfo changeInfo, TUserMeuConfig config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserMeuClientChanged(TChangeInfo changeInfo, TUserMeuClientConfig config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserPhoneChanged(TChangeInfo changeInfo, TPhoneUser config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserPhoneClientChanged(TChangeInfo changeInfo, TPhoneUserClient config);

        /// <summary>
        /// Only the certificate's thumbprint is sent, not the certificate itself.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyUserCertificateChanged(TChangeInfo changeInfo, string thumbprint);

        [OperationContract(IsOneWay = true)]
        void OnNotifyGroupChanged(TChangeInfo changeInfo, TGroup config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPortHostEnabledChanged(TChangeInfo changeInfo, TPortHostEnabled config);

        /// <summary>
        /// The payload is a raw byte array with no wrapping type, so its length and layout are up
        /// to the sender and the receiver.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyUserStaticPSKChanged(TChangeInfo changeInfo, byte[] config);

        [OperationContract(IsOneWay = true)]
        void OnSignalRelationChanged(TChangeInfo changeInfo, TSignalRelation config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyCtiChanged(TChangeInfo changeInfo, TCtiSetting config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyInternalNumberChanged(TChangeInfo changeInfo, TInternalNumber config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPublicNumberChanged(TChangeInfo changeInfo, TPublicNumber config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyParallelCallChanged(TChangeInfo changeInfo, TParallelCall config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserNTAccountChanged(TChangeInfo changeInfo, TUserNTAccount config);

        [OperationContract(IsOneWay = true)]
        void OnNotifySubstituteNumberChanged(TChangeInfo changeInfo, TSubstitutedNumber config);

        /// <summary>
        /// One of the two operations without a TChangeInfo: the target is chosen by subscription id
        /// and the port by host name, card id and card port id.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAcitvatePortLed(Guid subscriptionId, string hostname, int cardId, int cardPortId);

        /// <summary>
        /// The three flags travel next to the membership; which side owned it and whether the owner
        /// was deleted are told only through them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyMembershipChanged(TChangeInfo changeInfo, TMembership config, bool groupOwner, bool userOwner, bool ownerDeleted);

        [OperationContract(IsOneWay = true)]
        void OnNotifyLocationEntryChanged(TChangeInfo changeInfo, TLocation config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPublicAccessPrefixChanged(TChangeInfo changeInfo, TPublicAccessPrefix config);

        [OperationContract(IsOneWay = true)]
        void OnServiceSettingChanged(TChangeInfo changeInfo, ServiceSetting config);

        /// <summary>
        /// The quota calls come in three variants, for users, groups and tenants, each with its own
        /// info type.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnUserQuotaInfoChanged(TChangeInfo changeInfo, UserFileQuotaInfo quotaInfo);

        [OperationContract(IsOneWay = true)]
        void OnGroupQuotaInfoChanged(TChangeInfo changeInfo, GroupFileQuotaInfo quotaInfo);

        [OperationContract(IsOneWay = true)]
        void OnTenantQuotaInfoChanged(TChangeInfo changeInfo, TenantFileQuotaInfo quotaInfo);

        [OperationContract(IsOneWay = true)]
        void OnNotifyUserSipCredentialsChanged(TChangeInfo changeInfo, SipCredentials config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyLorveniaDeviceConfigurationChanged(TChangeInfo changeInfo, LorveniaDeviceInfo config);

        [OperationContract(IsOneWay = true)]
        void OnNotifyProvisioningSettingsChanged(TChangeInfo changeInfo, ProvisioningSettings settings);

        [OperationContract(IsOneWay = true)]
        void OnNotifyRemoteConnectorChanged(TChangeInfo changeInfo, TRemoteConnectorConfig config);

        [OperationContract(IsOneWay = true)]
        void OnMessageCountChanged(TChangeInfo changeInfo, TMessageCount config);

        /// <summary>
        /// The event carries a VoiceMessageEventInfo rather than a configuration object.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnVoiceMessageUpdate(TChangeInfo changeInfo, VoiceMessageEventInfo eventInfo);

        [OperationContract(IsOneWay = true)]
        void OnPhoneSettingsUpdate(TChangeInfo changeInfo, PhoneSettingDto phoneSetting);

        [OperationContract(IsOneWay = true)]
        void OnMsTeamsDirectRoutingUserUpdate(TChangeInfo changeInfo, TeamsDirectRoutingUserInfo userInfo);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPhoneBookStatusChanged(TChangeInfo changeInfo, TPBXPhonebookStatusEntry2 status);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPhoneBookUserEmailAddressChanged(TChangeInfo changeInfo, TPBXPhonebookUserEmailAddressData data);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPhoneBookChatUserIdChanged(TChangeInfo changeInfo, TPBXPhonebookUserData data);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPhoneBookRichStatusChanged(TChangeInfo changeInfo, TPBXPhonebookRichStatusEntry status);

        /// <summary>
        /// The reload calls carry only the change information, so the receiver is expected to fetch
        /// the phonebook again itself.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotifyPhoneBookReload(TChangeInfo changeInfo);

        [OperationContract(IsOneWay = true)]
        void OnNotifyPersonalPhoneBookReload(TChangeInfo changeInfo);

        /// <summary>
        /// Journal and client data updates pass an update object rather than a full configuration.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnCallJournalUpdate(TChangeInfo changeInfo, CallJournalUpdate update);

        [OperationContract(IsOneWay = true)]
        void OnUserClientDataUpdate(TChangeInfo changeInfo, UserClientDataUpdate update);

        /// <summary>
        /// The second operation without a TChangeInfo: the device is named by user id and SIP
        /// session id alone.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnLogoffDevice(int userId, string sipUserSessionId);
    }
}
