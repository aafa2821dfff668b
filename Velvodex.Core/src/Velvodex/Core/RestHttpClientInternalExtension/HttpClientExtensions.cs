using System.Net.Http;
using System.Threading.Tasks;

namespace Velvodex.Core.RestHttpClientInternalExtension
{
    internal static class HttpClientExtensions
    {
        /// <summary>
        /// HttpClient of .NET Framework has no PATCH shortcut.
        /// </summary>
        public static Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content) =>
            client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content });
    }
}
