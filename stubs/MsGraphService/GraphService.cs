// Stand-in for the Microsoft Graph service: the routes the Teams presence sync and the data store's
// user sync call, answered over HTTP on 127.0.0.1 from the users and presences it is given, under any
// version segment of the base address (beta, v1.0). GET {base}/users/delta lists the users (a
// $deltatoken from the returned delta link lists only those changed since), GET {base}/users/{id}
// returns one user, and POST {base}/communications/getPresencesByUserId returns the presences of the
// given user ids. A request needs a bearer token that the sign-in stand-in issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MsGraphService
{
    public class GraphUser
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string[] BusinessPhones { get; set; } = new string[0];
        public string MobilePhone { get; set; }
        public string Availability { get; set; } = "PresenceUnknown";
        public string Activity { get; set; } = "PresenceUnknown";
    }

    public class GraphService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<string, bool> isTokenIssued;
        private readonly object sync = new object();
        private readonly Dictionary<string, GraphUser> users = new Dictionary<string, GraphUser>();
        private readonly Dictionary<string, int> userVersions = new Dictionary<string, int>();
        private int version;

        public GraphService(string baseUrl, Func<string, bool> isTokenIssued)
        {
            this.isTokenIssued = isTokenIssued;
            listener.Prefixes.Add(new Uri(baseUrl).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public void AddOrUpdateUser(GraphUser user)
        {
            lock (sync)
            {
                users[user.Id] = user;
                userVersions[user.Id] = ++version;
            }
        }

        public void SetPresence(string userId, string availability, string activity)
        {
            lock (sync)
            {
                users[userId].Availability = availability;
                users[userId].Activity = activity;
            }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Graph stand-in: " + e.Message);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || !isTokenIssued(authorization.Substring(7)))
            {
                Reply(context, 401, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is missing or not issued by the sign-in service." } });
                return;
            }

            // The version segment of the request (beta, v1.0) is its base path.
            string fullPath = request.Url.AbsolutePath.TrimEnd('/');
            int versionEnd = fullPath.IndexOf('/', 1);
            string basePath = versionEnd < 0 ? fullPath : fullPath.Substring(0, versionEnd);
            string path = fullPath.Substring(basePath.Length);
            string userId = path.StartsWith("/users/") ? Uri.UnescapeDataString(path.Substring(7)) : null;
            if (request.HttpMethod == "GET" && path == "/users/delta")
            {
                int.TryParse(request.QueryString["$deltatoken"], out int since);
                lock (sync)
                {
                    var changed = users.Values.Where(u => userVersions[u.Id] > since).Select(ToJson).ToList();
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        ["value"] = changed,
                        ["@odata.deltaLink"] = $"{request.Url.GetLeftPart(UriPartial.Authority)}{basePath}/users/delta?$deltatoken={version}"
                    });
                }
            }
            else if (request.HttpMethod == "GET" && userId != null && !userId.Contains("/"))
            {
                lock (sync)
                {
                    if (users.TryGetValue(userId, out GraphUser user))
                        Reply(context, 200, ToJson(user));
                    else
                        Reply(context, 404, new { error = new { code = "Request_ResourceNotFound", message = $"User '{userId}' does not exist." } });
                }
            }
            else if (request.HttpMethod == "POST" && path == "/communications/getPresencesByUserId")
            {
                JObject body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = JObject.Parse(reader.ReadToEnd());
                var ids = body["ids"]?.ToObject<string[]>() ?? new string[0];
                lock (sync)
                {
                    var presences = ids.Where(users.ContainsKey).Select(id => users[id])
                        .Select(u => new { id = u.Id, availability = u.Availability, activity = u.Activity }).ToList();
                    Reply(context, 200, new { value = presences });
                }
            }
            else
            {
                Reply(context, 404, new { error = new { code = "Request_ResourceNotFound", message = request.HttpMethod + " " + path } });
            }
        }

        private static object ToJson(GraphUser u) => new
        {
            id = u.Id, displayName = u.DisplayName, mail = u.Mail, userPrincipalName = u.UserPrincipalName,
            businessPhones = u.BusinessPhones ?? new string[0], mobilePhone = u.MobilePhone
        };

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
