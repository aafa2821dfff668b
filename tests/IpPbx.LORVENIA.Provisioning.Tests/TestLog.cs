/*
 * Stands in for the host's ILog so tests can inspect what plug-ins log: trace lines are kept as
 * text and traced files as streams. Two static helpers turn text into a reader and a written
 * stream back into lines.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IpPbx.LORVENIA.Provisioning.Model;

namespace IpPbx.LORVENIA.Provisioning.Tests
{
    /// <summary>The host's logger for the plug-ins: keeps what they write.</summary>
    internal class TestLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        public List<MemoryStream> Files { get; } = new List<MemoryStream>();

        public void Trace(TraceLevel level, string method, string line, params object[] args)
        {
            Lines.Add(method + " " + line);
        }

        public void Trace(MemoryStream stream, DeviceContext deviceContext)
        {
            Files.Add(stream);
        }

        public static StreamReader Reader(string text)
        {
            return new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));
        }

        public static string[] ReadLines(Stream stream)
        {
            // Rewinds first, since a stream that was just written sits at its end and would read
            // as empty.
            stream.Position = 0;
            // Removing carriage returns and the trailing newline makes "\n" and "\r\n" output
            // compare alike. It also keeps Split from adding an empty last element, so
            // "a\r\nb\r\n" gives exactly ["a", "b"].
            return new StreamReader(stream).ReadToEnd().Replace("\r", "").TrimEnd('\n').Split('\n');
        }
    }
}
