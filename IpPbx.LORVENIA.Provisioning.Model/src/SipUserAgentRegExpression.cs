using System;
using System.Text.RegularExpressions;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// A vendor's pattern for SIP user agents, with the numbers of the groups that hold the vendor,
/// the product and its versions (0 when the pattern has no such group). The host stores it with
/// the device.
/// </summary>
public class SipUserAgentRegExpression
{
    public string RegularExpression { get; set; }
    public int VendorPosition { get; set; }
    public int ProductNamePosition { get; set; }
    public int ProductVersionPosition { get; set; }
    public int FirmwareVersionPosition { get; set; }

    /// <summary>
    /// True when the user agent matches and its vendor group equals vendor (ignoring case); the
    /// product group is then the device type id.
    /// </summary>
    public bool TryParseSipUserAgentStringAndCheckVendor(string userAgent, string vendor, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId)
    {
        sipUserAgentRegExpression = null;
        deviceTypeId = null;
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            return false;
        }

        var match = Regex.Match(userAgent, RegularExpression, RegexOptions.IgnoreCase);
        if (!match.Success || !match.Groups[VendorPosition].Value.Equals(vendor, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        sipUserAgentRegExpression = this;
        deviceTypeId = match.Groups[ProductNamePosition].Value;
        return true;
    }
}
