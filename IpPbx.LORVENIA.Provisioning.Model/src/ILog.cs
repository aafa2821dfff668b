using System.Diagnostics;
using System.IO;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Logging handed to the plug-ins by the host: trace lines, and dumps of generated files.
/// </summary>
public interface ILog
{
    void Trace(TraceLevel level, string method, string line, params object[] args);

    /// <summary>The logger takes ownership of the stream.</summary>
    void Trace(MemoryStream stream, DeviceContext deviceContext);
}
