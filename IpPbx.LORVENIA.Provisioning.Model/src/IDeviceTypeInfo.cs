using System.Collections.Generic;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The device catalogue of a vendor plug-in and the parsing of its devices' SIP user agents.
/// </summary>
public interface IDeviceTypeInfo
{
    ICollection<VendorDeviceInfo> GetSupportedDeviceInfos();

    string GetMacAddressFromSipUserAgentString(string userAgent);

    bool TryParseSipUserAgentString(string userAgent, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId);

    bool IsVendorMacAddress(string macAddress, out bool supportsOpenVpn);
}
