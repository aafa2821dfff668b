// Stand-in for the Microsoft Graph service: the routes the Teams presence sync and the data store's
// user, contact and calendar sync call, answered over HTTP on 127.0.0.1 from the users (with their
// contacts and calendar events) and presences it is given, under any version segment of the base
// address (beta, v1.0). GET {base}/users/delta lists the users (a $deltatoken from the returned delta
// link lists only those changed since), GET {base}/users/{id} returns one user,
// GET {base}/users/{id}/contacts/delta the user's contacts and GET {base}/users/{id}/calendarView/delta
// ?startDateTime=..&endDateTime=.. the user's events in that window (both again only what changed since
// the $deltatoken of their delta link), GET {base}/users/{id}/people the other users of the directory
// with their numbers, and POST {base}/communications/getPresencesByUserId returns the presences of the
// given user ids. An event's times are given relative to the stand-in's start. A request needs a bearer
// token that the sign-in stand-in issued.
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
        public GraphContact[] Contacts { get; set; } = new GraphContact[0];
        public GraphEvent[] Events { get; set; } = new GraphEvent[0];
    }

    public class GraphContact
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string[] HomePhones { get; set; } = new string[0];
        public string[] BusinessPhones { get; set; } = new string[0];
        public string MobilePhone { get; set; }
    }

    /// <summary>A single event of the user's calendar, from StartsIn after the stand-in's start for Duration.</summary>
    public class GraphEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public TimeSpan StartsIn { get; set; }
        public TimeSpan Duration { get; set; }
        public string ShowAs { get; set; } = "busy";
    }

    public class GraphService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<string, bool> isTokenIssued;
        private readonly object sync = new object();
        private readonly Dictionary<string, GraphUser> users = new Dictionary<string, GraphUser>();
        private readonly Dictionary<string, int> userVersions = new Dictionary<string, int>();
        private readonly Dictionary<string, DateTimeOffset> userModified = new Dictionary<string, DateTimeOffset>();
        private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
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
                userModified[user.Id] = DateTimeOffset.UtcNow;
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
            // Any token issued by the sign-in service opens every route here. Scopes, roles,
            // audience and expiry are not checked as Graph checks them.
            if (!authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || !isTokenIssued(authorization.Substring(7)))
            {
                Reply(context, 401, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is missing or not issued by the sign-in service." } });
                return;
            }

            // The version segment of the request (beta, v1.0) is its base path.
            string fullPath = request.Url.AbsolutePath.TrimEnd('/');
            // The first path segment is taken as the version whatever it is, so /v9/users/delta is
            // answered too, where Graph knows only v1.0 and beta.
            int versionEnd = fullPath.IndexOf('/', 1);
            string basePath = versionEnd < 0 ? fullPath : fullPath.Substring(0, versionEnd);
            string path = fullPath.Substring(basePath.Length);
            string userId = path.StartsWith("/users/") ? Uri.UnescapeDataString(path.Substring(7)) : null;
            if (request.HttpMethod == "GET" && path == "/users/delta")
            {
                // The delta token is the store-wide version counter, not Graph's opaque token, and
                // a missing or non-numeric one parses as 0 and lists every user. For example,
                // after three AddOrUpdateUser calls the link carries 3, and after one more update
                // only that user (version 4) is listed.
                int.TryParse(request.QueryString["$deltatoken"], out int since);
                lock (sync)
                {
                    // Everything goes in one reply with a delta link and is never split into pages
                    // with a nextLink as Graph does. Deleted users are never reported.
                    var changed = users.Values.Where(u => userVersions[u.Id] > since).Select(ToJson).ToList();
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        ["value"] = changed,
                        ["@odata.deltaLink"] = $"{request.Url.GetLeftPart(UriPartial.Authority)}{basePath}/users/delta?$deltatoken={version}"
                    });
                }
            }
            else if (request.HttpMethod == "GET" && userId != null && (userId.EndsWith("/contacts/delta") || userId.EndsWith("/calendarView/delta")))
            {
                // The first time and after a change of the user: all of its contacts, or its events in the window.
                string id = userId.Substring(0, userId.IndexOf('/'));
                int.TryParse(request.QueryString["$deltatoken"], out int since);
                string start = request.QueryString["startDateTime"], end = request.QueryString["endDateTime"];
                string window = start == null ? "" : $"startDateTime={Uri.EscapeDataString(start)}&endDateTime={Uri.EscapeDataString(end)}&";
                lock (sync)
                {
                    if (!users.TryGetValue(id, out GraphUser user))
                    {
                        Reply(context, 404, new { error = new { code = "ErrorInvalidUser", message = $"User '{id}' does not exist." } });
                        return;
                    }
                    // A change is tracked per user: if the user changed since the token, every
                    // contact, or every event in the window, comes back again, else none, while
                    // Graph returns just the changed items.
                    bool changed = userVersions[id] > since;
                    IEnumerable<object> value = start == null
                        ? (user.Contacts ?? new GraphContact[0]).Where(c => changed).Select(c => ToJson(c, userModified[id]))
                        : (user.Events ?? new GraphEvent[0]).Where(e => changed && started + e.StartsIn < DateTimeOffset.Parse(end)
                            && started + e.StartsIn + e.Duration > DateTimeOffset.Parse(start)).Select(ToJson);
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        ["value"] = value.ToList(),
                        ["@odata.deltaLink"] = $"{request.Url.GetLeftPart(UriPartial.Authority)}{basePath}{path}?{window}$deltatoken={version}"
                    });
                }
            }
            else if (request.HttpMethod == "GET" && userId != null && userId.EndsWith("/people"))
            {
                string id = userId.Substring(0, userId.IndexOf('/'));
                lock (sync)
                {
                    if (!users.ContainsKey(id))
                    {
                        Reply(context, 404, new { error = new { code = "ErrorInvalidUser", message = $"User '{id}' does not exist." } });
                        return;
                    }
                    // This lists every other user of the directory, unranked, with only id,
                    // displayName and phones. Graph's people API ranks people by relevance and
                    // returns more fields.
                    var people = users.Values.Where(u => u.Id != id).Select(u => new
                    {
                        id = u.Id, displayName = u.DisplayName,
                        phones = (u.BusinessPhones ?? new string[0]).Select(n => new { type = "business", number = n })
                            .Concat(new[] { new { type = "mobile", number = u.MobilePhone } }.Where(p => !string.IsNullOrEmpty(p.number))).ToList()
                    }).ToList();
                    Reply(context, 200, new { value = people });
                }
            }
            else if (request.HttpMethod == "GET" && userId != null && !userId.Contains("/"))
            {
                lock (sync)
                {
                    // The user is looked up only by id; Graph also accepts the userPrincipalName
                    // here.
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

        private static object ToJson(GraphContact c, DateTimeOffset modified) => new
        {
            id = c.Id, displayName = c.DisplayName, homePhones = c.HomePhones ?? new string[0], businessPhones = c.BusinessPhones ?? new string[0],
            mobilePhone = c.MobilePhone, lastModifiedDateTime = modified
        };

        /// <summary>
        /// Times are always written in UTC, whatever outlook.timezone the request asks for in its
        /// Prefer header, which Graph honours.
        /// </summary>
        private object ToJson(GraphEvent e) => new
        {
            id = e.Id, subject = e.Subject, showAs = e.ShowAs, sensitivity = "normal", isAllDay = false, isCancelled = false, type = "singleInstance",
            start = new { dateTime = (started + e.StartsIn).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
            end = new { dateTime = (started + e.StartsIn + e.Duration).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" }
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
