/*
 * Adds two Newtonsoft.Json helpers over HTTP: ReadAsAsync reads the whole body as a string and
 * deserializes it to T, and PutAsJsonAsync serializes a document into a UTF-8 application/json
 * body and sends it with PUT.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RenviLix.Server.PowerCloud
{
    internal static class HttpExtensions
    {
        public static async Task<T> ReadAsAsync<T>(this HttpContent content)
        {
            var json = await content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static async Task<HttpResponseMessage> PutAsJsonAsync(this HttpClient httpClient, string uri, object document)
        {
            var body = new StringContent(JsonConvert.SerializeObject(document), Encoding.UTF8, "application/json");
            return await httpClient.PutAsync(uri, body);
        }
    }
}
