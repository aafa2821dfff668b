/*
 * Builds an XML report of the local machine, this tool and an installed product, for a support
 * case. The constructor lays down a fixed skeleton: a declaration, a root, and System, TraceTool
 * and IpPbx sections in that order. Each public Add method then appends into one section, so
 * callers choose which data appear and in what order. The directory and assembly-cache listings
 * share one lazily created Files element under IpPbx. They hash every file and fold the hashes
 * into one chained MD5 per listing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Reflection;
using GacAccess;
using System.Globalization;
using TraceTool.Classes;

namespace TraceTool.Classes
{
    internal class XmlDocTraceToolSysinfo : XmlDocument
    {
        /// <summary>
        /// Namespace given to every element created here; attributes are created without it (see
        /// AddAttribute).
        /// </summary>
        private const string XmlNS = "http://www.vendor.example/TraceTool/TraceToolSysinfo";

        private readonly XmlNode nodeIpPbx;
        private readonly XmlNode nodeRoot;
        private readonly XmlNode nodeSystem;
        private readonly XmlNode nodeTraceTool;
        /// <summary>
        /// Created on first use by either file listing and then reused, so all listings land under
        /// a single Files element.
        /// </summary>
        private XmlNode nodeIpPbxFiles;

        /// <summary>
        /// Takes a property name and returns its value. Empty or null for name or version makes
        /// AddMsiInformation skip the product.
        /// </summary>
        private delegate string GetMsiProductInfo(string property);

        public XmlDocTraceToolSysinfo()
        {
            nodeRoot = CreateNode(XmlNodeType.Element, "TraceToolSysinfo", XmlNS);
            AppendChild(nodeRoot);

            var xmlDeclaration = CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration is inserted after the root is appended, so it must be placed before
            // the root rather than appended after it.
            InsertBefore (xmlDeclaration, nodeRoot);

            nodeSystem = CreateNode(XmlNodeType.Element, "System", XmlNS);
            nodeRoot.AppendChild(nodeSystem);

            nodeTraceTool = CreateNode(XmlNodeType.Element, "TraceTool", XmlNS);
            nodeRoot.AppendChild(nodeTraceTool);

            nodeIpPbx = CreateNode(XmlNodeType.Element, "IpPbx", XmlNS);
            nodeRoot.AppendChild(nodeIpPbx);
        }

        public void AddSystemInformation()
        {
            XmlNode node = CreateInfoNode("ComputerName", Environment.MachineName);
            nodeSystem.AppendChild(node);
            node = CreateInfoNode("OperatingSystem", Environment.OSVersion.ToString());
            nodeSystem.AppendChild(node);

            // One captured instant feeds both times, so TimeUTC and TimeLocal describe the same
            // moment. Both use invariant-culture formatting.
            var now = DateTime.Now;
            node = CreateInfoNode("TimeUTC", now.ToUniversalTime().ToString(CultureInfo.InvariantCulture));
            nodeSystem.AppendChild(node);
            node = CreateInfoNode("TimeLocal", now.ToLocalTime().ToString(CultureInfo.InvariantCulture));
            nodeSystem.AppendChild(node);
        }

        public void AddProblemDescription(string problemDescription)
        {
            // Requires the executing assembly to carry an AssemblyFileVersionAttribute; without
            // one, indexing [0] throws.
            var version = ((AssemblyFileVersionAttribute[])Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false))[0].Version;
            var node = CreateInfoNode(Properties.Settings.Default.ApplicationName, version);
            nodeTraceTool.AppendChild(node);
            // Uses the two-argument overload below, so the description becomes element text rather
            // than an attribute.
            node = CreateTextNode("ProblemDescription", problemDescription);
            nodeTraceTool.AppendChild(node);
        }

        public void AddIpPbxMsiInformation()
        {
            AddMsiInformation(IpPbxConfiguration.GetMsiProductInfoIpPbx);
        }

        public void AddFileInformation(string directoryName)
        {
            AddFileInformation(directoryName, "*.*");
        }

        public void AddFileInformation(string directoryName, string searchPattern)
        {
            // A missing directory returns before the Files element is created, so nothing at all
            // is written for it.
            var directory = new DirectoryInfo(directoryName);
            if (!directory.Exists)
            {
                return;
            }

            if (nodeIpPbxFiles == null)
            {
                nodeIpPbxFiles = CreateNode(XmlNodeType.Element, "Files", XmlNS);
                nodeIpPbx.AppendChild(nodeIpPbxFiles);
            }

            var nodeFiles = CreateNode(XmlNodeType.Element, "Directory", XmlNS);
            AddAttribute(nodeFiles, "Name", directory.FullName);
            nodeIpPbxFiles.AppendChild(nodeFiles);

            var md5 = new MD5CryptoServiceProvider();
            byte[] directoryMd5 = null;
            // Top-level files only; subdirectories are not searched.
            var files = directory.GetFiles(searchPattern);
            foreach (var file in files)
            {
                var nodeFile = CreateNode(XmlNodeType.Element, "File", XmlNS);
                AddAttribute(nodeFile, "Name", file.Name);
                AddAttribute(nodeFile, "Length", file.Length.ToString());
                var fileInfo = FileVersionInfo.GetVersionInfo(file.FullName);
                // Version attributes appear only for files with version resources, so plain data
                // files get just Name, Length and MD5.
                if (!string.IsNullOrEmpty(fileInfo.FileVersion))
                {
                    AddAttribute(nodeFile, "FileVersion", fileInfo.FileVersion);
                    AddAttribute(nodeFile, "ProductVersion", fileInfo.ProductVersion);
                    AddAttribute(nodeFile, "CompanyName", fileInfo.CompanyName);
                    AddAttribute(nodeFile, "Language", fileInfo.Language);
                }

                using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                {
                    var fileMd5 = md5.ComputeHash(stream);
                    // Chains the hashes as H = MD5(H_prev || fileMd5), with H_prev empty for the
                    // first file. For files A then B this gives MD5(MD5(MD5(A)) || MD5(B)). The
                    // result depends on the order GetFiles returns.
                    directoryMd5 = md5.ComputeHash(Append(directoryMd5, fileMd5));
                    stream.Close();
                    AddAttribute(nodeFile, "MD5", GetMD5String(fileMd5));
                }

                nodeFiles.AppendChild(nodeFile);
            }

            // An empty directory leaves directoryMd5 null, so the attribute is written as an empty
            // string.
            AddAttribute(nodeFiles, "MD5", GetMD5String(directoryMd5));
        }

        /// <summary>
        /// Same per-file output and hash chain as AddFileInformation, but over the GacEntryList
        /// entries. It adds the entry's FullName and omits ProductVersion.
        /// </summary>
        public void AddFileInformationGAC()
        {
            if (nodeIpPbxFiles == null)
            {
                nodeIpPbxFiles = CreateNode(XmlNodeType.Element, "Files", XmlNS);
                nodeIpPbx.AppendChild(nodeIpPbxFiles);
            }

            var nodeFiles = CreateNode(XmlNodeType.Element, "GlobalAssemblyCache", XmlNS);
            nodeIpPbxFiles.AppendChild(nodeFiles);

            var md5 = new MD5CryptoServiceProvider();
            byte[] directoryMd5 = null;
            var gacEntries = new GacEntryList();
            foreach (var gacEntry in gacEntries)
            {
                var fileInfo = new FileInfo(gacEntry.AssemblyPath);
                var nodeFile = CreateNode(XmlNodeType.Element, "File", XmlNS);
                AddAttribute(nodeFile, "Name", fileInfo.Name);
                AddAttribute(nodeFile, "FullName", gacEntry.FullName);
                AddAttribute(nodeFile, "Length", fileInfo.Length.ToString());
                var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                if (!string.IsNullOrEmpty(versionInfo.FileVersion))
                {
                    AddAttribute(nodeFile, "FileVersion", versionInfo.FileVersion);
                    AddAttribute(nodeFile, "CompanyName", versionInfo.CompanyName);
                    AddAttribute(nodeFile, "Language", versionInfo.Language);
                }

                using (var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    var fileMd5 = md5.ComputeHash(stream);
                    // Same chaining rule as the directory listing: the combined hash depends on
                    // the enumeration order of the entries.
                    directoryMd5 = md5.ComputeHash(Append(directoryMd5, fileMd5));
                    stream.Close();
                    AddAttribute(nodeFile, "MD5", GetMD5String(fileMd5));
                }

                nodeFiles.AppendChild(nodeFile);
            }

            AddAttribute(nodeFiles, "MD5", GetMD5String(directoryMd5));
        }

        /// <summary>
        /// All key/value facts use this shape: an Info element whose Name and Value are attributes.
        /// </summary>
        private XmlNode CreateInfoNode(string name, string value)
        {
            var node = CreateNode(XmlNodeType.Element, "Info", XmlNS);
            AddAttribute(node, "Name", name);
            AddAttribute(node, "Value", value);
            return node;
        }

        /// <summary>
        /// Two-argument overload distinct from the base XmlDocument.CreateTextNode(string): it
        /// returns an element wrapping a text node.
        /// </summary>
        private XmlNode CreateTextNode(string nodeName, string text)
        {
            var xmlNodeText = CreateNode(XmlNodeType.Text, "", XmlNS);
            xmlNodeText.Value = text;
            var xmlNodeElement = CreateNode(XmlNodeType.Element, nodeName, XmlNS);
            xmlNodeElement.AppendChild(xmlNodeText);
            return xmlNodeElement;
        }

        private void AddAttribute(XmlNode node, string name, string value)
        {
            // A null namespace keeps attributes unqualified even though their elements are in
            // XmlNS. SetNamedItem replaces any attribute already present with the same name.
            var attribute = CreateNode(XmlNodeType.Attribute, name, null);
            attribute.Value = value;
            node.Attributes.SetNamedItem(attribute);
        }

        private void AddMsiInformation(GetMsiProductInfo GetMsiProductInfo)
        {
            // Column 0 is the Info name written out; column 1 is the property queried. They differ
            // only for InstallationDate, which is read from InstallDate.
            var properties = new[,] 
            {
                { "Publisher", "Publisher" }, 
                { "Language", "Language" }, 
                { "InstallLocation", "InstallLocation" }, 
                { "InstallSource", "InstallSource" }, 
                { "InstallationDate", "InstallDate" }
            };
            var name = GetMsiProductInfo("InstalledProductName");
            var version = GetMsiProductInfo("VersionString");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version))
            {
                return;
            }

            var xmlNodeProduct = CreateNode(XmlNodeType.Element, "Product", XmlNS);
            AddAttribute(xmlNodeProduct, "Name", name);
            AddAttribute(xmlNodeProduct, "Version", version);
            // The Product element is attached before its Info children are added. Each call adds a
            // new Product element even if one already exists.
            nodeIpPbx.AppendChild(xmlNodeProduct);
            for (var i = 0; i < properties.GetLength(0); i++)
            {
                XmlNode xmlNode = CreateInfoNode(properties[i, 0], GetMsiProductInfo(properties[i, 1]));
                xmlNodeProduct.AppendChild(xmlNode);
            }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so a 16-byte MD5 gives 32 characters; byte
        /// 0x0A yields "0A". Null yields an empty string.
        /// </summary>
        private string GetMD5String(byte[] md5)
        {
            if (md5 == null)
            {
                return "";
            }

            var s = new StringBuilder(32);
            foreach (var b in md5)
            {
                s.Append(string.Format("{0:X2}", b));
            }

            return s.ToString();
        }

        /// <summary>
        /// Null on either side counts as empty, so the first chain step Append(null, h) returns a
        /// copy of h.
        /// </summary>
        private byte[] Append(byte[] b1, byte[] b2)
        {
            if (b1 == null)
            {
                b1 = new byte[0];
            }
            if (b2 == null)
            {
                b2 = new byte[0];
            }
            var b = new byte[b1.Length + b2.Length];
            b1.CopyTo(b, 0);
            b2.CopyTo(b, b1.Length);
            return b;
        }
    }
}
