/*
 * Holds the vendor, phone type, version and MAC address values, each set once through the
 * constructor.
 */
namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    public class UserAgentData
    {
        /// <summary>
        /// Values are stored as given without any checks.
        /// </summary>
        public UserAgentData(string vendor, string phoneType, string version, string macAddress)
        {
            Vendor = vendor;
            PhoneType = phoneType;
            Version = version;
            MacAddress = macAddress;
        }

        public string Vendor { get; private set; }
        public string PhoneType { get; private set; }
        public string Version { get; private set; }
        public string MacAddress { get; private set; }
    }
}
