/*
 * Reads and writes Serilog settings stored as appSettings add entries in an XML configuration
 * file. Each module's level is an entry whose key is SERILOG_TRACE_LEVEL_PREFIX followed by the
 * module name and whose value is a level name. The log file path is the entry keyed by
 * SERILOG_PREFIX plus write-to:File.path. ToTraceLevel and ToSerilogTraceLevel convert level names
 * to and from the base class's numeric scale, and each operation reloads the file and writes
 * through SaveXml, which retries on I/O errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace TraceTool.Classes
{
    public class TraceApplicationSerilog : TraceApplication
    {
        const string SERILOG_PREFIX = "filelogger:serilog:";
        /// <summary>
        /// The XPath in LoadSystemSettings spells this prefix out literally, so changing the
        /// constant means changing that query too.
        /// </summary>
        const string SERILOG_TRACE_LEVEL_PREFIX = "serilog:minimum-level:override:";

        public TraceApplicationSerilog(string name, string filename)
        {
            // Only the 64-bit installation directory is checked, and this constructor does not set
            // Is64Bit, so it keeps its default of false.
            string installationPath = IpPbxConfiguration.GetInstallationPathIpPbxX64();

            Name = name;
            FullPath = Path.Combine(installationPath, filename);
            IsInstalled = File.Exists(FullPath);
        }

        /// <summary>
        /// Used by GetDifferences to create an empty container without touching the disk.
        /// </summary>
        TraceApplicationSerilog()
        {
        }

        public override string TraceFilePath
        {
            get
            {
                XmlAttribute attr = GetFilePathConfigurationNode();
                string s = attr == null ? "" : attr.Value;
                // Example: "C:\Logs\Svc-.log" yields "C:\Logs"; a missing file or entry, or an
                // empty value, yields an empty string.
                return string.IsNullOrEmpty(s) ? "" : Path.GetDirectoryName(s);
            }

            set
            {
                XmlAttribute attr = GetFilePathConfigurationNode();
                if(attr == null)
                {
                    return;
                }

                // Replaces the whole value: "C:\Logs" with Name "Svc" becomes "C:\Logs\Svc-.log",
                // which the getter reads back as "C:\Logs". The attribute comes from a freshly
                // loaded document, so saving OwnerDocument rewrites the file from that copy.
                attr.Value = Path.Combine(value, Name + "-.log");
                SaveXml(attr.OwnerDocument);
            }
        }

        public override void LoadSystemSettings()
        {
            if (!File.Exists(FullPath))
            {
                return;
            }

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(FullPath);

            // Selects only appSettings entries whose key starts with the trace-level prefix,
            // leaving the file path and other settings out.
            System.Xml.XmlNodeList traceLevelNodes = xmlDoc.DocumentElement?.SelectNodes("/configuration/appSettings/add[@key[starts-with(.,'serilog:minimum-level:override:')]]");
            if (traceLevelNodes == null || traceLevelNodes.Count == 0)
            {
                return;
            }

            foreach (System.Xml.XmlNode node in traceLevelNodes)
            {
                if (node.Attributes?["key"] != null && node.Attributes?["value"] != null)
                {
                    try
                    {
                        // Unknown level names load as 0 (Off); if conversion throws, the empty
                        // catch skips the entry.
                        uint traceLevel = ToTraceLevel(node.Attributes["value"].Value);
                        // Stripping the prefix recovers the module name: the key
                        // "serilog:minimum-level:override:Svc" becomes "Svc".
                        string moduleName = node.Attributes["key"].Value.Replace(SERILOG_TRACE_LEVEL_PREFIX, "");

                        SetModuleTraceLevel(moduleName, traceLevel);
                    }
                    catch
                    {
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

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(FullPath);

            if (xmlDoc.DocumentElement != null)
            {
                // Without an appSettings element nothing is written.
                var appSettingsNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/appSettings");
                if(appSettingsNode == null)
                {
                    return;
                }

                // Deletes only the prefixed level entries, so the file path and unrelated settings
                // survive; the modules in Modules are then written back.
                if (deleteBeforeSave)
                {
                    DeleteExistingTraceLevelNodes(appSettingsNode);
                }

                SetTraceLevelXmlNodes(xmlDoc, appSettingsNode);
            }

            SaveXml(xmlDoc);
        }

        public override TraceApplication GetDifferences(TraceApplication traceApplication, Differences diffMode)
        {
            TraceApplicationSerilog traceApplicationDiff = new TraceApplicationSerilog()
            {
                Name = Name,
                FullPath = FullPath
            };
            GetDifferences(traceApplicationDiff, traceApplication, diffMode);

            return traceApplicationDiff;
        }

        void SetTraceLevelXmlNodes(XmlDocument xmlDoc, XmlNode appSettingsNode)
        {
            foreach (KeyValuePair<string, uint> traceModule in Modules)
            {
                // Looks the module up by its full prefixed key, so a module not yet in the file
                // gets a new entry appended at the end of appSettings.
                XmlNode traceLevelForModuleNode = appSettingsNode.SelectSingleNode($"add[@key='{SERILOG_TRACE_LEVEL_PREFIX}{traceModule.Key}']");

                // If node for trace level of module does not exist yet, create a node for it
                if (traceLevelForModuleNode == null)
                {
                    // The new element gets only its key here; the value attribute is added by the
                    // step below, which also covers existing entries that lack one.
                    traceLevelForModuleNode = xmlDoc.CreateNode(XmlNodeType.Element, "add", null /* namespaceURI */);
                    appSettingsNode.AppendChild(traceLevelForModuleNode);

                    XmlAttribute keyAttr = xmlDoc.CreateNode(XmlNodeType.Attribute, "key", null /* namespaceURI */) as XmlAttribute;
                    if (keyAttr != null)
                    {
                        keyAttr.Value = SERILOG_TRACE_LEVEL_PREFIX + traceModule.Key;
                        traceLevelForModuleNode.Attributes?.Append(keyAttr);
                    }
                }

                // If attribute value does not exist yet, create the attribute
                if (traceLevelForModuleNode.Attributes?["value"] == null)
                {
                    if (xmlDoc.CreateNode(XmlNodeType.Attribute, "value", null /* namespaceURI */) is XmlAttribute valueAttr)
                    {
                        traceLevelForModuleNode.Attributes?.Append(valueAttr);
                    }
                }

                // Set value of attribute
                if (traceLevelForModuleNode.Attributes != null) traceLevelForModuleNode.Attributes["value"].Value = ToSerilogTraceLevel(traceModule.Value);
            }
        }

        static void DeleteExistingTraceLevelNodes(XmlNode appSettingsNode)
        {
            XmlNodeList traceLevelNodes = appSettingsNode.SelectNodes($"add[@key[starts-with(.,'{SERILOG_TRACE_LEVEL_PREFIX}')]]");
            if (traceLevelNodes == null)
            {
                return;
            }

            // Copied into a list before removal, so detaching nodes doesn't disturb the
            // enumeration.
            foreach (XmlNode traceLevelNode in traceLevelNodes.Cast<XmlNode>().ToList())
            {
                appSettingsNode.RemoveChild(traceLevelNode);
            }
        }

        /// <summary>
        /// Only full names are accepted, case-insensitively: "Warning" gives 3, but "Warn" or
        /// "Info" fall to the default and load as 0.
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

        static string ToSerilogTraceLevel(uint level)
        {
            // Serilog.Events.LogEventLevel [Verbose, Debug, Information, Warning, Error, Fatal, Off]
            // We need to map the Serilog Levels to the TraceTool levels (IpPbx_CM.TraceLevel).
            switch (level)
            {
                case 0: // Off
                    return "Off";
                case 1: // Fatal
                    // Saving is lossy: 1 saves as Error and loads back as 2, and 5 saves as
                    // Verbose and loads back as 6. Fatal and Debug load as 1 and 5.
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
                // Levels above 6 are also written as "Error" and load back as 2.
                default:
                    return "Error";
            }
        }

        XmlAttribute GetFilePathConfigurationNode()
        {
            if (!File.Exists(FullPath))
            {
                return null;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(FullPath);

            // Reloads the file on each call and returns the value attribute still attached to that
            // document, or null when the file or the entry is missing.
            XmlNode traceLevelNode = xmlDoc.DocumentElement?.SelectSingleNode($"/configuration/appSettings/add[@key='{SERILOG_PREFIX}write-to:File.path']");
            return traceLevelNode?.Attributes?["value"];
        }

        static void SaveXml(XmlDocument xmlDoc)
        {
            int retries = 0;
            // BaseURI is the file URI set by XmlDocument.Load, so the save targets the same file
            // that was read.
            Uri configFilePath = new Uri(xmlDoc.BaseURI);

            while (true)
            {
                try
                {
                    xmlDoc.Save(configFilePath.LocalPath);
                    break;
                }
                catch (IOException)
                {
                    // At most five attempts, with waits of 250, 500, 750 and 1000 ms between them
                    // before the last IOException is rethrown; only IOException is retried.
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
