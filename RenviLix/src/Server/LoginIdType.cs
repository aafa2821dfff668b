using System.Runtime.Serialization;

namespace IpPbx.Model.Info
{
    /// <summary>
    /// What a one-time login id (LoginIDManager) is handed out for: a SIP registration of a client,
    /// or a CSTA (call control) login. Part of the SOAP contracts (IIppbxServerFacade,
    /// IPhoneClientFacade), so the names are the wire values.
    /// </summary>
    [DataContract]
    public enum LoginIdType
    {
        [EnumMember] Sip = 0,
        [EnumMember] CstaLogin = 1,
    }
}
