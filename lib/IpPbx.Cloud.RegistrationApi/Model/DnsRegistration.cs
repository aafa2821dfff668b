using System.Runtime.Serialization;

namespace IpPbx.Cloud.RegistrationApi.Model
{
    /// <summary>A name registered in the vendor's DNS service and the address it points to.</summary>
    [DataContract]
    public class DnsRegistration
    {
        [DataMember]
        public string Servername { get; set; }

        [DataMember]
        public string PublicIpAddress { get; set; }
    }
}
