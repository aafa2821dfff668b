using System;
using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Parameters
{
    /// <summary>
    /// The base of the parameters a client puts its client data with: the subscription the
    /// client listens on, which then is not told of its own change.
    /// </summary>
    public class PutParameters
    {
        public string OriginatingSubscriptionId { get; set; }

        public Guid? GetOriginatingSubscriptionId()
        {
            return Guid.TryParse(OriginatingSubscriptionId, out var id) ? id : (Guid?)null;
        }
    }

    /// <summary>A password reset asked for by the e-mail address or user principal name of the user.</summary>
    [DataContract]
    public class UserPasswordResetRequestCreate
    {
        [DataMember] public string UserEmailAddress { get; set; }
    }

    [DataContract]
    public class FileSystemConfiguration
    {
        [DataMember] public string Path { get; set; }
    }

    /// <summary>Client settings of a user: key/value pairs of the client data (list Main).</summary>
    [DataContract]
    public class ClientSettingParameters
    {
        [DataMember] public System.Collections.Generic.List<IpPbx.Configuration.Model.Info.KeyValuePairInfo> Settings { get; set; }
    }

    /// <summary>One forwarding of a user: whether it is on, where it goes and, for no answer, after how many seconds.</summary>
    [DataContract]
    public class ForwardingParameters
    {
        [DataMember] public ForwardingKind Kind { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public string Number { get; set; }
        [DataMember] public int? Timeout { get; set; }
    }

    [DataContract]
    public enum ForwardingKind
    {
        [EnumMember] Unconditional,
        [EnumMember] Busy,
        [EnumMember] NoAnswer,
    }

    public class UserFromFederationIdProviderQueryParameters
    {
    }
}
