/*
 * Runs the built TraceTool program and the test executable under mono in child processes against a
 * prepared installation. The setup is a registry Tracing key that points the log at a temp folder,
 * two logs and four dated zips with set write times, and a machine-wide settings file that limits
 * clean-up to two files. Each test checks the files or settings the process left behind. Dispose
 * deletes the registry tree and the folder, then restores the settings text captured when the
 * instance was created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using TraceTool.Classes;
using Xunit;

namespace TraceTool.Tests
{
    /// <summary>
    /// The program's jobs on an installed application (IpPbxSrv in TraceApplication.xml) whose trace
    /// folder holds an old log, the current one and dated zips. The program runs in processes of its
    /// own: it reads its files from its folder. Its settings file is the machine's; it is put back.
    /// </summary>
    [Collection("TraceTool settings")]
    public class InstalledApplicationTests : IDisposable
    {
        private const string TracingKey = @"SOFTWARE\IpPbx\IpPbxSrv\CurrentVersion\Tracing";
        private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IpPbx", "TraceTool.xml");
        private readonly string dir = Path.Combine(Path.GetTempPath(), "TraceToolTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the file before the
        /// constructor overwrites it.
        /// </summary>
        private readonly string settingsBefore = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;

        static InstalledApplicationTests()
        {
            // The registry of TraceApplicationTests, handed on to the program.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "TraceToolTests-registry"));
        }

        public InstalledApplicationTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            Write("IpPbxSrv-20240101-120000.log", new DateTime(2024, 1, 1, 12, 0, 0));
            // This log's write time is now, so it counts as the current trace and stays unzipped.
            Write("IpPbxSrv-20240102-120000.log", DateTime.Now);
            for (var day = 1; day <= 4; day++)
            {
                Write($"IpPbxSrv-2023120{day}-120000.log.zip", new DateTime(2023, 12, day, 12, 0, 0));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(TracingKey))
            {
                // The program finds the trace folder through this path.
                key.SetValue("LogFile", Path.Combine(dir, "IpPbxSrv.log"), RegistryValueKind.ExpandString);
                key.SetValue("IpPbxSrv", 3, RegistryValueKind.DWord);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // A Files limit with Value 2 keeps two zips after clean-up.
            File.WriteAllText(SettingsFile, "<TraceToolSettings xmlns='http://www.oblero.de/TraceTool/Settings'><CleanUp><Limit Schema='Files' Value='2' /></CleanUp></TraceToolSettings>");
        }

        public void Dispose()
        {
            // Deletes the whole IpPbx tree, not only the Tracing key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IpPbx");
            Directory.Delete(dir, true);
            if (settingsBefore == null)
            {
                File.Delete(SettingsFile);
            }
            else
            {
                File.WriteAllText(SettingsFile, settingsBefore);
            }
        }

        private void Write(string name, DateTime time)
        {
            File.WriteAllText(Path.Combine(dir, name), name);
            File.SetLastWriteTime(Path.Combine(dir, name), time);
        }

        private static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)}\" {arguments}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and block the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                // The wait is capped at two minutes, and the combined output becomes the failure
                // message.
                Assert.True(process.WaitForExit(120000) && process.ExitCode == 0, output);
                return output;
            }
        }

        [Fact]
        public void CompressCleanup_ZipsTheOldTrace_AndKeepsTheNewestZips()
        {
            var output = Run("TraceTool.exe", "/compress /cleanup");

            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f);
            // The old log is zipped, which gives five zips together with the four dated ones;
            // clean-up keeps the two newest, and the current log is left as it is.
            Assert.True(new[] { "IpPbxSrv-20231204-120000.log.zip", "IpPbxSrv-20240101-120000.log.zip", "IpPbxSrv-20240102-120000.log" }.SequenceEqual(files), output);
        }

        [Fact]
        public void CollectWizard_CollectsTheTracesAndSystemInformation_UploadSavesTheZip()
        {
            var output = Run("TraceTool.Tests.exe", $"collect \"{Path.Combine(dir, "out")}\" \"Calls drop after 30 s\"");

            var zip = Assert.Single(Directory.GetFiles(Path.Combine(dir, "out")));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Six entries: the two logs and the four zips.
                Assert.True(archive.Entries.Count(e => e.Name.StartsWith("IpPbxSrv-")) == 6, output);
                using (var reader = new StreamReader(archive.GetEntry("TraceToolSysinfo.xml").Open()))
                {
                    Assert.Contains("<ProblemDescription>Calls drop after 30 s</ProblemDescription>", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void Default_AfterALevelAndTheCleanUpCountAreSet_KeepsTheCount()
        {
            // Starting from empty settings shows that the count comes from this run, not from the
            // constructor's file.
            File.WriteAllText(SettingsFile, "<TraceToolSettings xmlns='http://www.oblero.de/TraceTool/Settings' />");

            var output = Run("TraceTool.Tests.exe", "default 3");

            // AutoCleanUp reads the settings file that the child process wrote.
            var cleanUp = new AutoCleanUp();
            Assert.True(cleanUp.LimitSchema == TraceToolSettings.CleanUpLimit.Files && cleanUp.LimitValue == 3, output);
        }
    }
}
