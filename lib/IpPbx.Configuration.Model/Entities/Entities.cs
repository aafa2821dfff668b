using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model.Entities
{
    public class AudioCodesLivePlatformConfiguration
    {
    }

    public enum CredentialType
    {
    }

    public enum DefaultLoginDeviceType
    {
    }

    public enum FederationEndpointType
    {
    }

    public class FirmwareLorvenia
    {
    }

    public enum MailMode
    {
    }

    public class TechnicalContact
    {
    }

    public class VendorPackage
    {
    }

    public enum VoiceTranscriptionEnabled
    {
    }

    public class WebExtensionDto
    {
    }

    public class WebExtensionFullDto
    {
    }
    public class WebExtensionAssignmentsDto
    {
    }

    public enum LorveniaDeviceType
    {
    }

    public enum PhoneKeyFunction
    {
    }

    public enum CredentialsStatus
    {
    }

    public enum ActionOnRemovedFederationIdentity
    {
    }

    public enum PresenceStatusSyncMode
    {
    }

    public enum ProvisioningEventType
    {
    }
}
