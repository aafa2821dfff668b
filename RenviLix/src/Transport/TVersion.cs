using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace RenviLix.Transport
{
    /// <summary>The version of a program file or of an assembly of the service, as the setup facade lists them.</summary>
    [DataContract]
    public class TVersion
    {
        /// <summary>The service's assemblies whose versions the setup facade reports.</summary>
        public enum KnownAssemblies
        {
            IpPbxCDSLib,
            IpPbxCDSService,
            IpPbxCDSSharedLib,
            IpPbxWebServiceLib,
            IpPbxSharedServiceLib,
            IpPbxPresMgr,
        }

        [DataMember] public string Name;
        [DataMember] public string Version;

        public TVersion()
        {
        }

        /// <summary>The file version of a program file; a missing file throws.</summary>
        public TVersion(string path, string fileName)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(path, fileName));
            Name = fileName;
            Version = info.FileVersion;
        }

        /// <summary>The version of the assembly of that name; one that cannot be loaded throws.</summary>
        public TVersion(KnownAssemblies assembly)
        {
            AssemblyName name = Assembly.Load(assembly.ToString()).GetName();
            Name = name.Name;
            Version = name.Version.ToString();
        }
    }
}
