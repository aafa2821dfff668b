using System;

namespace IpPbx.Cloud.RegistrationApi.Interfaces
{
    /// <summary>
    /// The trace of the calling service, which the library writes its messages through.
    /// </summary>
    public interface ITraceAdapter
    {
        void Trace(string method, string message);
        void TraceInfo(string method, string message);
        void TraceWarning(string method, string message);
        void TraceError(string method, string message);
        void TraceException(Exception exception);
    }
}
