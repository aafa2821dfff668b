using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SWConfigDataSharedLib.Tracing
{
    /// <summary>
    /// Writes the trace lines of all modules to the Trace listeners (configured in system.diagnostics)
    /// and, when the appSetting "TraceFile" names a file, to that file. A line carries time, thread,
    /// request id, level, module and class.Function.
    /// </summary>
    public static class STrace
    {
        private static readonly object sync = new object();

        /// <summary>Id of the request being served (X-RequestId), written into every line of its flow.</summary>
        public static readonly AsyncLocal<string> RequestId = new AsyncLocal<string>();

        /// <summary>Level of modules that have no switch of their own: switch "SWTraceLevel" in configuration (default Warning).</summary>
        public static readonly TraceSwitch DefaultSwitch = new TraceSwitch("SWTraceLevel", "Default trace level of all modules", "Warning");

        static STrace()
        {
            try
            {
                string file = ConfigurationManager.AppSettings["TraceFile"];
                if (!string.IsNullOrEmpty(file))
                {
                    file = Environment.ExpandEnvironmentVariables(file);
                    string dir = Path.GetDirectoryName(Path.GetFullPath(file));
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    Trace.Listeners.Add(new TextWriterTraceListener(file, "SWTraceFile"));
                    Trace.AutoFlush = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("STrace: trace file not opened: " + ex.Message);
            }
        }

        internal static string LevelName(TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.Error: return "ERROR";
                case TraceLevel.Warning: return "WARN ";
                case TraceLevel.Info: return "INFO ";
                case TraceLevel.Verbose: return "VERB ";
                default: return "TRACE";
            }
        }

        /// <summary>Writes one trace line: time, thread, request id, level, module, class.function, text.</summary>
        public static void Write(TraceLevel level, TraceModules module, string className, string function, string text)
        {
            string requestId = RequestId.Value;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1,3}]{2} {3} {4} {5}{6}: {7}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId,
                string.IsNullOrEmpty(requestId) ? "" : " {" + requestId + "}",
                LevelName(level), module, className,
                string.IsNullOrEmpty(function) ? "" : "." + function, text);
            lock (sync)
            {
                Trace.WriteLine(line);
            }
        }

        /// <summary>Writes a block of several lines (a serialized object, a table) when the level is on.</summary>
        public static void WriteBlock(STraceInfo trace, TraceLevel level, string block)
        {
            if (trace == null)
                return;
            trace.WriteBlock(level, block);
        }

        internal static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0 || format == null)
                return format;
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                var sb = new StringBuilder(format);
                foreach (object arg in args)
                    sb.Append(' ').Append(arg);
                return sb.ToString();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethodName()
        {
            var frame = new StackFrame(1, false);
            var method = frame.GetMethod();
            return method == null ? string.Empty : method.Name;
        }
    }
}
