/*
 * Builds one trace application for each TraceApplication element in the TraceApplication.xml
 * description file beside the executable, choosing its backend class by which source attribute the
 * element carries. Module levels then move between two stores: LoadXML and SaveXML exchange them
 * with a trace-level file, while Load, Save and SaveReset exchange them with each application's
 * live settings through LoadSystemSettings and SaveSystemSettings. Because LoadXML and Load both
 * set levels through SetModuleTraceLevel, the order of the two calls decides which source is
 * applied last. GetDifference and Equals pair the applications of two sets by name, so both sets
 * are expected to come from the same description file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using TraceTool.Properties;

namespace TraceTool.Classes
{
    /// <summary>
    /// A set of trace applications read from TraceApplication.xml beside the executable, each with
    /// its module levels.
    /// </summary>
    internal class TraceLevelSet
    {
        /// <summary>
        /// Trace-level files use this namespace: LoadXML selects only root and module elements in
        /// it, and SaveXML writes every element in it through AppendNode.
        /// </summary>
        private static readonly string XmlNsTraceLevel = "http://www.oblero.de/TraceTool/TraceLevels";
        /// <summary>
        /// Only TraceApplication elements in this namespace are taken from the description file;
        /// the constructor skips all others.
        /// </summary>
        private static readonly string XmlNSTraceApplication = "http://www.oblero.de/TraceTool/TraceApplications";

        /// <summary>
        /// Passed to the registry and JSON-based applications, which build their locations from it,
        /// and copied into the set built by GetDifference.
        /// </summary>
        private string oemName;
        /// <summary>
        /// Keyed by application name; a name appearing twice, or one node with two source
        /// attributes, makes Add throw.
        /// </summary>
        private readonly Dictionary<string, TraceApplication> traceApplications =
            new Dictionary<string, TraceApplication>();

        /// <summary>
        /// LoadXML fills this from the root Name attribute and SaveXML writes it back as that
        /// attribute; it stays empty when the file has none.
        /// </summary>
        public string Name { get; set; } = "";

        public TraceLevelSet(string oemName)
        {
            this.oemName = oemName;

            // The description file is always loaded, so a missing or malformed file throws from
            // the constructor and no set can be built.
            var assemblyPath = Path.Combine(Application.StartupPath, "TraceApplication.xml");
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(assemblyPath);
            if (xmlDocument.DocumentElement == null)
            {
                return;
            }

            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
            {
                // node.Name is the qualified name, so comments, text and any element written with
                // a prefix are skipped here even when the namespace matches.
                if (node.Name != "TraceApplication")
                {
                    continue;
                }

                if (node.NamespaceURI != XmlNSTraceApplication)
                {
                    continue;
                }

                // Elements without a Name attribute cannot be keyed in the dictionary and are
                // ignored.
                if ((node.Attributes?["Name"] == null))
                {
                    continue;
                }
                ReadTraceApplicationFromXmlNode(oemName, node as XmlElement);
            }
        }

        /// <summary>
        /// Only for GetDifference; the result has no applications loaded from the description file.
        /// </summary>
        private TraceLevelSet()
        {
        }

        /// <summary>
        /// Counts the installed application sources found by ReadTraceApplicationFromXmlNode; a set
        /// built by GetDifference keeps it at zero.
        /// </summary>
        public int InstalledApplicationCount { get; set; }

        public IEnumerable<TraceApplication> TraceApplications => traceApplications.Values;

        /// <summary>
        /// Every application gets the same folder; for registry applications the setter appends the
        /// application name plus ".log" to it.
        /// </summary>
        public void SetTraceFilePath(string value)
        {
            foreach (TraceApplication traceApplication in traceApplications.Values)
            {
                traceApplication.TraceFilePath = value;
            }
        }

        /// <summary>
        /// Returns the shared trace folder, skipping applications with no folder; throws when two
        /// applications point at different folders.
        /// </summary>
        public string GetTraceFilePath()
        {
            // Example: applications A with no folder, B at D:\Logs and C at D:\Logs give D:\Logs;
            // with C at E:\Trace instead, the error names B, D:\Logs, C and E:\Trace. When no
            // application has a folder, the result is "". IpPbxConfiguration.CompareDirectory
            // decides whether two folders match.
            var firstApplicationName = "";
            string firstDir = "";

            foreach (var traceApplication in traceApplications.Values)
            {
                var name = traceApplication.Name;
                var dir = traceApplication.TraceFilePath;
                if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(dir))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(firstDir))
                {
                    firstApplicationName = name;
                    firstDir = dir;

                    continue;
                }
                if (!IpPbxConfiguration.CompareDirectory(firstDir, dir))
                {
                    throw (new ApplicationException(String.Format(Resources.StringErrorDirNotUnique,
                        new object[] {firstApplicationName, firstDir, name, dir})));
                }
            }
            return (firstDir);
        }

        /// <summary>
        /// Writes the same dump folder to every application, as SetTraceFilePath does for trace
        /// folders.
        /// </summary>
        public virtual void SetMemoryDumpFilePath(string value)
        {
            foreach (TraceApplication traceApplication in traceApplications.Values)
            {
                traceApplication.MemoryDumpFilePath = value;
            }
        }

        /// <summary>
        /// Same rule as GetTraceFilePath, applied to the memory dump folders.
        /// </summary>
        public virtual string GetMemoryDumpFilePath()
        {
            var firstApplicationName = "";
            string firstDir = "";

            foreach (var traceApplication in traceApplications.Values)
            {
                var name = traceApplication.Name;
                var dir = traceApplication.MemoryDumpFilePath;
                if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(dir))
                {
                    continue;
                }
                if (String.IsNullOrEmpty(firstDir))
                {
                    firstApplicationName = name;
                    firstDir = dir;

                    continue;
                }
                if (!IpPbxConfiguration.CompareDirectory(firstDir, dir))
                {
                    throw (new ApplicationException(String.Format(Resources.StringErrorDirNotUnique,
                        new object[] {firstApplicationName, firstDir, name, dir})));
                }
            }
            return (firstDir);
        }

        /// <summary>
        /// The file must exist and parse, or Load throws; a file without a TraceLevels root in the
        /// trace-level namespace returns with Name and levels unchanged.
        /// </summary>
        public void LoadXML(string fileName)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(fileName);

            var xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("nsTT", XmlNsTraceLevel);

            var xPath = String.Format("/{0}:TraceLevels", "nsTT");
            var rootNode = xmlDocument.DocumentElement.SelectSingleNode(xPath, xmlNamespaceManager);
            if (rootNode == null)
            {
                return;
            }
            // Name is replaced only when the root has the attribute, so a name set earlier
            // survives a file without one.
            if (rootNode.Attributes["Name"] != null)
            {
                Name = rootNode.Attributes["Name"].Value;
            }

            // TraceLevels aus dem XML-File holen
            foreach (var traceApplication in traceApplications.Values)
            {
                // The application name is put into the XPath unescaped, so a quote in a name
                // breaks the expression.
                xPath = String.Format("/{0}:TraceLevels/{0}:TraceApplication[@Name='{1}']/{0}:Module", "nsTT",
                    traceApplication.Name);
                // Only applications already known get levels; modules listed for unknown
                // applications are ignored.
                foreach (XmlNode levelNode in xmlDocument.DocumentElement.SelectNodes(xPath, xmlNamespaceManager))
                {
                    // Module elements missing either attribute carry nothing to apply.
                    if ((levelNode.Attributes["Name"] == null) || (levelNode.Attributes["Level"] == null))
                    {
                        continue;
                    }
                    try
                    {
                        var module = levelNode.Attributes["Name"].Value;
                        // Levels that are not unsigned numbers are skipped without error.
                        var level = Convert.ToUInt32(levelNode.Attributes["Level"].Value);
                        traceApplication.SetModuleTraceLevel(module, level);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh document, so the target file is replaced by this set's name, version and
        /// modules rather than merged with its old content.
        /// </summary>
        public void SaveXML(string fileName)
        {
            var xmlDocument = new XmlDocument();

            var topNode = xmlDocument.CreateNode(XmlNodeType.Element, "TraceLevels", XmlNsTraceLevel);
            AppendAttribute(topNode, "Name", Name);
            AppendAttribute(topNode, "Version", "1.0");
            xmlDocument.AppendChild(topNode);

            // Inserted before the root so that the declaration is the document's first node.
            var declaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.InsertBefore(declaration, topNode);

            foreach (var traceApplication in traceApplications.Values)
            {
                // Applications without modules are left out of the file.
                if (traceApplication.ModuleCount == 0)
                {
                    continue;
                }
                var applicationNode = AppendNode(topNode, "TraceApplication");
                AppendAttribute(applicationNode, "Name", traceApplication.Name);

                // Enumerating an application yields its modules as name and level pairs, and each
                // pair is written as one Module element.
                foreach (var module in traceApplication)
                {
                    var moduleNode = AppendNode(applicationNode, "Module");
                    AppendAttribute(moduleNode, "Name", module.Key);
                    AppendAttribute(moduleNode, "Level", module.Value.ToString());
                }
            }

            xmlDocument.Save(fileName);
        }

        /// <summary>
        /// Reads each application's live settings into the set, on top of any levels already
        /// loaded, for example by LoadXML.
        /// </summary>
        public void Load()
        {
            foreach (TraceApplication traceApplication in traceApplications.Values)
            {
                traceApplication.LoadSystemSettings();
            }
        }

        /// <summary>
        /// Passes false, so for registry applications any live module values missing from the set
        /// stay in place, and the set's modules are written over them.
        /// </summary>
        public void Save()
        {
            foreach (TraceApplication traceApplication in traceApplications.Values)
            {
                traceApplication.SaveSystemSettings(false);
            }
        }

        /// <summary>
        /// Passes true, so each application first removes live module values missing from the set;
        /// for registry applications this leaves exactly the set's modules.
        /// </summary>
        public void SaveReset()
        {
            foreach (TraceApplication traceApplication in traceApplications.Values)
            {
                traceApplication.SaveSystemSettings(true);
            }
        }

        /// <summary>
        /// For each application here, the same-named application in traceLevel computes its
        /// differences against this one with UseThisLevel. The result holds one entry per
        /// application of this set, and its Name is empty.
        /// </summary>
        public TraceLevelSet GetDifference(TraceLevelSet traceLevel)
        {
            // The private constructor skips the description file, so only the entries added below
            // end up in the result.
            var traceLevelSet = new TraceLevelSet {oemName = oemName};
            foreach (var t in traceApplications.Values)
            {
                // The indexer throws KeyNotFoundException for a missing name, so the null check
                // below never applies.
                var destinationTraceApplication = traceLevel.traceApplications[t.Name];
                if (destinationTraceApplication == null)
                {
                    throw (new InvalidDataException());
                }
                var traceApplication = destinationTraceApplication.GetDifferences(t,
                    TraceApplication.Differences.UseThisLevel);
                traceLevelSet.traceApplications.Add(t.Name, traceApplication);
            }
            return traceLevelSet;
        }

        /// <summary>
        /// Overloads object.Equals rather than overriding it, so it is used only when the argument
        /// is typed as TraceLevelSet.
        /// </summary>
        public bool Equals(TraceLevelSet traceLevel)
        {
            foreach (var traceApplication in traceApplications.Values)
            {
                // Both sets come from the same description file, so their keys normally match; a
                // missing name throws rather than returning false.
                var destinationTraceApplication = traceLevel.traceApplications[traceApplication.Name];
                if (destinationTraceApplication == null)
                {
                    return false;
                }
                // Equal means no module differs in any application, checked from this set's
                // applications only.
                if (destinationTraceApplication.GetDifferences(traceApplication,
                    TraceApplication.Differences.UseThisLevel).ModuleCount != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each source attribute present builds its own application type under the same name; the
        /// caller has already checked that Name exists.
        /// </summary>
        private void ReadTraceApplicationFromXmlNode(string oemName, XmlElement node)
        {
            var name = node.Attributes["Name"].Value;
            if (node.Attributes["Registry"] != null)
            {
                // An application is counted as installed once per source attribute it has.
                var reg = new TraceApplicationReg(name, node.Attributes["Registry"].Value, oemName);
                traceApplications.Add(name, reg);
                if (reg.IsInstalled)
                {
                    InstalledApplicationCount++;
                }
            }
            if (node.Attributes["File"] != null)
            {
                var file = new TraceApplicationFile(name, node.Attributes["File"].Value);
                traceApplications.Add(name, file);
                if (file.IsInstalled)
                {
                    InstalledApplicationCount++;
                }
            }
            if (node.Attributes["SerilogFile"] != null)
            {
                var file = new TraceApplicationSerilog(name, node.Attributes["SerilogFile"].Value);
                traceApplications.Add(name, file);
                if (file.IsInstalled)
                {
                    InstalledApplicationCount++;
                }
            }
            if (node.Attributes["SerilogJsonFile"] != null)
            {
                var file = new TraceApplicationSerilogJson(name, node.Attributes["SerilogJsonFile"].Value, oemName);
                traceApplications.Add(name, file);
                if (file.IsInstalled)
                {
                    InstalledApplicationCount++;
                }
            }
            if (node.Attributes["NlogJsonFile"] != null)
            {
                var file = new TraceApplicationNlogJson(name, node.Attributes["NlogJsonFile"].Value, oemName);
                traceApplications.Add(name, file);
                if (file.IsInstalled)
                {
                    InstalledApplicationCount++;
                }
            }
        }

        /// <summary>
        /// Creates a child element in the trace-level namespace and appends it after the existing
        /// children.
        /// </summary>
        private XmlNode AppendNode(XmlNode node, string name)
        {
            var n = node.OwnerDocument.CreateNode(XmlNodeType.Element, name, XmlNsTraceLevel);
            node.AppendChild(n);
            return (n);
        }

        /// <summary>
        /// Attributes are created without a namespace, which matches how LoadXML reads Name and
        /// Level.
        /// </summary>
        private void AppendAttribute(XmlNode node, string name, string value)
        {
            var attribute = node.OwnerDocument.CreateNode(XmlNodeType.Attribute, name, null) as XmlAttribute;
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}
