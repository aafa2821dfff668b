using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Entities
{
    /// <summary>
    /// Remote connector settings: endpoints, enable state and the connector certificates.
    /// </summary>
    [DataContract]
    public class RemoteConnectorConfig
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int? AuthenticationEndpointId { get; set; }

        [DataMember]
        public int? AuthenticationFallbackEndpointId { get; set; }

        [DataMember]
        public int? ConnectorEndpointId { get; set; }

        [DataMember]
        public int? ConnectorFallbackEndpointId { get; set; }

        [DataMember]
        public EndPoint AuthenticationEndpoint { get; set; } = new EndPoint();

        [DataMember]
        public EndPoint AuthenticationFallbackEndpoint { get; set; }

        [DataMember]
        public EndPoint ConnectorEndpoint { get; set; } = new EndPoint();

        [DataMember]
        public EndPoint ConnectorFallbackEndpoint { get; set; }

        [DataMember]
        public CertificateMode CertificateMode { get; set; }

        [DataMember]
        public string RootCertificateThumbprint { get; set; }

        [DataMember]
        public string ServerCertificateThumbprint { get; set; }

        [DataMember]
        public string ClientCertificateThumbprint { get; set; }

        [DataMember]
        public bool SystemManagedCertificateSecurity { get; set; }

        [DataMember]
        public bool CreateClientCertificatesAutomatically { get; set; }

        /// <summary>
        /// The password of the connector certificates, encrypted with the certificate whose
        /// thumbprint is EncThumbprint; never sent to clients.
        /// </summary>
        public byte[] SystemManagedCertificateSecurityKey { get; set; }

        public string EncThumbprint { get; set; }

        /// <summary>The host names of the configured endpoints: the names the server certificate must carry.</summary>
        public List<string> GetFqdnList() =>
            new[] { AuthenticationEndpoint, AuthenticationFallbackEndpoint, ConnectorEndpoint, ConnectorFallbackEndpoint }
                .Where(e => !string.IsNullOrEmpty(e?.Host)).Select(e => e.Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Host and port of a remote connector endpoint.</summary>
    [DataContract]
    public class EndPoint
    {
        [DataMember]
        public int EndPointId { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public int Port { get; set; }
    }

    /// <summary>How the remote connector certificates are made.</summary>
    [DataContract]
    public enum CertificateMode
    {
        [EnumMember] None,
        [EnumMember] V124,
        [EnumMember] Auto,
        [EnumMember] Generated
    }
}
