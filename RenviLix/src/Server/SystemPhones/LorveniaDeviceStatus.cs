/*
 * Serialization contract for status data a phone reports. It holds firmware, model, vendor and IP
 * addresses, using an empty XML namespace and fixed member names.
 */
using System.Runtime.Serialization;

namespace RenviLix.Server.SystemPhones
{
    [DataContract(Namespace = "")]
    public class LorveniaDeviceStatus
    {
        [DataMember(Name = "firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }

        [DataMember(Name = "vendorName")]
        public string VendorName { get; set; }

        /// <summary>
        /// The wire names keep the "IPv4Address" and "IPv6Address" capitals, unlike the camel-case
        /// keys above.
        /// </summary>
        [DataMember(Name = "IPv4Address")]
        public string IPv4Address { get; set; }

        [DataMember(Name = "IPv6Address")]
        public string IPv6Address { get; set; }
    }
}
