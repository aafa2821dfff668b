// Stand-in for the old Microsoft Graph request core (BaseClient, BaseRequest, IAuthenticationProvider,
// HeaderOption, ServiceException, Duration), which the served Graph packages no longer have: only the
// members that 008 Velvodex and 018 RenviLix UserSync call. Requests go out over HttpClient with a
// Newtonsoft.Json body; a reply that is not a success raises a ServiceException, as the callers expect.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public interface IBaseClient
    {
        string BaseUrl { get; }

        IAuthenticationProvider AuthenticationProvider { get; }
    }

    public class BaseClient : IBaseClient
    {
        public BaseClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl?.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; }

        public IAuthenticationProvider AuthenticationProvider { get; }
    }

    /// <summary>
    /// Only GET and POST exist here; the library's enum also has PATCH, PUT and DELETE.
    /// </summary>
    public enum HttpMethods
    {
        GET,
        POST
    }

    public class Option
    {
        public Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value) : base(name, value)
        {
        }
    }

    public class BaseRequest
    {
        /// <summary>
        /// One HttpClient sends every request made through this class. The library's request sends
        /// through the client's HTTP provider and its handler pipeline.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public BaseRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options = null)
        {
            RequestUrl = requestUrl;
            Client = client;
            // Only header options are kept. Other options, such as query options, are dropped,
            // whereas the library's request appends them to the request URL.
            foreach (Option option in options ?? new Option[0])
            {
                if (option is HeaderOption header)
                    Headers.Add(header);
            }
        }

        public string RequestUrl { get; }

        public IBaseClient Client { get; }

        public HttpMethods Method { get; set; } = HttpMethods.GET;

        public string ContentType { get; set; }

        public IList<HeaderOption> Headers { get; } = new List<HeaderOption>();

        public async Task<HttpResponseMessage> SendRequestAsync(object serializableObject, CancellationToken cancellationToken, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var request = new HttpRequestMessage(new HttpMethod(Method.ToString()), RequestUrl);
            foreach (HeaderOption header in Headers)
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            if (serializableObject != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(serializableObject), Encoding.UTF8, ContentType ?? "application/json");

            if (Client?.AuthenticationProvider != null)
                await Client.AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);

            HttpResponseMessage response = await HttpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new ServiceException(response.StatusCode, body);
            }
            return response;
        }
    }

    public class ServiceException : Exception
    {
        public ServiceException(HttpStatusCode statusCode, string rawResponseBody)
            : base($"Graph request failed with {(int)statusCode} {statusCode}")
        {
            StatusCode = statusCode;
            RawResponseBody = rawResponseBody;
        }

        public HttpStatusCode StatusCode { get; }

        public string RawResponseBody { get; }

        /// <summary>The error reported by the service: the status and the reply body.</summary>
        public string Error => $"{StatusCode}: {RawResponseBody}";
    }

    /// <summary>A time span written as an ISO 8601 duration ("PT5M"), as Graph expects.</summary>
    [JsonConverter(typeof(DurationConverter))]
    public class Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; }

        public override string ToString() => XmlConvert.ToString(TimeSpan);

        private class DurationConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(Duration);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value == null ? null : new Duration(XmlConvert.ToTimeSpan((string)reader.Value));

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue(value.ToString());
        }
    }
}
