using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SWConfigDataSharedLib.Tracing
{
    /// <summary>
    /// Trace source of one class: every call names the module, the class and the function.
    /// The level comes from the module's switch (system.diagnostics/switches, name = module name),
    /// or from <see cref="STrace.DefaultSwitch"/> where the module has none.
    /// </summary>
    public class STraceInfo
    {
        private static readonly Dictionary<TraceModules, TraceSwitch> switches = new Dictionary<TraceModules, TraceSwitch>();

        public STraceInfo(TraceModules module, Type classType)
        {
            Module = module;
            ClassName = classType == null ? string.Empty : classType.Name;
            TraceSwitch = GetSwitch(module);
        }

        public TraceModules Module { get; }

        public string ClassName { get; }

        /// <summary>Function named by the calls that pass only a message.</summary>
        public string Function { get; set; }

        public TraceSwitch TraceSwitch { get; }

        private static TraceSwitch GetSwitch(TraceModules module)
        {
            lock (switches)
            {
                if (!switches.TryGetValue(module, out TraceSwitch sw))
                {
                    sw = new TraceSwitch(module.ToString(), "Trace level of module " + module, STrace.DefaultSwitch.Level.ToString());
                    switches[module] = sw;
                }
                return sw;
            }
        }

        private void Write(TraceLevel level, string function, string format, object[] args)
        {
            if (TraceSwitch.Level < level)
                return;
            STrace.Write(level, Module, ClassName, function, STrace.Format(format, args));
        }

        /// <summary>Writes whenever tracing of the module is on (any level but Off).</summary>
        public void Trace(string message) => Write(TraceLevel.Error, Function, message, null);
        public void Trace(string function, string format, params object[] args) => Write(TraceLevel.Error, function, format, args);

        public void TraceError(string message) => Write(TraceLevel.Error, Function, message, null);
        public void TraceError(string function, string format, params object[] args) => Write(TraceLevel.Error, function, format, args);

        public void TraceWarning(string message) => Write(TraceLevel.Warning, Function, message, null);
        public void TraceWarning(string function, string format, params object[] args) => Write(TraceLevel.Warning, function, format, args);

        public void TraceInfo(string message) => Write(TraceLevel.Info, Function, message, null);
        public void TraceInfo(object message) => Write(TraceLevel.Info, Function, message?.ToString(), null);
        public void TraceInfo(string function, string format, params object[] args) => Write(TraceLevel.Info, function, format, args);

        public void TraceVerbose(string message) => Write(TraceLevel.Verbose, Function, message, null);
        public void TraceVerbose(string function, string format, params object[] args) => Write(TraceLevel.Verbose, function, format, args);

        /// <summary>Traces an exception (type, message, inner exceptions) as an error; with the stack trace if asked.</summary>
        public void TraceException(Exception ex, bool withStackTrace = false) => WriteException(TraceLevel.Error, ex, withStackTrace);

        /// <summary>Traces an exception only at Verbose level.</summary>
        public void TraceExceptionVerbose(Exception ex, bool withStackTrace = false) => WriteException(TraceLevel.Verbose, ex, withStackTrace);

        /// <summary>Traces an exception as an error; the stack trace is added when the switch is at Verbose.</summary>
        public void TraceExceptionStackTraceOnVerbose(Exception ex) => TraceExceptionStackTraceOnVerbose(TraceLevel.Error, ex);

        public void TraceExceptionStackTraceOnVerbose(TraceLevel level, Exception ex)
            => WriteException(level == TraceLevel.Off ? TraceLevel.Error : level, ex, TraceSwitch.TraceVerbose);

        private void WriteException(TraceLevel level, Exception ex, bool withStackTrace)
        {
            if (ex == null || TraceSwitch.Level < level)
                return;
            string text = ex.GetType().FullName + ": " + ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text += " ---> " + inner.GetType().FullName + ": " + inner.Message;
            if (withStackTrace && ex.StackTrace != null)
                text += Environment.NewLine + ex.StackTrace;
            STrace.Write(level, Module, ClassName, Function, text);
        }

        /// <summary>Writes text, indented by the given number of levels, when the level is on.</summary>
        public void WriteLineIf(TraceLevel level, int indent, string text)
            => WriteBlock(level, indent <= 0 || text == null ? text : new string(' ', indent * 2) + text.Replace("\n", "\n" + new string(' ', indent * 2)));

        /// <summary>Writes a multi-line block, each line under the same header.</summary>
        public void WriteBlock(TraceLevel level, string block)
        {
            if (block == null || TraceSwitch.Level < level)
                return;
            foreach (string line in block.Replace("\r\n", "\n").Split('\n'))
                STrace.Write(level, Module, ClassName, Function, line);
        }
    }
}
