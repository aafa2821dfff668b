// Stand-in for GacAccess (a wrapper of the Windows fusion API that lists the global assembly
// cache, not served): the members 027 TraceTool calls. It lists the assemblies found in the GAC
// folder of the running runtime (Mono's lib/mono/gac, or %WINDIR%\Microsoft.NET\assembly).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GacAccess
{
    public class GacEntry
    {
        public string AssemblyPath { get; internal set; }
        public string FullName { get; internal set; }
    }

    public class GacEntryList : IEnumerable<GacEntry>
    {
        public IEnumerator<GacEntry> GetEnumerator()
        {
            var runtimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            var roots = new[]
            {
                Path.Combine(runtimeDir, "..", "gac"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", "assembly")
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }
                foreach (var path in Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories))
                {
                    string fullName;
                    try
                    {
                        fullName = AssemblyName.GetAssemblyName(path).FullName;
                    }
                    catch (BadImageFormatException)
                    {
                        continue;
                    }
                    yield return new GacEntry { AssemblyPath = path, FullName = fullName };
                }
                yield break;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
