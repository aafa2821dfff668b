using System.Runtime.Serialization;

namespace RenviLix.Transport.FaxServer
{
    /// <summary>What a fax server reports about itself when it registers.</summary>
    [DataContract]
    public class TFaxServerInfo
    {
    }
}
