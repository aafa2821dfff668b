/*
 * Hosts small test services through WCFHosting on local ports and calls them over HTTP and net.tcp
 * to check routing, authentication and error handling. REST calls carry a bearer token that the
 * static TokenValidator accepts for its user. Device routes go through the static
 * DeviceAuthentication hook. Two SOAP services share one TCP port under their own names. The
 * static hooks are set in the constructor and cleared in Dispose, which xUnit runs around every
 * test, so each test gets its own hosting on two ports.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using IpPbxCDSSharedServiceLib.Services;
using SWConfigDataSharedLib.WCFUtils;
using Xunit;

namespace IpPbxCDSSharedServiceLib.Tests
{
    /// <summary>
    /// The data contract is used both as a JSON body and as a SOAP parameter. Name records what
    /// each service did, and Count lets concurrent calls be told apart.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public int Count { get; set; }
    }

    [ServiceContract]
    public interface IItems
    {
        [OperationContract, WebGet(UriTemplate = "items/{name}", ResponseFormat = WebMessageFormat.Json)]
        Item Get(string name);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "items", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Item Post(Item item);

        /// <summary>
        /// items/newest overlaps items/{name}, and a test expects the literal segment to win.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "items/newest", ResponseFormat = WebMessageFormat.Json)]
        Item Newest();

        /// <summary>
        /// This template begins with a query string; a test calls it both with and without a
        /// leading slash.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "?name={name}", ResponseFormat = WebMessageFormat.Json)]
        Item Find(string name);

        [OperationContract, WebGet(UriTemplate = "faults/{status}", ResponseFormat = WebMessageFormat.Json)]
        Item Fail(string status);
    }

    [ServiceContract]
    public interface IDevice
    {
        [OperationContract, WebInvoke(Method = "PUT", UriTemplate = "{id}/status")]
        void SetStatus(string id, Item item);
    }

    /// <summary>A fault with an HTTP status and a detail, as the services' web faults; its status is unset.</summary>
    public class StatusFault : FaultException<string>
    {
        public StatusFault(string detail) : base(detail) { }

        public HttpStatusCode StatusCode => 0;
    }

    [ServiceContract]
    public interface ICounter
    {
        [OperationContract]
        Item Add(Item item, int count);
    }

    public class ItemService : IItems
    {
        /// <summary>
        /// Appends the identity name taken from the bearer token, so the response shows which user
        /// was authenticated.
        /// </summary>
        public Item Get(string name) => new Item { Name = name + "@" + OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name, Count = 1 };

        /// <summary>
        /// An empty body arrives as null and is answered with "no item".
        /// </summary>
        public Item Post(Item item) => item ?? new Item { Name = "no item" };

        public Item Newest() => new Item { Name = "newest" };

        public Item Find(string name) => new Item { Name = "found " + name };

        /// <summary>Sets the response's status, as the services' exception handling does, and fails with a fault without status.</summary>
        public Item Fail(string status)
        {
            // Any number in the route becomes the response status before the fault is thrown; the
            // host keeps it unless it is 200.
            WebOperationContext.Current.OutgoingResponse.StatusCode = (HttpStatusCode)int.Parse(status);
            throw new StatusFault("failed");
        }
    }

    public class DeviceService : IDevice
    {
        public void SetStatus(string id, Item item) { }
    }

    public class CounterA : ICounter
    {
        /// <summary>
        /// Includes the caller's identity name, which is empty when no access token header was
        /// sent.
        /// </summary>
        public Item Add(Item item, int count) => new Item { Name = "A:" + item.Name + "@" + OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name, Count = item.Count + count };
    }

    public class CounterB : ICounter
    {
        /// <summary>
        /// Leaves out the identity so that its answers differ from CounterA's on the shared port.
        /// </summary>
        public Item Add(Item item, int count) => new Item { Name = "B:" + item.Name, Count = item.Count + count };
    }

    /// <summary>Accepts the tokens Token() makes (a token as password of its user).</summary>
    public class TokenValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            // Any other password throws, and the REST tests expect 401 for it.
            if (password != Token(userName))
                throw new FaultException("bad token");
        }

        /// <summary>
        /// Builds a three-part token: a fixed first part, the user as a base64url JSON payload with
        /// padding cut and + and / replaced, and a fixed last part. Validate compares only whole
        /// strings.
        /// </summary>
        internal static string Token(string user) =>
            "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"unique_name\":\"" + user + "\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
    }

    public class WCFHostingTests : IDisposable
    {
        /// <summary>
        /// Two ports come from TestPorts.Free, one for net.tcp and one for the HTTP services.
        /// </summary>
        private readonly int m_iTcpPort = TestPorts.Free();
        private readonly int m_iHttpPort = TestPorts.Free();
        private readonly WCFHosting m_Hosting;
        private readonly HttpClient m_Http = new HttpClient();

        public WCFHostingTests()
        {
            // The hooks are static and shared by every WCFHosting in the process, so Dispose
            // resets them for the next test.
            WCFHosting.JasonWebTokenValidator = new TokenValidator();
            // A device that is refused with a digest challenge, as the desk phones' authentication answers one without credentials.
            WCFHosting.DeviceAuthentication = (type, certificate) =>
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                WebOperationContext.Current.OutgoingResponse.Headers["WWW-Authenticate"] = "Digest realm=\"test\"";
                return false;
            };
            // The two HTTP services share m_iHttpPort under different paths. The two ICounter
            // services have no port of their own and are reached on the TCP port given to
            // WCFHosting, at Test/ plus the class name.
            var configs = new[]
            {
                new WCFHosting.ServiceBindConfig(typeof(ItemService), typeof(IItems), "test/v1.0", m_iHttpPort, false, WCFHosting.tTcpReceiveTimeout),
                new WCFHosting.ServiceBindConfig(typeof(DeviceService), typeof(IDevice), "test/device", m_iHttpPort, false, WCFHosting.tTcpReceiveTimeout)
                    { AuthentificationType = WCFHosting.AuthentificationType.LorveniaAddressWithPin },
                new WCFHosting.ServiceBindConfig(typeof(CounterA), typeof(ICounter), false, true, false, WCFHosting.tTcpReceiveTimeout),
                new WCFHosting.ServiceBindConfig(typeof(CounterB), typeof(ICounter), false, true, false, WCFHosting.tTcpReceiveTimeout),
            };
            foreach (var config in configs)
                config.MachineName = "127.0.0.1";
            m_Hosting = new WCFHosting(configs, "Test", m_iTcpPort, 0);
            m_Hosting.Start(false);
        }

        public void Dispose()
        {
            // Stopping the host frees its ports before the next test builds a new one.
            m_Hosting.Stop();
            WCFHosting.JasonWebTokenValidator = null;
            WCFHosting.DeviceAuthentication = null;
        }


        private Task<HttpResponseMessage> Get(string route, string token)
        {
            // The route is appended directly, so it must begin with / or ?.
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{m_iHttpPort}/test/v1.0{route}");
            if (token != null)
                request.Headers.Add("Authorization", "Bearer " + token);
            return m_Http.SendAsync(request);
        }

        private Task<HttpResponseMessage> Send(HttpMethod method, string route, string body, string contentType = "application/json")
        {
            // Always sends one user's token, and the route includes the service path, either
            // v1.0/... or device/....
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{m_iHttpPort}/test/{route}") { Content = new StringContent(body, Encoding.UTF8, contentType) };
            request.Headers.Add("Authorization", "Bearer " + TokenValidator.Token("alice"));
            return m_Http.SendAsync(request);
        }

        /// <summary>
        /// Plain net.tcp without security; the address is the name "Test" given to WCFHosting plus
        /// the service class name.
        /// </summary>
        private ICounter Counter(string service) =>
            new ChannelFactory<ICounter>(new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(20) }, $"net.tcp://127.0.0.1:{m_iTcpPort}/Test/{service}").CreateChannel();

        [Fact]
        public async Task RestRouteAndSoapOperationsOfTwoServicesOnOneTcpPortAnswer()
        {
            var rest = await Get("/items/pen", TokenValidator.Token("alice"));
            Assert.Equal(HttpStatusCode.OK, rest.StatusCode);
            Assert.Contains("\"Name\":\"pen@alice\"", await rest.Content.ReadAsStringAsync());

            // Concurrent first calls: the operations were warmed after Open().
            var calls = Enumerable.Range(0, 6).Select(i => Task.Run(() => Counter(i % 2 == 0 ? "CounterA" : "CounterB").Add(new Item { Name = "x", Count = i }, 10))).ToArray();
            var results = await Task.WhenAll(calls);
            Assert.Equal(Enumerable.Range(10, 6), results.Select(r => r.Count));
            // No access token header is sent here, so the identity name after @ is empty.
            Assert.Equal("A:x@", results[0].Name);
            Assert.Equal("B:x", results[1].Name);
        }

        [Fact]
        public async Task RestCallersWithoutOrWithARefusedTokenGet401()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/items/pen", null)).StatusCode);
            // Appending one character makes the token differ from Token(user), so TokenValidator
            // refuses it.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/items/pen", TokenValidator.Token("alice") + "x")).StatusCode);
        }

        [Fact]
        public async Task RestLiteralSegmentIsPreferredToAVariableBeforeIt()
        {
            var rest = await Get("/items/newest", TokenValidator.Token("alice"));
            Assert.Contains("\"Name\":\"newest\"", await rest.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RestTemplateBeginningWithQueryMatchesTheAddressWithAndWithoutSlash()
        {
            foreach (string route in new[] { "?name=pen", "/?name=pen" })
            {
                var rest = await Get(route, TokenValidator.Token("alice"));
                Assert.Contains("\"Name\":\"found pen\"", await rest.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task RestUnknownRouteIs404AndAFaultWithoutStatusHasItsResponseStatusElse400()
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Get("/nothing/here", TokenValidator.Token("alice"))).StatusCode);
            // Fail sets 409 before throwing, and that status is kept. When it sets 200, the fault
            // is sent as 400 with its detail as a JSON string.
            Assert.Equal(HttpStatusCode.Conflict, (await Get("/faults/409", TokenValidator.Token("alice"))).StatusCode);
            var fault = await Get("/faults/200", TokenValidator.Token("alice"));
            Assert.Equal(HttpStatusCode.BadRequest, fault.StatusCode);
            Assert.Equal("\"failed\"", await fault.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RestEmptyBodyIsNoValueAndABodyThatCannotBeReadIs400()
        {
            // An empty POST body reaches Post as null instead of failing.
            Assert.Contains("\"Name\":\"no item\"", await (await Send(HttpMethod.Post, "v1.0/items", "")).Content.ReadAsStringAsync());
            // Cut-off JSON, text that is not JSON, and a string for an int field all give 400,
            // even when the content type is text/plain.
            foreach (string body in new[] { "{\"Name\":", "x", "{\"Count\":\"many\"}" })
                Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "v1.0/items", body, "text/plain")).StatusCode);
        }

        [Fact]
        public async Task DeviceIsChallengedBeforeItsBodyIsRead()
        {
            // An empty body and a broken body both get the digest challenge, so authentication
            // runs before the body is parsed.
            foreach (string body in new[] { "", "{\"Name\":" })
            {
                var rest = await Send(HttpMethod.Put, "device/1/status", body);
                Assert.Equal(HttpStatusCode.Unauthorized, rest.StatusCode);
                Assert.Equal("Digest realm=\"test\"", rest.Headers.WwwAuthenticate.ToString());
            }
        }

        [Fact]
        public void SoapCallerIsAuthenticatedByTheAccessTokenHeader()
        {
            var counter = Counter("CounterA");
            using (new OperationContextScope((IContextChannel)counter))
            {
                // The token travels in the custom SOAP header rather than an HTTP Authorization
                // header, and the host takes the identity name from it.
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace,
                    new SCustomHeaderData { AccessToken = TokenValidator.Token("bob") }));
                Assert.Equal("A:x@bob", counter.Add(new Item { Name = "x" }, 1).Name);
            }
        }
    }
}
