/*
 * Keeps the tool's settings in one in-memory XmlDocument, which is loaded from the settings file
 * at construction or built empty when the file is absent. Every property reads and writes nodes of
 * that document directly, through the three section nodes CleanUp, TraceLevels and Directories
 * that Open caches. Nothing reaches disk until Save writes the whole document. Because
 * GetChildNode creates missing elements, even reading a property can add nodes, which a later Save
 * then persists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TraceTool.Properties;

namespace TraceTool.Classes
{
    /// <summary>
    /// Tool settings in an XML file under the common application data folder, in a subfolder named
    /// after the OEM.
    /// </summary>
    internal class TraceToolSettings
    {
        /// <summary>
        /// Stored by name in the Schema attribute of CleanUp/Limit; text that matches no name reads
        /// back as Unlimited.
        /// </summary>
        public enum CleanUpLimit
        {
            Files,
            Days,
            Unlimited
        }

        /// <summary>
        /// Every element this class creates is put in this namespace, while its attributes get
        /// none.
        /// </summary>
        private static readonly string XmlNs = "http://www.oblero.de/TraceTool/Settings";

        /// <summary>
        /// True when the file did not exist at construction; nothing is written until Save is
        /// called.
        /// </summary>
        private bool newXmlDocument;
        /// <summary>
        /// Fixed at construction as the common application data folder, then a subfolder named by
        /// Settings.Default.OemName, then TraceTool.xml.
        /// </summary>
        private readonly string xmlFilename;
        private readonly XmlDocument xmlDoc = new XmlDocument();
        private XmlNode nodeCleanUp;
        private XmlNode nodeDirectories;
        private XmlNode nodeTraceLevels;

        public TraceToolSettings()
        {
            xmlFilename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            xmlFilename = Path.Combine(xmlFilename, Settings.Default.OemName);
            xmlFilename = Path.Combine(xmlFilename, "TraceTool.xml");
            Open();
        }

        /// <summary>
        /// Reflects only whether the file existed at construction; Save does not change
        /// newXmlDocument, so this stays false for the rest of the instance's life.
        /// </summary>
        public bool Exists => !newXmlDocument;

        /// <summary>
        /// The getter builds a new list on each call, so changes to that list are stored only when
        /// it is assigned back through the setter.
        /// </summary>
        public List<AppliedTraceLevel> AppliedTraceLevels
        {
            get
            {
                var traceLevel = new List<AppliedTraceLevel>();

                // Entries lacking Name, File or Applied are skipped; any Applied text other than
                // "Set" reads as Add.
                foreach (XmlNode node in nodeTraceLevels.ChildNodes)
                {
                    // Only Level elements carrying all three attributes become entries; Date is
                    // optional.
                    if ((node.Name != "Level") || (node.Attributes["Name"] == null) || (node.Attributes["File"] == null) ||
                        (node.Attributes["Applied"] == null))
                    {
                        continue;
                    }
                    var appliedTraceLevel = new AppliedTraceLevel(node.Attributes["Name"].Value,
                        node.Attributes["File"].Value);
                    // The comparison with the enum name is case-sensitive, so "set" reads as Add.
                    if (node.Attributes["Applied"].Value == AppliedTraceLevel.Applied.Set.ToString())
                    {
                        appliedTraceLevel.applied = AppliedTraceLevel.Applied.Set;
                    }
                    else
                    {
                        appliedTraceLevel.applied = AppliedTraceLevel.Applied.Add;
                    }
                    if (node.Attributes["Date"] != null)
                    {
                        // A Date that does not parse throws here, failing the whole list.
                        appliedTraceLevel.date = DateTime.Parse(node.Attributes["Date"].Value);
                    }
                    traceLevel.Add(appliedTraceLevel);
                }
                return (traceLevel);
            }
            set
            {
                // Replaces all stored entries; the list order is kept in the file.
                nodeTraceLevels.RemoveAll();
                foreach (var traceLevel in value)
                {
                    var node = AppendNode(nodeTraceLevels, "Level");
                    AppendAttribute(node, "Name", traceLevel.name);
                    AppendAttribute(node, "Applied", traceLevel.applied.ToString());
                    AppendAttribute(node, "File", traceLevel.file);
                    // "s" is the sortable ISO pattern, which DateTime.Parse reads back in the
                    // getter.
                    AppendAttribute(node, "Date", traceLevel.date.ToString("s"));
                }
            }
        }

        /// <summary>
        /// A missing Schema attribute gives Unlimited, and matching of "Files" and "Days" is
        /// case-sensitive.
        /// </summary>
        public CleanUpLimit CleanUpLimitSchema
        {
            get
            {
                var node = GetChildNode(nodeCleanUp, "Limit");
                if (node.Attributes["Schema"] == null)
                {
                    return (CleanUpLimit.Unlimited);
                }
                switch (node.Attributes["Schema"].Value)
                {
                    case "Files":
                        return (CleanUpLimit.Files);
                    case "Days":
                        return (CleanUpLimit.Days);
                    default:
                        return (CleanUpLimit.Unlimited);
                }
            }
            set
            {
                // Creates the Schema attribute on first use and overwrites it after that.
                var node = GetChildNode(nodeCleanUp, "Limit");
                if (node.Attributes["Schema"] == null)
                {
                    AppendAttribute(node, "Schema", value.ToString());
                }
                else
                {
                    node.Attributes["Schema"].Value = value.ToString();
                }
                // Only an existing Value attribute is replaced; if there is none, none is created.
                if ((value == CleanUpLimit.Unlimited) && (node.Attributes["Value"] != null))
                {
                    // With Unlimited the value becomes "∞", which the CleanUpLimitValue getter
                    // cannot convert and so reports as int.MinValue.
                    node.Attributes["Value"].Value = "∞";
                }
            }
        }

        /// <summary>
        /// The setter always writes plain decimal text, so setting a number after Unlimited
        /// replaces the "∞".
        /// </summary>
        public int CleanUpLimitValue
        {
            get
            {
                // int.MinValue means missing or non-numeric.
                var value = int.MinValue;
                var node = GetChildNode(nodeCleanUp, "Limit");
                if (node.Attributes["Value"] != null)
                {
                    try
                    {
                        // Example: "30" gives 30, while "∞", "abc" or a number beyond the int
                        // range throw and leave int.MinValue.
                        value = Convert.ToInt32(node.Attributes["Value"].Value);
                    }
                    catch
                    {
                    }
                }
                return (value);
            }
            set
            {
                var node = GetChildNode(nodeCleanUp, "Limit");
                if (node.Attributes["Value"] == null)
                {
                    AppendAttribute(node, "Value", value.ToString());
                }
                else
                {
                    node.Attributes["Value"].Value = value.ToString();
                }
            }
        }

        /// <summary>
        /// Read from the Directory attribute of Directories/TraceFiles; an absent attribute gives
        /// "", and the getter still creates the TraceFiles element if it is missing.
        /// </summary>
        public string TraceFolder
        {
            get
            {
                var node = GetChildNode(nodeDirectories, "TraceFiles");
                return (node.Attributes["Directory"] == null ? "" : node.Attributes["Directory"].Value);
            }
            set
            {
                var node = GetChildNode(nodeDirectories, "TraceFiles");
                if (node.Attributes["Directory"] == null)
                {
                    AppendAttribute(node, "Directory", value);
                }
                else
                {
                    node.Attributes["Directory"].Value = value;
                }
            }
        }

        /// <summary>
        /// Same layout as TraceFolder, under the MemoryDumpFiles element.
        /// </summary>
        public string MemoryDumpFolder
        {
            get
            {
                var node = GetChildNode(nodeDirectories, "MemoryDumpFiles");
                return (node.Attributes["Directory"] == null ? "" : node.Attributes["Directory"].Value);
            }
            set
            {
                var node = GetChildNode(nodeDirectories, "MemoryDumpFiles");
                if (node.Attributes["Directory"] == null)
                {
                    AppendAttribute(node, "Directory", value);
                }
                else
                {
                    node.Attributes["Directory"].Value = value;
                }
            }
        }

        /// <summary>
        /// The folder is created first because a new settings file may have no OEM folder yet;
        /// CreateDirectory does nothing when the folder exists.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(xmlFilename));
            xmlDoc.Save(xmlFilename);
        }

        /// <summary>
        /// An existing but malformed file makes xmlDoc.Load throw, so the constructor fails.
        /// </summary>
        private void Open()
        {
            XmlNode node = null;
            // A missing file gets a fresh root with version 1.1; either way the three sections are
            // created if absent, so their nodes are never null.
            newXmlDocument = !File.Exists(xmlFilename);
            if (newXmlDocument)
            {
                node = xmlDoc.CreateNode(XmlNodeType.Element, "TraceToolSettings", XmlNs);
                AppendAttribute(node, "Version", "1.1");
                xmlDoc.AppendChild(node);

                var declaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.InsertBefore(declaration, node);
            }
            else
            {
                xmlDoc.Load(xmlFilename);
                node = xmlDoc.DocumentElement;
            }
            nodeCleanUp = GetChildNode(node, "CleanUp");
            nodeTraceLevels = GetChildNode(node, "TraceLevels");
            nodeDirectories = GetChildNode(node, "Directories");
        }

        /// <summary>
        /// Appends the new element after the parent's existing children.
        /// </summary>
        private XmlNode AppendNode(XmlNode node, string name)
        {
            var n = node.OwnerDocument.CreateNode(XmlNodeType.Element, name, XmlNs);
            node.AppendChild(n);
            return (n);
        }

        /// <summary>
        /// Get-or-create: a missing child is appended, so even getters can change the document
        /// before Save.
        /// </summary>
        private XmlNode GetChildNode(XmlNode node, string name)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                // Compares qualified names, so a prefixed element in the file would not match and
                // a second child gets appended.
                if (n.Name == name)
                {
                    return (n);
                }
            }
            return (AppendNode(node, name));
        }

        private void AppendAttribute(XmlNode node, string name, string value)
        {
            var attribute = node.OwnerDocument.CreateNode(XmlNodeType.Attribute, name, null) as XmlAttribute;
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}
