/*
 * Reads and writes trace levels in an XML application configuration file. Each module is a
 * switches/add element under system.diagnostics with a numeric value attribute, and the trace file
 * directory is the text after the last comma in the first trace listener's initializeData
 * attribute. The constructor looks for the file under the 64-bit installation directory and falls
 * back to the 32-bit one. Reading or writing the path and loading or saving levels each reload the
 * file from disk, and every write goes through SaveXml, which retries on I/O errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace TraceTool.Classes
{
    public class TraceApplicationFile : TraceApplication
    {
        public TraceApplicationFile(string name, string filename)
        {
            string installationPath = IpPbxConfiguration.GetInstallationPathIpPbxX64();

            Name = name;
            FullPath = Path.Combine(installationPath, filename);
            IsInstalled = File.Exists(FullPath);
            // Is64Bit comes from the first probe only, so it is true just when the file exists
            // under the 64-bit path; if neither copy exists, FullPath ends up at the 32-bit
            // location with IsInstalled false.
            Is64Bit = IsInstalled;

            if (!IsInstalled)
            {
                // Check 32-bit version
                installationPath = IpPbxConfiguration.GetInstallationPathIpPbxX86();
                FullPath = Path.Combine(installationPath, filename);
                IsInstalled = File.Exists(FullPath);
            }
        }

        /// <summary>
        /// Used by GetDifferences to build an empty container that copies Name and FullPath without
        /// probing the disk.
        /// </summary>
        TraceApplicationFile()
        {
        }

        public override string TraceFilePath
        {
            get
            {
                // Example: an initializeData of "a, b" yields "b"; a missing file, listener or
                // attribute, or a value with no comma, yields an empty string.
                XmlAttribute attr = GetFirstListenerNodeData();
                if (attr == null)
                {
                    return "";
                }
                else
                {
                    string text = attr.Value;
                    int i = text.LastIndexOf(',');
                    if (i < 0)
                    {
                        return "";
                    }
                    else
                    {
                        return text.Substring(i + 1).Trim();
                    }
                }
            }

            set
            {
                XmlAttribute attr = GetFirstListenerNodeData();
                if(attr == null)
                {
                    return;
                }

                string text = attr.Value;
                // Everything after the last comma is replaced, or ", value" is appended when there
                // is no comma: "a, old" becomes "a, new". A missing attribute makes the setter do
                // nothing.
                int i = text.LastIndexOf(',');
                if (i < 0)
                {
                    text += ", " + value;
                }
                else
                {
                    text = text.Substring(0, i) + ", " + value;
                }
                attr.Value = text;
                // The attribute belongs to the document GetFirstListenerNodeData has just loaded,
                // so saving its OwnerDocument rewrites the whole file from that fresh copy.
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

            System.Xml.XmlNodeList traceLevelNodes = xmlDoc.DocumentElement?.SelectNodes("/configuration/system.diagnostics/switches/add");
            if (traceLevelNodes == null || traceLevelNodes.Count == 0)
            {
                return;
            }

            // Entries already in Modules are kept, so this merges the file's switches into the
            // current state rather than replacing it.
            foreach (System.Xml.XmlNode node in traceLevelNodes)
            {
                if (node.Attributes?["name"] != null && node.Attributes?["value"] != null)
                {
                    try
                    {
                        // Non-numeric, negative or too-large values make Convert throw, and the
                        // empty catch skips that switch.
                        uint traceLevel = System.Convert.ToUInt32(node.Attributes["value"].Value);
                        SetModuleTraceLevel(node.Attributes["name"].Value, traceLevel);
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

            XmlNode xmlNodeSwitches = xmlDoc.DocumentElement?.SelectSingleNode("/configuration/system.diagnostics/switches");
            if(xmlNodeSwitches == null)
            {
                return;
            }

            // Removing every add child first leaves the file holding exactly the modules in
            // Modules; without it, switches missing from Modules keep their old values.
            if (deleteBeforeSave)
            {
                DeleteExistingSwitchNodes(xmlNodeSwitches);
            }

            foreach (KeyValuePair<string, uint> traceModule in Modules)
            {
                // Reuses the switch whose name attribute matches, otherwise appends a new one
                // carrying only a name, which the value step below completes.
                XmlNode xmlNodeSwitch = xmlNodeSwitches.SelectSingleNode($"add[@name='{traceModule.Key}']") ??
                                        AddMissingSwitchNode(xmlDoc, xmlNodeSwitches, traceModule);

                // If attribute value does not exist yet, create the attribute
                if (xmlNodeSwitch.Attributes?["value"] == null)
                {
                    if (xmlDoc.CreateNode(XmlNodeType.Attribute, "value", null /* namespaceURI */) is XmlAttribute valueAttr)
                    {
                        xmlNodeSwitch.Attributes?.Append(valueAttr);
                    }
                }

                // Set value of attribute
                if (xmlNodeSwitch.Attributes != null) xmlNodeSwitch.Attributes["value"].Value = traceModule.Value.ToString();
            }

            SaveXml(xmlDoc);
        }

        public override TraceApplication GetDifferences(TraceApplication TraceApplication, Differences diffMode)
        {
            TraceApplicationFile traceApplicationDiff = new TraceApplicationFile() { Name = this.Name, FullPath = this.FullPath };
            GetDifferences(traceApplicationDiff, TraceApplication, diffMode);

            return traceApplicationDiff;
        }

        static void DeleteExistingSwitchNodes(XmlNode xmlNodeSwitches)
        {
            XmlNodeList switchNodes = xmlNodeSwitches.SelectNodes("add");
            if(switchNodes == null)
            {
                return;
            }

            // The matches are copied into a list before removal, so detaching nodes doesn't
            // disturb the node list being enumerated.
            foreach (XmlNode switchNode in switchNodes.Cast<XmlNode>().ToList())
            {
                xmlNodeSwitches.RemoveChild(switchNode);
            }
        }

        /// <summary>
        /// The new element gets only the name attribute; the caller adds the value attribute.
        /// </summary>
        static XmlNode AddMissingSwitchNode(XmlDocument xmlDocument, XmlNode xmlNodeSwitches, KeyValuePair<string, uint> traceModule)
        {
            // switch node is missing. Create a node for that switch
            XmlNode xmlNodeSwitch = xmlDocument.CreateNode(XmlNodeType.Element, "add", null /* namespaceURI */);
            xmlNodeSwitches.AppendChild(xmlNodeSwitch);

            if (!(xmlDocument.CreateNode(XmlNodeType.Attribute, "name", null /* namespaceURI */) is XmlAttribute nameAttr))
                return xmlNodeSwitch;

            nameAttr.Value = traceModule.Key;
            xmlNodeSwitch.Attributes?.Append(nameAttr);

            return xmlNodeSwitch;
        }

        XmlAttribute GetFirstListenerNodeData()
        {
            // Loads a fresh document on every call and returns the attribute still attached to it,
            // which lets the TraceFilePath setter edit it and save through OwnerDocument.
            if (!File.Exists(FullPath)) return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(FullPath);

            XmlNode xmlNodeListener = xmlDoc.DocumentElement?.SelectSingleNode("/configuration/system.diagnostics/trace/listeners/add");
            if (xmlNodeListener == null) return null;

            return xmlNodeListener.Attributes?["initializeData"];
        }

        static void SaveXml(XmlDocument xmlDoc)
        {
            int retries = 0;
            // The target path comes from BaseURI, which XmlDocument.Load set to the file's URI;
            // LocalPath turns it back into a file-system path.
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
                    // At most five attempts: failures wait 250, 500, 750 and 1000 ms (2.5 s in
                    // all), and the fifth IOException is rethrown; other exceptions propagate at
                    // once.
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
