namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System.Runtime.CompilerServices;
    using System.Web;

    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Represents information provided in UserAgent string
    /// </summary>
    public class UserAgentData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserAgentData" /> class.
        /// </summary>
        /// <param name="vendor">The vendor.</param>
        /// <param name="phoneType">Type of the phone.</param>
        /// <param name="version">The version.</param>
        /// <param name="macAddress">The mac address.</param>
        public UserAgentData(string vendor, string phoneType, string version, string macAddress)
        {
            // Values are stored as given; no parsing or validation happens here.
            this.Vendor = vendor;
            this.PhoneType = phoneType;
            this.Version = version;
            this.MacAddress = macAddress;
        }

        /// <summary>
        /// Gets the vendor.
        /// </summary>
        /// <value>
        /// The vendor.
        /// </value>
        public string Vendor { get; private set; }

        /// <summary>
        /// Gets the type of the phone.
        /// </summary>
        /// <value>
        /// The type of the phone.
        /// </value>
        public string PhoneType { get; private set; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version { get; private set; }

        /// <summary>
        /// Gets the mac address.
        /// </summary>
        /// <value>
        /// The mac address.
        /// </value>
        public string MacAddress { get; private set; }
    }
}
