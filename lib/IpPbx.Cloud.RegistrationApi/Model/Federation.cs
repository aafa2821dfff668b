using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IpPbx.Cloud.RegistrationApi.Model.Model.Federation
{
    /// <summary>
    /// The federation settings of a tenant at the registration service, and the instances it
    /// is connected with.
    /// </summary>
    [DataContract]
    public class FederationConfig
    {
        [DataMember]
        public bool Confirmed { get; set; }

        [DataMember]
        public bool FederationEnabled { get; set; }

        [DataMember]
        public bool OperatorTenant { get; set; }

        [DataMember]
        public string TenantDomain { get; set; }

        [DataMember]
        public string VelvodexRpsAddress { get; set; }

        [DataMember]
        public string VelvodexCentralizedServicesAddress { get; set; }

        [DataMember]
        public List<ConnectedInstance> ConnectedInstances { get; set; }
    }

    /// <summary>A connected site's instance id, signed with its client certificate.</summary>
    [DataContract]
    public class ConnectedInstance
    {
        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public byte[] Signature { get; set; }
    }
}
