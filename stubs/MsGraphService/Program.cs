// Stand-in for Microsoft Graph and its sign-in service, as a console program: it reads its settings
// and users (with their contacts and calendar events) from the JSON file named on the command line
// (graph-data.json by default), serves both on 127.0.0.1, and takes presence changes on standard input as
// "presence <userId> <availability> <activity>" until "quit" or the end of input. The application
// ClientId signs in with the user name and password, or on its own with ClientSecret or with a
// certificate whose public part is in ClientCertificateFile (relative to the data file).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace MsGraphService
{
    public class StandInSettings
    {
        public string GraphUrl { get; set; }
        public int SignInPort { get; set; }
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ClientSecret { get; set; }
        public string ClientCertificateFile { get; set; }
        public GraphUser[] Users { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : "graph-data.json";
            var settings = JsonConvert.DeserializeObject<StandInSettings>(File.ReadAllText(dataFile));
            string dataDirectory = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            var certificate = new X509Certificate2(Path.Combine(dataDirectory, settings.CertificateFile), settings.CertificatePassword);

            var clientCertificate = string.IsNullOrEmpty(settings.ClientCertificateFile) ? null : new X509Certificate2(Path.Combine(dataDirectory, settings.ClientCertificateFile));

            using (var signIn = new SignInService(settings.SignInPort, certificate, settings.ClientId, settings.UserName, settings.Password, settings.ClientSecret, clientCertificate))
            using (var graph = new GraphService(settings.GraphUrl, signIn.IsIssued))
            {
                foreach (var user in settings.Users ?? new GraphUser[0])
                    graph.AddOrUpdateUser(user);
                Console.WriteLine($"Graph stand-in on {settings.GraphUrl}, sign-in stand-in on https://127.0.0.1:{signIn.Port}/tfp/<tenant>/<policy> and https://127.0.0.1:{signIn.Port}/<tenant>/v2.0");

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 4 && words[0] == "presence")
                    {
                        graph.SetPresence(words[1], words[2], words[3]);
                        Console.WriteLine($"Presence of {words[1]}: {words[2]} / {words[3]}");
                    }
                    else if (words.Length > 0)
                        Console.WriteLine("Use: presence <userId> <availability> <activity> | quit");
                }
            }
        }
    }
}
