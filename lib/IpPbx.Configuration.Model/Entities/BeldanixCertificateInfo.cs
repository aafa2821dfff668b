/*
 * Describes a certificate: its identity, the certificate store holding it and its expiry, together
 * with the installation state it has per service. ConfigName ties it to a BeldanixConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace IpPbx.Configuration.Model.Entities
{
    /// <summary>
    /// The BELDANIX certificate and, per service (key: service name), whether it is installed
    /// there.
    /// </summary>
    [DataContract]
    public class BeldanixCertificateInfo
    {
        /// <summary>
        /// Defaults to BeldanixConfiguration.DefaultName, so an info built without a name refers to
        /// this server's own configuration.
        /// </summary>
        [DataMember]
        public string ConfigName { get; set; } = BeldanixConfiguration.DefaultName;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ThumbPrint { get; set; }

        [DataMember]
        public string Issuer { get; set; }

        /// <summary>
        /// Together with StoreLocation, names the X509 store the certificate sits in.
        /// </summary>
        [DataMember]
        public StoreName StoreName { get; set; }

        [DataMember]
        public StoreLocation StoreLocation { get; set; }

        [DataMember]
        public DateTimeOffset ValidUntil { get; set; }

        /// <summary>
        /// Starts empty rather than null; a service with no entry has no recorded state.
        /// </summary>
        [DataMember]
        public Dictionary<string, InstallationState> InstallationStates { get; set; } = new Dictionary<string, InstallationState>();
    }

    /// <summary>Whether a certificate is installed for a service.</summary>
    [DataContract]
    public enum InstallationState
    {
        /// <summary>
        /// First member, value 0, so a state never set reads as Unknown.
        /// </summary>
        [EnumMember] Unknown,
        [EnumMember] NotInstalled,
        [EnumMember] Failed,
        [EnumMember] Installed
    }
}
