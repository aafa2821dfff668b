using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model.Info
{
    public class CallIntrusionInfo
    {
    }

    public class CallJournalUpdate
    {
    }

    public class CallbackOnBusyRequest
    {
    }

    public class CallbackOnBusyRequestWebDto
    {
    }

    public class ChangeInfo
    {
    }

    public enum CreateOrUpdateFederatedIdentityResult
    {
    }

    public class CredentialsConfiguration
    {
    }

    public class CurrentAvailableCount
    {
    }

    public enum DefaultVoiceTranscriptionEnabled
    {
    }

    public class DeleteLorveniaDeviceResult
    {
    }

    public enum DeviceConfigType
    {
    }

    public enum EventType
    {
    }

    public class FaxForwardingEntryInfo
    {
    }

    public class FederationConfigInfo
    {
    }

    public class FederationEndpointConfiguration
    {
    }

    public class FileDataLocationConfiguration
    {
    }

    public class GetAllowedInternalNumberListReturnModel
    {
    }

    public class GroupMemberWebInfo
    {
    }

    public class HotKeyInfo
    {
    }

    public class InternalNumberInfo
    {
    }

    public class KeyValuePairInfo
    {
        public enum PredefinedClientDataKey
        {
        }
    }

    public class LineKey
    {
    }

    public class LoadContactsResult
    {
    }

    public class LoadedContactNumber
    {
    }

    public enum LorveniaDeviceAction
    {
    }

    public enum LorveniaDeviceInfoFilter
    {
    }

    public enum LorveniaKeyModule
    {
    }

    public class LorveniaProvisioningNotifyInfo
    {
    }

    public class MailServerConfiguration
    {
    }

    public enum NameByNumberMatchType
    {
    }

    public class NameKeyListEntryInfo
    {
    }

    public enum OpenVpnServerSetupState
    {
    }

    public class PersonalContactResult
    {
    }

    public class PhoneSettingDto
    {
    }

    public enum PortBundleType
    {
    }

    public class ProfileEntry
    {
    }

    public class ProfileInfo
    {
    }

    public enum ProvTaskResult
    {
    }

    public enum ProvTaskState
    {
    }

    public enum ProvTaskType
    {
    }

    public class ProvisioningTaskDto
    {
    }

    public enum PublicNumberProvisioningStatus
    {
    }

    public class RestrictedInternalNumberUsageViewEntry
    {
    }

    public class RingingSoundInfo
    {
    }

    public class S3Configuration
    {
    }

    public class S3ConfigurationInfo
    {
    }

    public enum Sensitivity
    {
    }

    public class ServiceTelemetry
    {
    }

    public enum ShowAs
    {
    }

    public class SignalRelationWebInfo
    {
    }

    public class SipUserAgentInfo
    {
    }

    public class SipUserAgentRegExpressionInfo
    {
    }

    public class SyncConfiguration
    {
    }

    public class SystemConfigurationInfo
    {
    }

    public class TabInfo
    {
    }

    public class UrlKeyInfo
    {
    }

    public class UserClientDataUpdate
    {
    }

    public class UserEntryUaCsta
    {
    }

    public class UserEvent
    {
    }

    public class UserFederatedAppointmentConfig
    {
    }

    public class UserInfo
    {
    }

    public class UserWebInfo
    {
    }

    public class VoiceMessageServerDefaultSettings
    {
    }

    public enum VoiceMessageTranscriptionState
    {
    }

    public class CallJournal
    {
    }

    public class CallParty
    {
    }

    public class SPCStateModel
    {
    }
}
