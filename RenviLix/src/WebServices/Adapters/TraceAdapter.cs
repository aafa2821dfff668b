using System;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices.Adapters
{
    /// <summary>
    /// Hands the trace of a data store class to the cloud registration library (request documents,
    /// service credentials), which writes its messages through it.
    /// </summary>
    public class TraceAdapter : IpPbx.Cloud.RegistrationApi.Interfaces.ITraceAdapter
    {
        private readonly STraceInfo _trace;

        public TraceAdapter(STraceInfo trace)
        {
            _trace = trace;
        }

        public void Trace(string method, string message) => _trace.Trace(method, message);

        public void TraceInfo(string method, string message) => _trace.TraceInfo(method, message);

        public void TraceWarning(string method, string message) => _trace.TraceWarning(method, message);

        public void TraceError(string method, string message) => _trace.TraceError(method, message);

        public void TraceException(Exception exception) => _trace.TraceException(exception, true);
    }
}
