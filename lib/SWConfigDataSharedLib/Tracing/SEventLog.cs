using System;
using System.Diagnostics;
using SWConfigDataSharedLib.Globalization;

namespace SWConfigDataSharedLib.Tracing
{
    /// <summary>
    /// Writes entries to the application event log under the source of the service, and always to the trace.
    /// Where the event log can't be written (no source, no rights, no event log on this system) the trace line remains.
    /// </summary>
    public static class SEventLog
    {
        /// <summary>The services that write event log entries; the name is the event source.</summary>
        public enum IpPbxService
        {
            None = 0,
            CDService,
            Cds,
            CentralDevice,
            Compatibility,
            ConfigData,
            ConfigDataReportWebService,
            ConfigDataService,
            ConfigDataStore,
            FederatedSync,
            IpPbxCDSIpPbxCDSWebServices,
            IpPbxServer,
            IpPbxServiceConfigDataStore,
            RenviLix,
            SWConfigData,
            VelvodexServerCDS,
        }

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(SEventLog));

        public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.MessageIDs messageId, params object[] args)
        {
            string text = SResourceManager.Localize(messageId.ToString(), args);
            Write(service, type, (int)messageId, text);
        }

        public static void Log(IpPbxService service, EventLogEntryType type, string message)
        {
            Write(service, type, 0, message);
        }

        private static void Write(IpPbxService service, EventLogEntryType type, int eventId, string text)
        {
            string source = service == IpPbxService.None ? "IpPbx" : service.ToString();
            string line = string.Format("[{0}] {1} {2}: {3}", source, type, eventId, text);
            if (type == EventLogEntryType.Error || type == EventLogEntryType.FailureAudit)
                ClassTrace.TraceError("Log", line);
            else if (type == EventLogEntryType.Warning)
                ClassTrace.TraceWarning("Log", line);
            else
                ClassTrace.TraceInfo("Log", line);
            try
            {
                if (EventLog.SourceExists(source))
                    EventLog.WriteEntry(source, text, type, eventId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceVerbose("Log", "event log not written: {0}", ex.Message);
            }
        }
    }
}
