using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IpPbx.Configuration.Model.DataAnnotations
{
    /// <summary>
    /// How a device address was written: hex digits only, or in groups of two separated by colons
    /// or hyphens.
    /// </summary>
    public enum DeviceAddressFormat
    {
        Invalid,
        Plain,
        Colon,
        Hyphen,
    }

    /// <summary>
    /// A MAC address. Devices are identified by a hardware id: the address, or "MAC" followed by
    /// the twelve hex digits; the address itself is kept as "AA:BB:CC:DD:EE:FF".
    /// </summary>
    public class MacAddressAttribute : ValidationAttribute
    {
        private const string HardwareIdPrefix = "MAC";

        public override bool IsValid(object value)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text) || Parse(text, 12, out _) != null;
        }

        public static bool TryGetMacAddressFromHardwareId(string hardwareId, out string macAddress)
        {
            macAddress = null;
            if (hardwareId == null)
            {
                return false;
            }
            // The address itself is a hardware id too (UserLorveniaDevice.HardwareId).
            var digits = Parse(hardwareId.StartsWith(HardwareIdPrefix, StringComparison.OrdinalIgnoreCase) ? hardwareId.Substring(HardwareIdPrefix.Length) : hardwareId, 12, out _);
            if (digits == null)
            {
                return false;
            }
            macAddress = Group(digits);
            return true;
        }

        /// <summary>The hardware id of a MAC address ("MAC" and its twelve hex digits); null for no MAC address.</summary>
        public static string FromMacAddressToHardwareId(string macAddress)
        {
            var digits = Parse(macAddress, 12, out _);
            return digits == null ? null : HardwareIdPrefix + digits;
        }

        /// <summary>
        /// The MAC address of a device's SIP user id: its user part ("sip:" and "@domain" aside)
        /// is the device's hardware id.
        /// </summary>
        public static bool TryGetMacAddressFromSipUserId(string sipUserId, out string macAddress)
        {
            var user = sipUserId?.Trim() ?? string.Empty;
            if (user.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                user = user.Substring(4);
            }
            var at = user.IndexOf('@');
            return TryGetMacAddressFromHardwareId(at >= 0 ? user.Substring(0, at) : user, out macAddress);
        }

        /// <summary>
        /// The address as "AA:BB:CC:DD:EE:FF", and the form it was written in; an address that is
        /// no MAC address comes back unchanged with DeviceAddressFormat.Invalid.
        /// </summary>
        public static string NormalizeMac(string mac, out DeviceAddressFormat format)
        {
            var digits = Parse(mac, 12, out format);
            return digits == null ? mac : Group(digits);
        }

        private static string Group(string digits)
        {
            return string.Join(":", Enumerable.Range(0, digits.Length / 2).Select(i => digits.Substring(i * 2, 2)));
        }

        /// <summary>
        /// The upper-case hex digits of an address of the given length, written plain or in
        /// colon- or hyphen-separated pairs; null for anything else.
        /// </summary>
        internal static string Parse(string text, int length, out DeviceAddressFormat format)
        {
            format = DeviceAddressFormat.Invalid;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            text = text.Trim();
            var candidate = DeviceAddressFormat.Plain;
            if (text.Contains(':'))
            {
                candidate = DeviceAddressFormat.Colon;
            }
            else if (text.Contains('-'))
            {
                candidate = DeviceAddressFormat.Hyphen;
            }
            if (candidate != DeviceAddressFormat.Plain)
            {
                var separator = candidate == DeviceAddressFormat.Colon ? ':' : '-';
                var parts = text.Split(separator);
                if (parts.Length != length / 2 || parts.Any(p => p.Length != 2))
                {
                    return null;
                }
                text = string.Concat(parts);
            }
            if (text.Length != length || !text.All(Uri.IsHexDigit))
            {
                return null;
            }
            format = candidate;
            return text.ToUpperInvariant();
        }
    }

    /// <summary>
    /// The IPEI of a DECT handset: ten hex digits. Its hardware id is the IPEI, or "IPEI" followed by it.
    /// </summary>
    public class IpeiAttribute : ValidationAttribute
    {
        private const string HardwareIdPrefix = "IPEI";

        public override bool IsValid(object value)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text) || MacAddressAttribute.Parse(text, 10, out _) != null;
        }

        public static bool TryGetIpeiFromHardwareId(string hardwareId, out string ipei)
        {
            ipei = null;
            if (hardwareId == null)
            {
                return false;
            }
            ipei = MacAddressAttribute.Parse(hardwareId.StartsWith(HardwareIdPrefix, StringComparison.OrdinalIgnoreCase) ? hardwareId.Substring(HardwareIdPrefix.Length) : hardwareId, 10, out _);
            return ipei != null;
        }

        /// <summary>
        /// The IPEI as its ten upper-case hex digits, and the form it was written in; a text that
        /// is no IPEI comes back unchanged with DeviceAddressFormat.Invalid.
        /// </summary>
        public static string NormalizeIpei(string ipei, out DeviceAddressFormat format)
        {
            return MacAddressAttribute.Parse(ipei, 10, out format) ?? ipei;
        }
    }
}
