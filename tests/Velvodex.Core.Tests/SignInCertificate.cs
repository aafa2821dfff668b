using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Velvodex.Core.Tests
{
    /// <summary>
    /// The sign-in stand-in's TLS certificate, trusted through a Mono certificate store of its own (XDG_CONFIG_HOME).
    /// Made once for the tests that sign in: Mono keeps the first store it has read.
    /// </summary>
    public sealed class SignInCertificate : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velvodex-signin-" + Guid.NewGuid().ToString("N"));

        public SignInCertificate()
        {
            Directory.CreateDirectory(folder);
            string store = Path.Combine(folder, "config");
            var start = new ProcessStartInfo("sh", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-signin-cert.sh")}\" \"{folder}\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = store;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", store);
            Certificate = new X509Certificate2(Path.Combine(folder, "signin.pfx"), "standin", X509KeyStorageFlags.Exportable);
        }

        public X509Certificate2 Certificate { get; }

        public void Dispose() => Directory.Delete(folder, true);
    }

    [CollectionDefinition(Name)]
    public class SignInCollection : ICollectionFixture<SignInCertificate>
    {
        public const string Name = "sign-in";
    }
}
