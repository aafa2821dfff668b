/*
 * Starts the site's host once and shares it with every test class in the "Site" collection, which
 * lets them send HTTP requests to it. SiteFixture finds the VisualGroups.Web folder and reads the
 * host's port from the host's own configuration. It then starts the host under mono, pointed at
 * that folder's registry settings, and waits for the host's first output line. Send makes a GET or
 * a POST and returns the status code and body even for error statuses. AdminPageTests checks the
 * login panel and the remove_in_doublepanel page method, including what that method writes to its
 * trace file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace VisualGroups.Web.Tests
{
    /// <summary>The tests of the site, which share its host (it takes one port).</summary>
    [CollectionDefinition("Site")]
    public sealed class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    /// <summary>The site (VisualGroups.Web/site) served by its host, as README starts it, with the site's registry settings.</summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// The host process; it is killed in Dispose.
        /// </summary>
        private readonly Process host;

        public SiteFixture()
        {
            string part = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the test output folder until one of them contains
            // VisualGroups.Web.
            while (!Directory.Exists(Path.Combine(part, "VisualGroups.Web")))
                part = Path.GetDirectoryName(part.TrimEnd(Path.DirectorySeparatorChar));
            part = Path.Combine(part, "VisualGroups.Web");
            string exe = Path.Combine(part, "site", "bin", "IisHost.exe");
            // Takes the Port setting from the host's own exe configuration, so the tests use the
            // port the host listens on.
            BaseUrl = string.Format("http://127.0.0.1:{0}/", ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["Port"].Value);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_MANAGED_WATCHER"] = "disabled";
            // Points mono's registry at the folder's registry directory, so the site reads its
            // registry settings from there.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(part, "registry");
            host = Process.Start(start);
            // Blocks until the host writes its first line, so no test sends a request before the
            // listener is up.
            host.StandardOutput.ReadLine(); // "Serving ..." once the listener is up
        }

        public string BaseUrl { get; }

        /// <summary>A GET, or a POST of the body (JSON unless another type is given), in the session of the cookies if any.</summary>
        public (int Status, string Body) Send(string path, string json = null, CookieContainer cookies = null, string contentType = "application/json; charset=utf-8")
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Timeout = 120000;
            request.CookieContainer = cookies;
            // A non-null body turns the request into a POST. The content type can be changed so
            // that login forms can be posted as well as JSON.
            if (json != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                byte[] body = Encoding.UTF8.GetBytes(json);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            // HttpWebRequest throws for error statuses such as 500. The filter takes the response
            // from the exception so callers still get the status and body. Failures that have no
            // response are still thrown.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, reader.ReadToEnd());
        }

        /// <summary>
        /// Kills the host and waits for it to exit, so that its port is free again.
        /// </summary>
        public void Dispose()
        {
            host.Kill();
            host.WaitForExit();
        }
    }

    [Collection("Site")]
    public class AdminPageTests
    {
        private readonly SiteFixture site;

        public AdminPageTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void A_new_session_gets_the_login_panel()
        {
            var (status, body) = site.Send("adminvg.aspx");

            Assert.Equal(200, status);
            Assert.Contains("id=\"loginpanel\"", body);
            // The stylesheet link must carry its version query exactly as the page renders it.
            Assert.Contains("css\\adminvg.css?v=1.11.3236.0", body);
        }

        [Fact]
        public void Page_method_answers_json_and_skips_a_panel_type_it_has_no_table_for()
        {
            // A random id makes the trace assertion match this run's entry, not an older line in
            // the shared log file.
            int id = new Random().Next(1000, 1000000);
            var (status, body) = site.Send("adminvg.aspx/remove_in_doublepanel", "{\"paneltype\":2,\"id1\":" + id + ",\"id2\":7}");

            Assert.Equal(200, status);
            // Page methods wrap their answer in "d". The method still answers "0" although, as the
            // trace shows, it did nothing.
            Assert.Equal("{\"d\":\"0\"}", body);
            // the trace file of the site's registry settings (logfile)
            Assert.Contains("remove_in_doublepanel 2-" + id + "-7, no action done", File.ReadAllText("/tmp/visualgroups_admin.log"));
        }

        [Fact]
        public void Page_method_rejects_an_empty_panel_type()
        {
            // An empty string cannot be turned into the int parameter, so the call fails with 500
            // and a conversion message.
            var (status, body) = site.Send("adminvg.aspx/remove_in_doublepanel", "{\"paneltype\":\"\",\"id1\":5,\"id2\":7}");

            Assert.Equal(500, status);
            Assert.Contains("is not a valid value for Int32", body);
        }
    }
}
