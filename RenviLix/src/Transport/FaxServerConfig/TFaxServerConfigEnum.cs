using System.Runtime.Serialization;

namespace RenviLix.Transport.FaxServerConfig
{
    /// <summary>The settings of the fax servers, one entry per server.</summary>
    [DataContract]
    public class TFaxServerConfigEnum : TEnum
    {
        [DataContract]
        public class TFaxServerConfigEntry
        {
        }
    }
}
