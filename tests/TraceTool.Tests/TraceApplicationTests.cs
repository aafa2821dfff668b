/*
 * Each test writes an application's trace configuration in one format, loads it into a
 * TraceApplication subclass, changes a module level and saves, then reloads or reads the raw text
 * to check what was kept. A TraceApplication enumerates its modules as name and level pairs, which
 * Modules joins as Name=Level in the order they are held, so the assertions also fix that order.
 * SaveSystemSettings(true) removes modules not set on the saving instance, while false keeps them.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TraceTool.Classes;
using Xunit;

namespace TraceTool.Tests
{
    /// <summary>Loading and saving the module levels, one test per way an application keeps them.</summary>
    public class TraceApplicationTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "TraceToolTests-" + Guid.NewGuid().ToString("N"));

        static TraceApplicationTests()
        {
            // Mono keeps HKLM in files; a folder of its own keeps the tests off the machine's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "TraceToolTests-registry"));
        }

        public TraceApplicationTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>The constructors look the installation folder up through msi.dll, which Mono lacks.</summary>
        private T Create<T>(string content) where T : TraceApplication
        {
            var app = (T)Activator.CreateInstance(typeof(T), true);
            app.Name = "App";
            app.FullPath = Path.Combine(dir, "App.config");
            File.WriteAllText(app.FullPath, content);
            return app;
        }

        private static string Modules(TraceApplication app) => string.Join(",", app.Select(m => m.Key + "=" + m.Value));

        [Fact]
        public void Registry_LoadsDwordsButOptions_ResetDeletesOtherModules()
        {
            var path = @"SOFTWARE\TraceToolTests\App\CurrentVersion\Tracing";
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("Options", 1);
                key.SetValue("Net", 4);
                key.SetValue("Db", 2);
                key.SetValue("LogFile", "/var/log/ippbx/App.log", RegistryValueKind.ExpandString);
            }
            // The last argument names the key under SOFTWARE that holds App.
            var app = new TraceApplicationReg("App", "App", "TraceToolTests");
            app.LoadSystemSettings();
            Assert.True(app.IsInstalled);
            // Options and the string LogFile are not modules; of the DWORD values only Net and Db
            // load.
            Assert.Equal("Net=4,Db=2", Modules(app));
            // TraceFilePath is the folder of LogFile.
            Assert.Equal("/var/log/ippbx", app.TraceFilePath);

            // A fresh instance with only Net set saves with reset, so Db is deleted and Options is
            // rewritten from 1 to the value asserted below.
            var reset = new TraceApplicationReg("App", "App", "TraceToolTests");
            reset.SetModuleTraceLevel("Net", 7);
            reset.SaveSystemSettings(true);

            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                Assert.Equal(new[] { "LogFile", "Net", "Options" }, key.GetValueNames().OrderBy(n => n));
                Assert.Equal(7, key.GetValue("Net"));
                Assert.Equal(182, key.GetValue("Options"));
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TraceToolTests");
        }

        [Fact]
        public void File_ReadsNumericSwitches_SaveAddsMissingSwitch()
        {
            var app = Create<TraceApplicationFile>(
                "<configuration><system.diagnostics><switches><add name='Net' value='3'/><add name='Bad' value='x'/></switches>" +
                "<trace><listeners><add initializeData='App, C:\\Logs'/></listeners></trace></system.diagnostics></configuration>");
            app.LoadSystemSettings();
            // The switch with the non-numeric value x is skipped.
            Assert.Equal("Net=3", Modules(app));
            // The path is the part of initializeData after the comma, without the leading space.
            Assert.Equal("C:\\Logs", app.TraceFilePath);

            app.SetModuleTraceLevel("Db", 9);
            app.SaveSystemSettings(false);

            var saved = Create<TraceApplicationFile>(File.ReadAllText(app.FullPath));
            saved.LoadSystemSettings();
            // Net keeps 3, and Db is added as a new switch with 9.
            Assert.Equal("Net=3,Db=9", Modules(saved));
        }

        [Fact]
        public void SerilogXml_MapsLevelNames_ResetRemovesOtherOverrides()
        {
            var app = Create<TraceApplicationSerilog>(
                "<configuration><appSettings><add key='serilog:minimum-level:override:Net' value='Warning'/>" +
                "<add key='serilog:minimum-level:override:Db' value='Fatal'/><add key='other' value='1'/></appSettings></configuration>");
            app.LoadSystemSettings();
            // Serilog names map to levels: Warning gives 3 and Fatal gives 1; the key without the
            // override prefix is ignored.
            Assert.Equal("Net=3,Db=1", Modules(app));

            // Nothing is loaded into this instance, so Net is its only module and the reset drops
            // Db.
            var reset = Create<TraceApplicationSerilog>(File.ReadAllText(app.FullPath));
            reset.SetModuleTraceLevel("Net", 5);
            reset.SaveSystemSettings(true);

            var text = File.ReadAllText(app.FullPath);
            // Level 5 is written back as Verbose.
            Assert.Contains("key=\"serilog:minimum-level:override:Net\" value=\"Verbose\"", text);
            Assert.DoesNotContain("override:Db", text);
            Assert.Contains("key=\"other\"", text);
        }

        [Fact]
        public void SerilogJson_MapsAllSerilogLevels_SaveKeepsOtherOverrides()
        {
            var app = Create<TraceApplicationSerilogJson>(
                "{'Serilog':{'MinimumLevel':{'Override':{'Net':'Debug','Db':'Fatal'}},'WriteTo':[{'Args':{'path':'/var/log/App-.log'}}]}}");
            app.LoadSystemSettings();
            Assert.Equal("Net=5,Db=1", Modules(app));
            Assert.Equal("/var/log", app.TraceFilePath);

            var changed = Create<TraceApplicationSerilogJson>(File.ReadAllText(app.FullPath));
            changed.SetModuleTraceLevel("Net", 7);
            // Db is not set on this instance but survives, because this save does not reset.
            changed.SaveSystemSettings(false);

            var saved = Create<TraceApplicationSerilogJson>(File.ReadAllText(app.FullPath));
            saved.LoadSystemSettings();
            // Levels beyond Verbose are written as Error.
            Assert.Equal("Net=2,Db=1", Modules(saved));
        }

        [Fact]
        public void NlogJson_ReadsRules_SaveAddsRuleForNewModule()
        {
            var app = Create<TraceApplicationNlogJson>(
                "{'Logging':{'NLog':{'rules':[{'logger':'Net','minLevel':'Information','writeTo':'logFile'},{'logger':'All'}]}}}");
            app.LoadSystemSettings();
            Assert.Equal("Net=4", Modules(app));

            app.SetModuleTraceLevel("Db", 3);
            app.SaveSystemSettings(false);

            var saved = Create<TraceApplicationNlogJson>(File.ReadAllText(app.FullPath));
            saved.LoadSystemSettings();
            Assert.Equal("Net=4,Db=3", Modules(saved));
            // The text after "Db" still holds a writeTo of logFile, so the added rule writes to
            // the existing target.
            Assert.Contains("\"writeTo\": \"logFile\"", File.ReadAllText(app.FullPath).Split(new[] { "\"Db\"" }, StringSplitOptions.None)[1]);
        }

        [Fact]
        public void GetDifferences_KeepsOneSidedModulesAndResolvesConflictsByMode()
        {
            // {} parses as an empty configuration; these instances are filled only through
            // SetModuleTraceLevel.
            var current = Create<TraceApplicationNlogJson>("{}");
            var standard = Create<TraceApplicationNlogJson>("{}");
            current.SetModuleTraceLevel("Same", 4);
            standard.SetModuleTraceLevel("Same", 4);
            current.SetModuleTraceLevel("Both", 7);
            standard.SetModuleTraceLevel("Both", 3);
            current.SetModuleTraceLevel("OnlyCurrent", 1);

            // Same is equal on both sides and drops out, and OnlyCurrent appears with its level.
            // Both conflicts, with 7 on the argument and 3 here, and UseArgumentLevel takes 7.
            Assert.Equal("OnlyCurrent=1,Both=7", Modules(standard.GetDifferences(current, TraceApplication.Differences.UseArgumentLevel)));
            // LowerLevel takes the lower of 7 and 3.
            Assert.Equal("OnlyCurrent=1,Both=3", Modules(standard.GetDifferences(current, TraceApplication.Differences.LowerLevel)));
        }
    }
}
