using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.RedirectProvisioningService
{
    // The requests and answers of the redirect provisioning service of a phone vendor: the
    // service tells a factory-new phone, by its MAC address, where its provisioning server is.

    [DataContract]
    public class Device
    {
        [DataMember] public string MacAddress { get; set; }
        [DataMember] public string VendorId { get; set; }
        [DataMember] public string TypeId { get; set; }
    }

    /// <summary>Devices to register under a client of the service, pointing at a provisioning URL.</summary>
    [DataContract]
    public class DevicesRegistrationInfo
    {
        public DevicesRegistrationInfo(string clientId, string provisioningUrl, IEnumerable<Device> devices)
        {
            ClientId = clientId;
            ProvisioningUrl = provisioningUrl;
            Devices = devices?.ToList() ?? new List<Device>();
        }

        [DataMember] public string ClientId { get; set; }
        [DataMember] public string ProvisioningUrl { get; set; }
        [DataMember] public List<Device> Devices { get; set; }

        public IEnumerable<string> GetMacAddresses()
        {
            return Devices.Select(x => x.MacAddress);
        }
    }

    [DataContract]
    public class DeviceRegistrationResponse
    {
        [DataMember] public bool IsSuccessful { get; set; }
        [DataMember] public string Details { get; set; }
        [DataMember] public bool DeviceWasRegistered { get; set; }

        public override string ToString()
        {
            return $"IsSuccessful: {IsSuccessful}, DeviceWasRegistered: {DeviceWasRegistered}, Details: {Details}";
        }
    }

    [DataContract]
    public class DeviceStatusResponse
    {
        [DataMember] public bool IsSuccessful { get; set; }
        [DataMember] public string Details { get; set; }
        [DataMember] public bool? DeviceRegistered { get; set; }
        [DataMember] public string RegisteredUrl { get; set; }

        public override string ToString()
        {
            return $"IsSuccessful: {IsSuccessful}, DeviceRegistered: {DeviceRegistered}, RegisteredUrl: {RegisteredUrl}, Details: {Details}";
        }
    }
}
