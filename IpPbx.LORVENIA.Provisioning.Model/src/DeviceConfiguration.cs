using System.Collections.Generic;
using System.Globalization;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// A device's settings as the host reads them from its database, handed to the plug-in that
/// writes them into the vendor's file format.
/// </summary>
public class DeviceConfiguration
{
    public SipCredentialsConfiguration SipCredentials { get; set; }
    public DeviceInfoConfiguration DeviceInfo { get; set; }
    public GlobalConfiguration GlobalConfiguration { get; set; }
    /// <summary>Handsets and further bases of a DECT system.</summary>
    public ICollection<DeviceConfiguration> LinkedDeviceConfigurations { get; set; } = new List<DeviceConfiguration>();
    public AutoProvisioningConfiguration AutoProvisioning { get; set; }
    public ICollection<FirmwareConfiguration> FirmwareConfigurations { get; set; } = new List<FirmwareConfiguration>();
    public LdapConfiguration LdapConfiguration { get; set; }
    public string LocalWebAccessPassword { get; set; }
    public LanguageAndCultureConfiguration LanguageAndCultureConfiguration { get; set; }
    public UserConfiguration UserConfiguration { get; set; }
    public LabelConfiguration LabelConfiguration { get; set; }
    public SipConfiguration SipConfiguration { get; set; }
    /// <summary>Programmable keys of a desk phone and its key modules.</summary>
    public ICollection<KeyConfiguration> KeyConfigurations { get; set; } = new List<KeyConfiguration>();
}

public class SipCredentialsConfiguration
{
    public string SipUserId { get; set; }
    public string SipPassword { get; set; }
}

public class DeviceInfoConfiguration
{
    public int? DectSystemId { get; set; }
    public string Mac { get; set; }
    public string Ipei { get; set; }
    public string FriendlyName { get; set; }
}

public class GlobalConfiguration
{
    public string ServerAddress { get; set; }
    /// <summary>"udp", "tcp" or "tls".</summary>
    public string TransportMode { get; set; }
}

public class AutoProvisioningConfiguration
{
    public string MasterBaseMacAddress { get; set; }
    public string ProvisioningUrl { get; set; }
}

public class LdapConfiguration
{
    public string LdapServerAddress { get; set; }
    public int LdapPort { get; set; }
    public string LdapBaseDn { get; set; }
    public string LdapUsername { get; set; }
    public string LdapPassword { get; set; }
}

public class LanguageAndCultureConfiguration
{
    public ProvisioningLanguage Language { get; set; }
    public RegionInfo Region { get; set; }
}

public class UserConfiguration
{
    public bool LoggedIn { get; set; }
    public string DisplayName { get; set; }
}

public class LabelConfiguration
{
    public string LabelUnassigned { get; set; }
}

public class SipConfiguration
{
    public bool UseAsSystemPhone { get; set; }
}

/// <summary>
/// One programmable key: its position (KeyModule 0 is the phone itself), function and target.
/// </summary>
public class KeyConfiguration
{
    public int KeyModule { get; set; }
    public int KeyIndex { get; set; }
    public DeviceKeyFunction Function { get; set; }
    public string Number { get; set; }
    public string Label { get; set; }
    public bool IsInternalNumber { get; set; }
}
