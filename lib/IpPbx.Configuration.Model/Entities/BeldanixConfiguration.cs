using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Entities
{
    /// <summary>
    /// Server name and TLS certificate settings of a BELDANIX configuration (table
    /// BeldanixConfiguration), keyed by ConfigName.
    /// </summary>
    [DataContract]
    public class BeldanixConfiguration
    {
        /// <summary>Name of the configuration of this server.</summary>
        public const string DefaultName = "IpPbxServer";

        [DataMember]
        public string ConfigName { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public BeldanixServerNameMode ServerNameMode { get; set; }

        [DataMember]
        public BeldanixCertificateMode TlsCertificateMode { get; set; }

        [DataMember]
        public string PublicIpAddress { get; set; }

        [DataMember]
        public string LetsEncryptEmail { get; set; }
    }

    /// <summary>Where the server name comes from: the DNS registration or typed in.</summary>
    [DataContract]
    public enum BeldanixServerNameMode
    {
        [EnumMember] None,
        [EnumMember] Dns,
        [EnumMember] HardCoded
    }

    /// <summary>Where the TLS certificate of the server comes from.</summary>
    [DataContract]
    public enum BeldanixCertificateMode
    {
        [EnumMember] None,
        [EnumMember] Manual,
        [EnumMember] LetsEncrypt,
        [EnumMember] Server,
        [EnumMember] Business
    }
}
