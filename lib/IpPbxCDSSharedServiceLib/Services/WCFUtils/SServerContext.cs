using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IpPbxCDSSharedServiceLib.Services.WCFUtils
{
    /// <summary>
    /// What a service operation knows about its caller: the version of the client program, which
    /// the client proxies send in the message header "ClientVersion". Current is null outside a
    /// service operation; ClientVersion is empty when the client sent none.
    /// </summary>
    public class SServerContext
    {
        private SServerContext(string sClientVersion)
        {
            ClientVersion = sClientVersion;
        }

        public string ClientVersion { get; }

        public static SServerContext Current
        {
            get
            {
                OperationContext context = OperationContext.Current;
                if (context == null)
                {
                    return null;
                }
                MessageHeaders headers = context.IncomingMessageHeaders;
                for (int i = 0; i < headers.Count; i++)
                {
                    if (headers[i].Name == "ClientVersion")
                    {
                        return new SServerContext(headers.GetHeader<string>(i));
                    }
                }
                return new SServerContext(string.Empty);
            }
        }
    }
}
