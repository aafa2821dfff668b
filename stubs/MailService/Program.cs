// Stand-in for the mail service, as a console program: it reads its settings from the JSON file named on the command
// line (mail-service.json by default): Port (9202, the data store's default MailServerPort), CertificateFile and
// CertificatePassword (its TLS certificate, made by make-mail-cert.sh), MailFolder (where the .eml files go) and
// SmtpServer/SmtpPort (when a server is set, the mails go there instead); files are relative to the settings file.
// It runs until it is stopped (Ctrl+C).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json;

namespace MailService
{
    public class StandInSettings
    {
        public int Port { get; set; }
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
        public string MailFolder { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string settingsFile = Path.GetFullPath(args.Length > 0 ? args[0] : "mail-service.json");
            var settings = JsonConvert.DeserializeObject<StandInSettings>(File.ReadAllText(settingsFile));
            string directory = Path.GetDirectoryName(settingsFile), folder = Path.Combine(directory, settings.MailFolder);
            var certificate = new X509Certificate2(Path.Combine(directory, settings.CertificateFile), settings.CertificatePassword);
            using (new MailService(settings.Port, certificate, folder, settings.SmtpServer, settings.SmtpPort))
            {
                Console.WriteLine($"Mail stand-in on https://127.0.0.1:{settings.Port}/api/v1/, delivering to " +
                    (string.IsNullOrEmpty(settings.SmtpServer) ? folder : $"{settings.SmtpServer}:{settings.SmtpPort}"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
