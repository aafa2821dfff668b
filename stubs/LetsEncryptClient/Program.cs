// Stands in for the Let's Encrypt ACME client and the Let's Encrypt certificate authority, which
// can't be reached from here. Like an ACME client with DNS-01 validation and script
// installation it registers a challenge token through the hook program (its DNS challenge add
// command), issues a 90-day server certificate for the host, signed by a local certificate
// authority made with X509CertGenerator and kept in the data directory (app setting
// "DataDirectory", default "acme" beside this program), hands it to the hook program ("install
// certificate -c <pfx> -p <password>") and removes the challenge again. "--renew" issues a new
// certificate for the last host once the current one expires within 30 days.
//   LetsEncryptClient.exe --host <name> --emailaddress <address> --hook <program>
//   LetsEncryptClient.exe --renew --hook <program>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using VelbeNo.Certificate;

namespace LetsEncryptClient
{
    internal static class Program
    {
        private static readonly TimeSpan Validity = TimeSpan.FromDays(90);
        private static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);

        private static int Main(string[] args)
        {
            var options = ParseArguments(args);
            if (!options.TryGetValue("--hook", out var hook))
            {
                Console.Error.WriteLine("Usage: --host <name> --emailaddress <address> --hook <program> | --renew --hook <program>");
                return 2;
            }

            var dataDirectory = ConfigurationManager.AppSettings["DataDirectory"] ?? "acme";
            dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataDirectory);
            Directory.CreateDirectory(dataDirectory);
            var renewalFile = Path.Combine(dataDirectory, "renewal.txt");

            try
            {
                if (options.ContainsKey("--renew"))
                {
                    if (!File.Exists(renewalFile))
                    {
                        Console.Error.WriteLine("No certificate to renew.");
                        return 1;
                    }

                    var renewal = File.ReadAllLines(renewalFile);
                    var current = new X509Certificate2(Path.Combine(dataDirectory, renewal[0] + ".cer"));
                    if (current.NotAfter - DateTime.Now > RenewalWindow)
                    {
                        Console.WriteLine($"Certificate for {renewal[0]} is valid until {current.NotAfter:yyyy-MM-dd}; no renewal due.");
                        return 0;
                    }

                    return Issue(renewal[0], renewal[1], hook, dataDirectory);
                }

                if (!options.TryGetValue("--host", out var host) || !options.TryGetValue("--emailaddress", out var email))
                {
                    Console.Error.WriteLine("--host and --emailaddress are required.");
                    return 2;
                }

                File.WriteAllLines(renewalFile, new[] { host, email });
                return Issue(host, email, hook, dataDirectory);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Certificate request failed: " + ex.Message);
                return 1;
            }
        }

        private static int Issue(string host, string email, string hook, string dataDirectory)
        {
            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (RunHook(hook, $"swyxondns challenge add -t {token}") != 0)
            {
                Console.Error.WriteLine($"DNS-01 challenge for {host} could not be registered.");
                return 1;
            }

            try
            {
                var generator = new X509CertGenerator { ValiditySpan = Validity };
                generator.SetDistinguishedNames(host, null, null, null, null, null, new List<string> { host });
                var certificate = generator.CreateServerCert(LoadOrCreateAuthority(dataDirectory));

                var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
                var pfxFile = Path.Combine(dataDirectory, host + ".pfx");
                File.WriteAllBytes(pfxFile, ExportPfx(certificate, password));
                File.WriteAllBytes(Path.Combine(dataDirectory, host + ".cer"), certificate.Export(X509ContentType.Cert));
                Console.WriteLine($"Issued certificate {certificate.Thumbprint} for {host} ({email}), valid until {certificate.NotAfter:yyyy-MM-dd}.");

                return RunHook(hook, $"install certificate -c \"{pfxFile}\" -p \"{password}\"") == 0 ? 0 : 1;
            }
            finally
            {
                RunHook(hook, "swyxondns challenge remove");
            }
        }

        private static X509Certificate2 LoadOrCreateAuthority(string dataDirectory)
        {
            var authorityFile = Path.Combine(dataDirectory, "authority.pfx");
            if (File.Exists(authorityFile))
            {
                return new X509Certificate2(authorityFile, string.Empty, X509KeyStorageFlags.Exportable);
            }

            var generator = new X509CertGenerator();
            generator.SetDistinguishedNames("Local ACME Test Authority", null, null, null, "LetsEncryptClient", null);
            var authority = generator.CreateRootCert();
            File.WriteAllBytes(authorityFile, ExportPfx(authority, string.Empty));
            return authority;
        }

        /// <summary>
        /// PKCS#12 written through BouncyCastle: Mono's own PFX export pads the key's numbers and
        /// now and then writes a key that its loader (and so the CLI's install) rejects.
        /// </summary>
        private static byte[] ExportPfx(X509Certificate2 certificate, string password)
        {
            var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
            var entry = new Org.BouncyCastle.Pkcs.X509CertificateEntry(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate));
            var key = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(certificate.GetRSAPrivateKey()).Private;
            store.SetKeyEntry("key", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(key), new[] { entry });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
                return stream.ToArray();
            }
        }

        private static int RunHook(string hook, string arguments)
        {
            var startInfo = new ProcessStartInfo(hook, arguments) { UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                options[args[i]] = hasValue ? args[++i] : string.Empty;
            }

            return options;
        }
    }
}
