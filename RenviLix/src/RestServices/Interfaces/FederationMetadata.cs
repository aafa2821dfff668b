using System;
using System.Runtime.Serialization;
using Microsoft.IdentityModel.Tokens;

namespace RenviLix.RestServices.Interfaces
{
    /// <summary>
    /// What a relying service needs to validate the tokens this service issues: the current
    /// validation key and, when the service signs with monthly keys, those of the last and the next
    /// month. Served by ILoginService.GetFederationMetadata and pushed to the push-notification
    /// subscribers when the STS certificate changes.
    /// </summary>
    [DataContract]
    public class FederationMetadata
    {
        [DataMember]
        public DateTime InfoDateTime { get; set; }

        [DataMember]
        public JsonWebKey ValidationKey { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public JsonWebKey LastMonthValidationKey { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public JsonWebKey NextMonthValidationKey { get; set; }
    }
}
