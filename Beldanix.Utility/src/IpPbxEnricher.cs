/*
 * Adds two properties to every Serilog event: a three-letter name for its level and the managed
 * thread id of the logging thread. AddPropertyIfAbsent leaves a value that is already set on the
 * event untouched.
 */
using System.Threading;
using Serilog.Core;
using Serilog.Events;

namespace Beldanix.Utility
{
    /// <summary>
    /// Adds the level and thread columns of the IpPbx trace line format (IpPbxLogLevel,
    /// IpPbxThreadId) that the output templates name.
    /// </summary>
    public class IpPbxEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("IpPbxLogLevel", GetLevelName(logEvent.Level)));
            // "D4" pads the id to at least four digits, so thread 7 gives "0007". Larger ids are
            // not cut.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("IpPbxThreadId", Thread.CurrentThread.ManagedThreadId.ToString("D4")));
        }

        private static string GetLevelName(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                    return "Vrb";
                case LogEventLevel.Debug:
                    return "Dbg";
                case LogEventLevel.Information:
                    return "Inf";
                case LogEventLevel.Warning:
                    return "Wrn";
                case LogEventLevel.Error:
                    return "Err";
                // Fatal and any value outside the named levels both map to "Ftl".
                default:
                    return "Ftl";
            }
        }
    }
}
