using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The manifest content.xml of a vendor package (a zip): the plug-in assembly and the files the
/// host stores when the package is activated. File names are relative to the package root.
/// </summary>
[XmlRoot("Content")]
public class Content
{
    public string PackageId { get; set; }

    public string AssemblyFileName { get; set; }

    public string VendorName { get; set; }

    public string Version { get; set; }

    [XmlArrayItem("File")]
    public List<string> Images { get; set; } = new List<string>();

    [XmlArrayItem("File")]
    public List<string> Templates { get; set; } = new List<string>();

    [XmlArrayItem("File")]
    public List<string> LanguageFiles { get; set; } = new List<string>();

    /// <summary>CA certificates that sign the vendor's device certificates.</summary>
    [XmlArrayItem("File")]
    public List<string> Issuer { get; set; } = new List<string>();

    public static Content DeserializeFromFile(string fileName)
    {
        using (var stream = File.OpenRead(fileName))
        {
            return (Content)new XmlSerializer(typeof(Content)).Deserialize(stream);
        }
    }
}
