/*
 * Starts the services the site talks to during the login and queue tests, and then runs those
 * tests against the shared site host. Backends works in a new temp folder. It starts the config
 * data store in-process on a new database file, creates the feature profiles through port 9094,
 * and starts the SqlServerTds and ManagementApiLogin helper executables. It also reads the queue
 * connection string from the site's registry values file. LoginAndQueueTests logs in through the
 * page's form postback and calls the page methods. It then checks both the rendered admin page and
 * the queue tables.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using SWConfigDataSharedLib.Config;
using Xunit;

namespace VisualGroups.Web.Tests
{
    /// <summary>
    /// What the site reaches as README starts it, with the ports of the site's settings: the data store service
    /// (started in-process on a fresh database, with the feature profiles and the admin profile the pages use), the
    /// management API's sign-in stand-in and the queue database's SQL Server stand-in on a fresh file.
    /// </summary>
    public sealed class Backends : IDisposable
    {
        /// <summary>
        /// The data store runs inside the test process. It is started in the constructor and
        /// stopped in Dispose.
        /// </summary>
        private readonly ConfigDataStoreService.ConfigDataStore store = new ConfigDataStoreService.ConfigDataStore();
        private readonly Process signIn, sqlServer;

        public Backends()
        {
            // Each fixture gets its own folder, so every run starts from empty databases.
            string folder = Path.Combine(Path.GetTempPath(), "vg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            store.StartServices(new SDBConnection("Data Source=" + Path.Combine(folder, "config.db")), 9094, 9100, TestPorts.Free(), TestPorts.Free(), true);
            // Must run after StartServices, because it talks to the store on port 9094.
            FeatureProfiles.Create(9094);
            // Each Start returns only after the helper has written its first line, so the
            // databases can be reached as soon as the constructor finishes.
            sqlServer = Start("SqlServerTds", Path.Combine(folder, "svg_ta.db"));
            signIn = Start("ManagementApiLogin", string.Empty);
            // the value of the site's registry settings (Mono's file of the key)
            ConnectionString = XDocument.Load(Path.Combine(Repository(), "VisualGroups.Web", "registry", "LocalMachine", "software", "velvodex", "visualgroups", "values.xml"))
                .Root.Elements("value").Single(v => (string)v.Attribute("name") == "queuegeneralcon").Value;
        }

        /// <summary>The site's connection to its queue database (the stand-in).</summary>
        public string ConnectionString { get; }

        /// <summary>
        /// Kills both helper processes and waits for them to exit before stopping the in-process
        /// store.
        /// </summary>
        public void Dispose()
        {
            foreach (Process process in new[] { signIn, sqlServer })
            {
                process.Kill();
                process.WaitForExit();
            }
            store.StopServices();
        }

        /// <summary>A stand-in (stubs/name) as README starts it; back once it serves.</summary>
        private static Process Start(string name, string arguments)
        {
            // Takes the name of the folder above the output folder. For example, a test built into
            // bin/Debug/net48 gives "Debug", so the helper is looked for in its own
            // bin/Debug/net48.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string exe = Path.Combine(Repository(), "stubs", name, "bin", configuration, "net48", name + ".exe");
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine(); // "Serving ..."
            return process;
        }

        /// <summary>
        /// Walks up from the test output folder to the first folder that contains stubs.
        /// </summary>
        private static string Repository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

    }

    [Collection("Site")]
    public class LoginAndQueueTests : IClassFixture<Backends>
    {
        private readonly SiteFixture site;
        private readonly Backends backends;

        public LoginAndQueueTests(SiteFixture site, Backends backends)
        {
            this.site = site;
            this.backends = backends;
        }

        [Fact]
        public void An_administrator_logs_in_with_the_data_stores_password_and_a_wrong_one_is_denied()
        {
            // A new cookie container for each attempt, so each login starts in a new session.
            string denied = LogIn(new CookieContainer(), "admin", "wrong");
            string admitted = LogIn(new CookieContainer(), "admin", "admin");

            Assert.Contains("id=\"deniedpanel\"", denied);
            // A successful login may show either the admin panel or the wizard panel.
            Assert.Matches("id=\"(adminpanel|wizardpanel)\"", admitted);
            Assert.DoesNotContain("deniedpanel", admitted);
        }

        [Fact]
        public void The_admin_screen_shows_the_queues_and_the_double_panel_methods_change_a_queues_members()
        {
            int queue;
            using (var connection = new SqlConnection(backends.ConnectionString))
            {
                connection.Open();
                // Adds user 9001 and a queue for that user. Execute binds @name only when it is
                // not null.
                Execute(connection, "insert into svg_ta_swyxusers (swyxuserid, swyxusername) values (@id, @name)", 9001, "Support queue");
                Execute(connection, "insert into svg_ta_queuenames (swyxuserid, language) values (@id, 1)", 9001, null);
                // Reads back the id the database gave the new queue.
                queue = Convert.ToInt32(Execute(connection, "select queuenameid from svg_ta_queuenames where swyxuserid = @id", 9001, null));
            }
            var cookies = new CookieContainer();
            string before = LogIn(cookies, "admin", "admin");

            // user > queue: the data store's administrator (id 1, copied to svg_ta_swyxusers at the login) joins the queue
            var added = site.Send("adminvg.aspx/add_in_doublepanel", "{\"paneltype\":1,\"id1\":" + queue + ",\"id2\":1,\"skin\":\"\",\"aftercallmode\":0}");
            // The page methods above were posted without cookies; only the page views use the
            // login session.
            string joined = site.Send("adminvg.aspx", null, cookies).Body;
            int member;
            using (var connection = new SqlConnection(backends.ConnectionString))
            {
                connection.Open();
                // remove_in_doublepanel takes the member's userid from svg_ta_users, not the data
                // store id 1, so that id is looked up here.
                member = Convert.ToInt32(Execute(connection, "select m.userid from svg_ta_queuemembers m inner join svg_ta_users u on u.userid = m.userid where m.queuenameid = @id and u.swyxuserid = 1", queue, null));
            }
            // queue < user: the member leaves it again
            var removed = site.Send("adminvg.aspx/remove_in_doublepanel", "{\"paneltype\":4,\"id1\":" + queue + ",\"id2\":" + member + "}");
            string left = site.Send("adminvg.aspx", null, cookies).Body;

            Assert.Contains("<span>Support queue</span>", before);
            // Before the user joins, the members list is empty and the administrator appears among
            // the available users.
            Assert.Matches("id=\"members" + queue + "\" title=\"Members\">\\s*</select>", before);
            Assert.Matches("id=\"users" + queue + "\" title=\"Available users\">\\s*<option value=\"1\">Administrator</option>", before);
            Assert.Equal((200, "{\"d\":\"0\"}"), added);
            Assert.Matches("id=\"members" + queue + "\" title=\"Members\">\\s*<option value=\"" + member + "\">Administrator</option>", joined);
            Assert.Equal((200, "{\"d\":\"0\"}"), removed);
            Assert.Matches("id=\"members" + queue + "\" title=\"Members\">\\s*</select>", left);
            using (var connection = new SqlConnection(backends.ConnectionString))
            {
                connection.Open();
                // Checks the database as well as the page: no member row is left for the queue.
                Assert.Equal(0, Convert.ToInt32(Execute(connection, "select count(*) from svg_ta_queuemembers where queuenameid = @id", queue, null)));
            }
        }

        /// <summary>Logs in on the login panel of a new session and returns the page that the next request shows.</summary>
        private string LogIn(CookieContainer cookies, string user, string password)
        {
            // Fetches the login panel in this session to get its hidden form fields.
            string panel = site.Send("adminvg.aspx", null, cookies).Body;
            string form = "loginusername=" + HttpUtility.UrlEncode(user) + "&loginpassword=" + HttpUtility.UrlEncode(password) + "&loginbutton=Log+in";
            // Copies each hidden field from the panel. HtmlDecode undoes the attribute escaping
            // and UrlEncode makes the value fit the form body. A field that is not found gives an
            // empty value.
            foreach (string field in new[] { "__VIEWSTATE", "__VIEWSTATEGENERATOR", "__EVENTVALIDATION" })
                form += "&" + field + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(Regex.Match(panel, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value));
            // The loginbutton field makes the page treat the post as a click on the login button.
            // The response to the post is not used.
            site.Send("adminvg.aspx", form, cookies, "application/x-www-form-urlencoded");
            return site.Send("adminvg.aspx", null, cookies).Body;
        }

        private static object Execute(SqlConnection connection, string sql, int id, string name)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@id", id);
                if (name != null)
                    command.Parameters.AddWithValue("@name", name);
                return command.ExecuteScalar();
            }
        }
    }
}
