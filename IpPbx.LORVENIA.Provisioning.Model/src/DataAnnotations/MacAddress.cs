using System;
using System.Linq;

namespace IpPbx.LORVENIA.Provisioning.Model.DataAnnotations;

/// <summary>
/// MAC addresses as devices send them ("MAC001565aabbcc", "00-15-65-AA-BB-CC", ...).
/// </summary>
public static class MacAddress
{
    /// <summary>
    /// Drops "-" and ":" separators and a leading "MAC", and gives the 12 hex digits as
    /// "00:15:65:aa:bb:cc" (letter case kept). False for anything else.
    /// </summary>
    public static bool TryParseFromHexString(string mac, out string normalizedMacAddress)
    {
        normalizedMacAddress = null;
        if (string.IsNullOrEmpty(mac))
        {
            return false;
        }

        var hex = mac.Replace("-", "").Replace(":", "");
        if (hex.StartsWith("MAC", StringComparison.OrdinalIgnoreCase))
        {
            hex = hex.Substring(3);
        }

        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
        {
            return false;
        }

        normalizedMacAddress = string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        return true;
    }
}
