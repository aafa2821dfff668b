// Stands in for the package Serilog.Sinks.EventLog (not served by NuGet): writes each event as an
// entry of the given source to the Windows event log through System.Diagnostics.EventLog. Where
// the runtime has no event log (Mono on Linux keeps none unless MONO_EVENTLOG_TYPE is set), the
// entry is dropped, as a logging sink must not break its program.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source, string logName = null,
            string machineName = ".", bool manageEventSource = false,
            string outputTemplate = "{Message}{NewLine}{Exception}", LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            if (loggerConfiguration == null) throw new ArgumentNullException(nameof(loggerConfiguration));
            return loggerConfiguration.Sink(new EventLogSink(source, logName ?? "Application", machineName, manageEventSource,
                new MessageTemplateTextFormatter(outputTemplate)), restrictedToMinimumLevel);
        }

        private class EventLogSink : ILogEventSink
        {
            private readonly MessageTemplateTextFormatter formatter;
            private readonly string logName;
            private readonly string machineName;
            private readonly bool manageEventSource;
            private readonly string source;

            public EventLogSink(string source, string logName, string machineName, bool manageEventSource, MessageTemplateTextFormatter formatter)
            {
                this.source = source;
                this.logName = logName;
                this.machineName = machineName;
                this.manageEventSource = manageEventSource;
                this.formatter = formatter;
            }

            public void Emit(LogEvent logEvent)
            {
                var text = new StringWriter();
                formatter.Format(logEvent, text);
                try
                {
                    // The source is checked, and created when missing, on every event here;
                    // Serilog.Sinks.EventLog does this once, when the sink is built.
                    if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source, machineName))
                    {
                        System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName) { MachineName = machineName });
                    }

                    using (var eventLog = new System.Diagnostics.EventLog(logName, machineName, source))
                    {
                        // Entries go out at full length with no event id, while
                        // Serilog.Sinks.EventLog shortens over-long messages and by default
                        // derives an event id from the message template.
                        eventLog.WriteEntry(text.ToString(), ToEntryType(logEvent.Level));
                    }
                }
                catch (Exception ex)
                {
                    Debugging.SelfLog.WriteLine("Writing to the event log failed: {0}", ex.Message);
                }
            }

            private static EventLogEntryType ToEntryType(LogEventLevel level)
            {
                switch (level)
                {
                    case LogEventLevel.Error:
                    case LogEventLevel.Fatal:
                        return EventLogEntryType.Error;
                    case LogEventLevel.Warning:
                        return EventLogEntryType.Warning;
                    default:
                        return EventLogEntryType.Information;
                }
            }
        }
    }
}
