/*
 * Reads and writes NLog settings kept in a JSON file under Logging.NLog. Each module is an element
 * of the rules array whose logger property is the module name and whose minLevel is a level name,
 * and the log directory is derived from targets.logfile.fileName. ToTraceLevel and
 * ToNlogTraceLevel map level names to and from the base class's numeric scale. Every read parses
 * the whole file again through GetJsonDocument, and every write replaces the file with indented
 * JSON through SaveJsonDocument, retrying on I/O errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TraceTool.Classes
{
    public class TraceApplicationNlogJson : TraceApplication
    {
        public string OemName { get; private set; }

        public TraceApplicationNlogJson(string name, string filename, string oemName)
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
        TraceApplicationNlogJson()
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

            var logModuleNodes = GetJsonDocument().SelectTokens("Logging.NLog.rules[*]");
            if(logModuleNodes == null)
            {
                return;
            }

            // Rules lacking logger or minLevel are skipped; if two rules name the same logger, the
            // later one's level wins because SetModuleTraceLevel overwrites.
            foreach (var logModuleNode in logModuleNodes)
            {
                var moduleNameNode = logModuleNode.SelectToken("logger");
                if (moduleNameNode != null)
                {
                    var traceLevelNode = logModuleNode.SelectToken("minLevel");
                    if (traceLevelNode != null)
                    {
                        // An unrecognised minLevel loads as 0 (Off).
                        SetModuleTraceLevel(moduleNameNode.Value<string>(), ToTraceLevel(traceLevelNode.Value<string>()));
                    }
                }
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
                var modulesNode = jsonDocument.SelectToken("Logging.NLog.rules");
                if (modulesNode == null)
                {
                    // Without a rules array nothing is written.
                    return;
                }

                // Empties the whole rules array, including rules with no logger, so only the
                // modules in Modules are written back.
                if (deleteBeforeSave)
                {
                    DeleteExistingTraceLevelNodes(modulesNode);
                }

                SetTraceLevelNodes(modulesNode);
            }

            SaveJsonDocument(jsonDocument);
        }

        public override TraceApplication GetDifferences(TraceApplication traceApplication, Differences diffMode)
        {
            TraceApplicationNlogJson traceApplicationDiff = new TraceApplicationNlogJson()
            {
                Name = Name,
                FullPath = FullPath,
                OemName = OemName
            };

            GetDifferences(traceApplicationDiff, traceApplication, diffMode);

            return traceApplicationDiff;
        }

        void SetTraceLevelNodes(JToken modulesNode)
        {
            foreach (KeyValuePair<string, uint> module in Modules)
            {
                // The JSONPath filter finds the rule whose logger equals the module name;
                // SelectToken throws a JsonException when more than one rule matches.
                var moduleNode = modulesNode.SelectToken($"[?(@.logger == '{module.Key}')]") as JObject;
                // New rules are appended only when rules is a JSON array; otherwise this module is
                // not written.
                if (moduleNode == null)
                {
                    // create a new logger node
                    (modulesNode as JArray)?.Add(new JObject(
                        new JProperty("logger", module.Key),
                        new JProperty("minLevel", ToNlogTraceLevel(module.Value)),
                        new JProperty("writeTo", "logFile")));
                }
                else
                {
                    // Only minLevel changes on an existing rule; its writeTo and other properties
                    // stay as they were.
                    moduleNode["minLevel"] = ToNlogTraceLevel(module.Value);
                }
            }
        }

        static void DeleteExistingTraceLevelNodes(JToken moduleNode)
        {
            (moduleNode as JArray)?.RemoveAll();
        }

        /// <summary>
        /// Only the names listed here are recognised. Any other name loads as 0 (Off).
        /// </summary>
        static uint ToTraceLevel(string serilogLevel)
        {
            // NLog.LogLevel [Trace, Debug, Info, Warn, Error, Fatal, Off]
            // We need to map the NLog Levels to the TraceTool levels (IpPbx_CM.TraceLevel).
            switch (serilogLevel.ToLowerInvariant())
            {
                // Matching is case-insensitive, so "Warn", "warning" and "WARN" all give 3, and
                // "Trace" gives 6.
                case "off":
                    return 0;
                case "fatal":
                    return 1;
                case "error":
                    return 2;
                case "warning":
                case "warn":
                    return 3;
                case "information":
                case "info":
                    return 4;
                case "debug":
                    return 5;
                case "verbose":
                case "trace":
                    return 6;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes names that ToTraceLevel reads back: 3 -&gt; "Warning" -&gt; 3 and 4 -&gt;
        /// "Information" -&gt; 4 survive a round trip, while 1 -&gt; "Error" loads back as 2, 5
        /// -&gt; "Verbose" loads back as 6, and any level above 6 is written as "Error".
        /// </summary>
        static string ToNlogTraceLevel(uint level)
        {
            // NLog.LogLevel [Trace, Debug, Info, Warn, Error, Fatal, Off]
            // We need to map the NLog Levels to the TraceTool levels (IpPbx_CM.TraceLevel).
            switch (level)
            {
                case 0: // Off
                    return "Off";
                case 1: // Fatal
                    return "Error";
                case 2: // Error
                    return "Error";
                case 3: // Warn
                    return "Warning";
                case 4: // Info
                    return "Information";
                case 5: // Debug
                    return "Verbose";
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

            string fileName = GetJsonDocument().SelectToken("Logging.NLog.targets.logfile.fileName")?.Value<string>();
            if (fileName == null)
            {
                return null;
            }

            // Keeps the text before the first '-' and returns its directory:
            // "C:\Logs\Svc-${...}.log" gives "C:\Logs\Svc" and then "C:\Logs". Unlike the XML
            // variants, a missing file or fileName yields null rather than an empty string.
            string[] dateAndFileName = fileName.Split('-');
            if (dateAndFileName.Length == 0)
            {
                return null;
            }

            return Path.GetDirectoryName(dateAndFileName[0]);
        }

        JToken GetJsonDocument()
        {
            if (!File.Exists(FullPath))
            {
                return null;
            }

            using (StreamReader r = File.OpenText(FullPath))
            {
                // A missing file yields null; parse errors propagate to the caller.
                return JToken.ReadFrom(new JsonTextReader(r));
            }
        }

        void SetFilePath(string value)
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            // Produces
            // value\Name-${cached:cached=true:inner=${date:format=yyyyMMdd-HHmmss}:cacheKey=${shortdate}}.log,
            // with the literal braces emitted through interpolated "{" and "}" strings. With value
            // "C:\Logs" and Name "Svc", GetFilePath reads this back as "C:\Logs".
            string newFileName = $@"{value}\{Name}-${"{"}cached:cached=true:inner=${"{"}date:format=yyyyMMdd-HHmmss{"}"}:cacheKey=${"{"}shortdate{"}"}{"}"}.log";

            var jsonDocument = GetJsonDocument();
            // If targets.logfile is not an object, the document is still saved, unchanged.
            if (jsonDocument.SelectToken("Logging.NLog.targets.logfile") is JObject logFileArgs)
            {
                logFileArgs["fileName"] = newFileName;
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
                    // File.CreateText truncates the file before writing; the retry loop uses the
                    // same five attempts and 250 to 1000 ms waits as the XML save.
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
