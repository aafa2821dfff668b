using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Velvodex.Core.CdsRestClient
{
    /// <summary>
    /// The HTTP handler of the CDS client: it sends the process's Windows credentials when asked
    /// to, which the Windows login of the CDS needs to issue a token.
    /// </summary>
    public class CdsRestApiDefaultHttpClientHandler : HttpClientHandler
    {
        public CdsRestApiDefaultHttpClientHandler(string host, bool useDefaultCredentials, ILogger logger)
        {
            UseDefaultCredentials = useDefaultCredentials;
            logger.LogTrace($"CDS HTTP handler for {host}, default credentials: {useDefaultCredentials}");
        }
    }
}
