// Stand-in for the Microsoft sign-in service (Azure AD): a token endpoint over TLS on 127.0.0.1 that
// issues an access token to the configured client for the configured user name and password
// (resource owner password grant), or to the configured client itself with its client secret or a
// client assertion signed with its certificate (client credentials grant), and refuses anything else.
// Its authority has the shape https://127.0.0.1:<port>/tfp/<tenant>/<policy>, for which the identity
// client asks no cloud host for instance discovery, or that of an OpenID Connect authority
// (https://127.0.0.1:<port>/<tenant>/v2.0, whose metadata document it serves). Only tokens issued here
// open the Graph stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MsGraphService
{
    public class SignInService : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string clientId;
        private readonly string userName;
        private readonly string password;
        private readonly string clientSecret;
        private readonly X509Certificate2 clientCertificate;
        private readonly ConcurrentDictionary<string, string> issuedTokens = new ConcurrentDictionary<string, string>();

        public SignInService(int port, X509Certificate2 certificate, string clientId, string userName, string password,
            string clientSecret = null, X509Certificate2 clientCertificate = null)
        {
            this.certificate = certificate;
            this.clientId = clientId;
            this.userName = userName;
            this.password = password;
            this.clientSecret = clientSecret;
            this.clientCertificate = clientCertificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        /// <summary>
        /// A token stays valid for the life of this service: expires_in says 3600 seconds, but
        /// expiry is never checked.
        /// </summary>
        public bool IsIssued(string accessToken) => accessToken != null && issuedTokens.ContainsKey(accessToken);

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    // One request is read per connection, its body length comes from
                    // Content-Length alone, and the answer says Connection: close.
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    int length = 0;
                    string line;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    }
                    var body = new char[length];
                    for (int read = 0; read < length;)
                        read += reader.Read(body, read, length - read);

                    int status;
                    object reply;
                    const string metadataPath = "/.well-known/openid-configuration";
                    // Any path ending in /token is served, whatever tenant or policy it names; one
                    // client and one user are known for all of them.
                    if (requestLine.Length > 1 && requestLine[0] == "POST" && requestLine[1].EndsWith("/token", StringComparison.OrdinalIgnoreCase))
                        reply = IssueToken(ParseForm(new string(body)), $"https://127.0.0.1:{Port}{requestLine[1]}", out status);
                    else if (requestLine.Length > 1 && requestLine[0] == "GET" && requestLine[1].EndsWith(metadataPath, StringComparison.OrdinalIgnoreCase))
                    {
                        string authority = $"https://127.0.0.1:{Port}{requestLine[1].Substring(0, requestLine[1].Length - metadataPath.Length)}";
                        string tenantPath = authority.EndsWith("/v2.0") ? authority.Substring(0, authority.Length - 5) : authority;
                        status = 200;
                        // The metadata carries only issuer and the two endpoints, with no
                        // jwks_uri, and the authorization endpoint it names is not served.
                        reply = new { issuer = authority, authorization_endpoint = tenantPath + "/oauth2/v2.0/authorize", token_endpoint = tenantPath + "/oauth2/v2.0/token" };
                    }
                    else
                    {
                        status = 404;
                        reply = new { error = "not_found" };
                    }

                    byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(content, 0, content.Length);
                    ssl.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Sign-in stand-in: " + e.Message);
                }
            }
        }

        private object IssueToken(Dictionary<string, string> form, string tokenEndpoint, out int status)
        {
            form.TryGetValue("grant_type", out string grantType);
            if (grantType == "client_credentials")
                return IssueClientToken(form, tokenEndpoint, out status);
            form.TryGetValue("client_id", out string requestClientId);
            form.TryGetValue("username", out string requestUserName);
            form.TryGetValue("password", out string requestPassword);
            if (grantType != "password" || requestClientId != clientId
                || !string.Equals(requestUserName, userName, StringComparison.OrdinalIgnoreCase) || requestPassword != password)
            {
                status = 400;
                return new { error = "invalid_grant", error_description = "The user name, password or client is not known." };
            }

            // The access token is a random hex string, not a JWT as Azure AD issues, so it means
            // something only to IsIssued.
            string accessToken = Guid.NewGuid().ToString("N");
            issuedTokens[accessToken] = userName;
            string userId = Guid.NewGuid().ToString();
            status = 200;
            return new
            {
                token_type = "Bearer",
                access_token = accessToken,
                expires_in = 3600,
                scope = form.TryGetValue("scope", out string scope) ? scope : "",
                // An unsigned ID token and the client info name the account in the client's cache.
                id_token = Base64Url("{\"alg\":\"none\"}") + "." + Base64Url(JsonConvert.SerializeObject(new { sub = userId, oid = userId, tid = "standin", preferred_username = userName })) + ".",
                client_info = Base64Url(JsonConvert.SerializeObject(new { uid = userId, utid = "standin" }))
            };
        }

        /// <summary>A token for the client itself, when it proves who it is with its secret or its certificate.</summary>
        private object IssueClientToken(Dictionary<string, string> form, string tokenEndpoint, out int status)
        {
            form.TryGetValue("client_id", out string requestClientId);
            form.TryGetValue("client_secret", out string requestSecret);
            form.TryGetValue("client_assertion_type", out string assertionType);
            form.TryGetValue("client_assertion", out string assertion);
            // If a secret is sent, it alone decides and any assertion is ignored. The scope
            // parameter, which Azure AD requires for this grant, is ignored too, and no scope is
            // returned.
            bool proven = requestSecret != null
                ? !string.IsNullOrEmpty(clientSecret) && requestSecret == clientSecret
                : assertionType == "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" && IsSignedByClientCertificate(assertion, tokenEndpoint);
            if (requestClientId != clientId || !proven)
            {
                status = 401;
                return new { error = "invalid_client", error_description = "The client secret or client assertion is not valid for this client." };
            }

            string accessToken = Guid.NewGuid().ToString("N");
            issuedTokens[accessToken] = clientId;
            status = 200;
            return new { token_type = "Bearer", access_token = accessToken, expires_in = 3600 };
        }

        /// <summary>
        /// A client assertion for this client and this token endpoint, not yet expired and signed (RS256, as the client
        /// signs it for an OpenID Connect authority) with the key of the configured client certificate.
        /// </summary>
        private bool IsSignedByClientCertificate(string assertion, string tokenEndpoint)
        {
            string[] parts = (assertion ?? "").Split('.');
            if (clientCertificate == null || parts.Length != 3)
                return false;
            JObject header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            // Only alg, signature, iss, sub, aud and exp are checked, against the one configured
            // certificate. The x5t header, by which Azure AD picks the registered certificate, and
            // the nbf and jti claims are ignored.
            return (string)header["alg"] == "RS256"
                && clientCertificate.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                && (string)claims["iss"] == clientId && (string)claims["sub"] == clientId && (string)claims["aud"] == tokenEndpoint
                && DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]) > DateTimeOffset.UtcNow;
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private static Dictionary<string, string> ParseForm(string body) =>
            body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");

        private static string Base64Url(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
