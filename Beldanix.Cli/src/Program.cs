/*
 * Entry point: strips the --noTraceFile flag, sets up Serilog from app settings, then builds the
 * engine and parser and returns the parser's exit code.
 */
using ImTools;
using Serilog;
using System;
using Beldanix.Utility;

namespace Beldanix.Cli
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            //Test for Task Scheduler Jobs to avoid creating trace file
            var newArgs = args.Remove("--noTraceFile");
            // The two lengths differ only if the flag was present; the stripped array is parsed,
            // so the parser never sees the flag.
            bool noTraceFile = args.Length != newArgs.Length;
            
            // Must run before the parser is built, because the parser takes its logger and expert
            // mode from the configured Log.Logger.
            InitLogging(noTraceFile);

            var engine = new CommandlineEngine();

            CommandlineParser parser = new CommandlineParser(engine);

            return parser.Parse(newArgs);
        }

        private static void InitLogging(bool noTraceFile = false)
        {            
            var productName = Properties.Settings.Default.ProductName;

            var loggerConfiguration = new LoggerConfiguration()
                .ReadFrom.AppSettings()
                .Enrich.WithIpPbxContext()
                .WriteTo.Console(outputTemplate: "{Timestamp:dd HH:mm:ss.fff} {IpPbxLogLevel} {IpPbxThreadId} {SourceContext} {Message}{NewLine}{Exception}")
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty("EventLog"))
                    .WriteTo.EventLog("BELDANIX", productName, manageEventSource: false)
                );

            // The file sink settings under the "filelogger" prefix are read only when no trace
            // file was requested to be skipped; the console and event log sinks are always
            // configured.
            Log.Logger = noTraceFile
                ? loggerConfiguration.CreateLogger()
                : loggerConfiguration.ReadFrom.AppSettings("filelogger").CreateLogger();
        }
    }
}
