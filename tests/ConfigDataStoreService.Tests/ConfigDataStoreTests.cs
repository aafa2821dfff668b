using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SWConfigDataSharedLib.Config;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>The service started in-process on free ports (REST over HTTP) against a fresh SQLite database.</summary>
    public class RunningService : IDisposable
    {
        private readonly ConfigDataStore m_Service = new ConfigDataStore();

        public RunningService()
        {
            string directory = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            m_Service.StartServices(new SDBConnection("Data Source=" + Path.Combine(directory, "config.db")), FreePort(), HttpPort, FreePort(), FreePort(), true);
        }

        public int HttpPort { get; } = FreePort();

        public void Dispose()
        {
            m_Service.StopServices();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class ConfigDataStoreTests : IClassFixture<RunningService>
    {
        private readonly RunningService m_Service;
        private readonly HttpClient m_Http = new HttpClient();

        public ConfigDataStoreTests(RunningService service)
        {
            m_Service = service;
        }

        private string Url(string route) => $"http://127.0.0.1:{m_Service.HttpPort}/ippbx/client/v1.0/{route}";

        private Task<HttpResponseMessage> Login(string password) =>
            m_Http.PostAsync(Url("login/acquiretoken"), new StringContent("{\"UserName\":\"admin\",\"Password\":\"" + password + "\"}", Encoding.UTF8, "application/json"));

        [Fact]
        public async Task LoginGivesATokenThatReadsTheUser()
        {
            var login = await Login("admin");
            string body = await login.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            string token = body.Split(new[] { "\"AccessToken\":\"" }, StringSplitOptions.None)[1].Split('"')[0];

            var request = new HttpRequestMessage(HttpMethod.Get, Url("user/1"));
            request.Headers.Add("Authorization", "Bearer " + token);
            var user = await m_Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, user.StatusCode);
            Assert.Contains("\"Login\":\"admin\"", await user.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task WrongPasswordIsAnsweredWithTheFaultsStatus()
        {
            var login = await Login("wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            Assert.Contains("InvalidCredentials", await login.Content.ReadAsStringAsync());
        }
    }
}
