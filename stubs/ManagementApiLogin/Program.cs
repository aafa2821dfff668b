// Stand-in for the PBX's management REST API (ippbx/api/v1.0), its sign-in only, as the VisualGroups pages (016
// VGglobal) call it: "POST login" with {"username", "password"} is checked by the configuration data store's REST login
// (login/acquiretoken) and answered with the store's status and body (AccessToken, UserId, RefreshToken on success).
// Other routes are not served (404). It answers at the setting "Prefix" (this machine) and asks the store at "CdsRestUrl".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ManagementApiLogin
{
    public static class Program
    {
        public static void Main()
        {
            string prefix = ConfigurationManager.AppSettings["Prefix"], cds = ConfigurationManager.AppSettings["CdsRestUrl"];
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving {0}login, checked at {1}login/acquiretoken", prefix, cds);
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.TrimEnd('/').EndsWith("/login", StringComparison.OrdinalIgnoreCase))
                        Login(context, cds);
                    else
                        context.Response.StatusCode = 404;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        /// <summary>Passes the user name and password to the store's login and answers with its status and body.</summary>
        private static void Login(HttpListenerContext context, string cds)
        {
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> login;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                login = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            object name = null, password = null;
            if (login != null)
            {
                login.TryGetValue("username", out name);
                login.TryGetValue("password", out password);
            }
            var request = (HttpWebRequest)WebRequest.Create(cds + "login/acquiretoken");
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> { ["UserName"] = name, ["Password"] = password }));
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            {
                Console.WriteLine("login {0}: {1}", name, (int)response.StatusCode);
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.ContentType;
                using (Stream answer = response.GetResponseStream())
                    answer.CopyTo(context.Response.OutputStream);
            }
        }
    }
}
