using System.Runtime.Serialization;

namespace SWConfigDataSharedLib.Security
{
    /// <summary>Header parameter of the fax server's SOAP operations.</summary>
    [DataContract]
    public class IpPbxFaxSoapHeader
    {
    }
}
