/*
 * HTTP message handler that passes each request unchanged to the base handler and logs a warning
 * with the URI and reason phrase when the status is not a success.
 */
using SWConfigDataSharedLib.Tracing;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace RenviLix.Server
{
    public class LoggingWebRequestHandler : WebRequestHandler
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Web, typeof(LoggingWebRequestHandler));
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            // Failures are only traced; the response is still returned.
            if (!response.IsSuccessStatusCode)
            {
                ClassTrace.TraceWarning("SendAsync", $"Request '{request.RequestUri}' failed with {response.ReasonPhrase} ");
            }

            return response;
        }
    }
}
