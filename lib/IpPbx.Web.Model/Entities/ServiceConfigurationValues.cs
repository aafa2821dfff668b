/*
 * Two kinds of service setting that share an access level. The numeric kind has a value and a
 * default that may both be null. The string kind has a default, an initial value and an encryption
 * flag.
 */
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Web.Model.Entities
{
    public class NumericServiceConfigurationValue
    {
        public SettingAccessLevel AccessLevel { get; set; }
        public int? DefaultValue { get; set; }
        public int? Value { get; set; }
    }

    public class StringServiceConfigurationValue
    {
        public SettingAccessLevel AccessLevel { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Encrypt only marks the setting; this class does no encryption itself.
        /// </summary>
        public bool Encrypt { get; set; }
        public string InitialValue { get; set; }
    }
}
