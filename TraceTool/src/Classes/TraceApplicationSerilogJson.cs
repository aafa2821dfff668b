/*
 * Reads and writes Serilog settings in a JSON file. Module levels are the properties of the
 * Serilog.MinimumLevel.Override object, each mapping a module name to a level name, and the log
 * directory comes from the path argument of the first Serilog.WriteTo entry. Unlike the XML
 * variant, the two level mappings here round-trip every level from 0 to 6 unchanged. Each
 * operation parses the file again through GetJsonDocument, and writes replace the file through
 * SaveJsonDocument with retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TraceTool.Classes
{
    public class TraceApplicationSerilogJson : TraceApplication
    {
        public string OemName { get; private set; }

        public TraceApplicationSerilogJson(string name, string filename, string oemName)
        {
            // Only the 64-bit installation directory is checked, and this constructor does not set
            // Is64Bit, so it keeps its default of false.
            string installationPath = IpPbxConfiguration.GetInstallationPathIpPbxX64();

            Name = name;
            OemName = oemName;
            FullPath = Path.Combine(installationPath, filename);
            IsInstalled = File.Exists(FullPath);
        }

        /// <summary>
        /// Used by GetDifferences to create an empty container without touching the disk.
        /// </summary>
        TraceApplicationSerilogJson()
        {
        }

        public override string TraceFilePath
        {
            get { return GetFilePath(); }
            set { SetFilePath(value); }
        }

        public override void LoadSystemSettings()
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            // Nothing is loaded when Override is missing or is not an object.
            if (!(GetJsonDocument().SelectToken("Serilog.MinimumLevel.Override") is JObject traceLevelModules))
            {
                return;
            }

            foreach (JProperty trace in traceLevelModules.Properties())
            {
                // ToString on a string value gives its raw text, which ToTraceLevel matches
                // case-insensitively; unknown names load as 0.
                SetModuleTraceLevel(trace.Name, ToTraceLevel(trace.Value.ToString()));
            }
        }

        public override void SaveSystemSettings(bool deleteBeforeSave)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            var jsonDocument = GetJsonDocument();
            if (jsonDocument != null)
            {
                // Without an Override object nothing is written.
                if (!(jsonDocument.SelectToken("Serilog.MinimumLevel.Override") is JObject traceLevelModules))
                {
                    return;
                }

                if (deleteBeforeSave)
                {
                    // Clears every override, so the file ends up with exactly the modules in
                    // Modules.
                    traceLevelModules.RemoveAll();
                }

                SetTraceLevelNodes(traceLevelModules);
            }

            SaveJsonDocument(jsonDocument);
        }

        public override TraceApplication GetDifferences(TraceApplication traceApplication, Differences diffMode)
        {
            TraceApplicationSerilogJson traceApplicationDiff = new TraceApplicationSerilogJson()
            {
                Name = Name,
                FullPath = FullPath,
                OemName = OemName
            };

            GetDifferences(traceApplicationDiff, traceApplication, diffMode);

            return traceApplicationDiff;
        }

        void SetTraceLevelNodes(JObject traceLevelNode)
        {
            foreach (KeyValuePair<string, uint> module in Modules)
            {
                // The indexer replaces an existing property or adds a new one, so no separate
                // lookup is needed.
                traceLevelNode[module.Key] = ToSerilogTraceLevel(module.Value);
            }
        }

        /// <summary>
        /// Accepts only full names, case-insensitively; anything else, including "Warn" or "Info",
        /// loads as 0.
        /// </summary>
        static uint ToTraceLevel(string serilogLevel)
        {
            // Serilog.Events.LogEventLevel [Verbose, Debug, Information, Warning, Error, Fatal, Off]
            // We need to map the Serilog Levels to the TraceTool levels (IpPbx_CM.TraceLevel).
            switch (serilogLevel.ToLowerInvariant())
            {
                case "off":
                    return 0;
                case "fatal":
                    return 1;
                case "error":
                    return 2;
                case "warning":
                    return 3;
                case "information":
                    return 4;
                case "debug":
                    return 5;
                case "verbose":
                    return 6;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Example round trips: 5 -&gt; "Debug" -&gt; 5 and 1 -&gt; "Fatal" -&gt; 1; only values
        /// above 6 change, since they are written as "Error" and load back as 2.
        /// </summary>
        static string ToSerilogTraceLevel(uint level)
        {
            // Serilog.Events.LogEventLevel [Verbose, Debug, Information, Warning, Error, Fatal, Off]
            // We need to map the Serilog Levels to the TraceTool levels (IpPbx_CM.TraceLevel).
            switch (level)
            {
                case 0: // Off
                    return "Off";
                case 1: // Fatal
                    return "Fatal";
                case 2: // Error
                    return "Error";
                case 3: // Warn
                    return "Warning";
                case 4: // Info
                    return "Information";
                case 5: // Debug
                    return "Debug";
                case 6: // Verbose
                    return "Verbose";
                default:
                    return "Error";
            }
        }

        string GetFilePath()
        {
            if (!File.Exists(FullPath))
            {
                return null;
            }

            string fullPath = GetJsonDocument().SelectToken("Serilog.WriteTo[0].Args.path")?.Value<string>();
            // Path.GetDirectoryName returns null for a null input, so a missing path yields null;
            // "C:\Logs\Svc-.log" yields "C:\Logs".
            return Path.GetDirectoryName(fullPath);
        }

        JToken GetJsonDocument()
        {
            if (!File.Exists(FullPath))
            {
                return null;
            }

            using (StreamReader r = File.OpenText(FullPath))
            {
                return JToken.ReadFrom(new JsonTextReader(r));
            }
        }

        void SetFilePath(string value)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            // Example: value "C:\Logs" and Name "Svc" give "C:\Logs\Svc-.log", which GetFilePath
            // reads back as "C:\Logs".
            string newFileName = $@"{value}\{Name}-.log";

            var jsonDocument = GetJsonDocument();
            // Only the first WriteTo sink is changed; if it has no Args object, the document is
            // saved unchanged.
            if (jsonDocument.SelectToken("Serilog.WriteTo[0].Args") is JObject fileArgs)
            {
                fileArgs["path"] = newFileName;
            }

            SaveJsonDocument(jsonDocument);
        }

        void SaveJsonDocument(JToken jsonDocument)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    // File.CreateText truncates the file first; an IOException is retried, up to
                    // five attempts with waits of 250 to 1000 ms, before it is rethrown.
                    using (StreamWriter jsonFile = File.CreateText(FullPath))
                    using (JsonTextWriter writer = new JsonTextWriter(jsonFile))
                    {
                        writer.Formatting = Formatting.Indented;
                        jsonDocument.WriteTo(writer);
                    }

                    break;
                }
                catch (IOException)
                {
                    if (++retries > 4)
                    {
                        throw;
                    }
                    Thread.Sleep(retries * 250);
                }
            }
        }
    }
}
