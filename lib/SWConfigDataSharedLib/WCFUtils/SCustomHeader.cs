using System.Runtime.Serialization;
using System.ServiceModel.Channels;

namespace SWConfigDataSharedLib.WCFUtils
{
    /// <summary>Data of the product's custom SOAP header: the access token of the caller.</summary>
    [DataContract(Namespace = SCustomHeader.HeaderNamespace)]
    public class SCustomHeaderData
    {
        [DataMember]
        public string AccessToken { get; set; }
    }

    /// <summary>Reads and writes the product's custom SOAP header on WCF messages.</summary>
    public static class SCustomHeader
    {
        public const string HeaderName = "SCustomHeader";
        public const string HeaderNamespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.WCFUtils";

        /// <summary>The header of the message, or null where it has none.</summary>
        public static SCustomHeaderData ReadHeader(Message message)
        {
            int index = message?.Headers.FindHeader(HeaderName, HeaderNamespace) ?? -1;
            return index < 0 ? null : message.Headers.GetHeader<SCustomHeaderData>(index);
        }

        public static void WriteHeader(Message message, SCustomHeaderData data)
        {
            message.Headers.Add(MessageHeader.CreateHeader(HeaderName, HeaderNamespace, data));
        }
    }
}
