using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("TraceTool")]
[assembly: AssemblyProduct("TraceTool")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
// Names the machine-wide mutex of SingleApplicationInstance.
[assembly: Guid("5a0c3f2e-8b1d-4c7a-9e21-3d6f0b7c4a19")]
[assembly: InternalsVisibleTo("TraceTool.Tests")]
