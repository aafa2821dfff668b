// Stand-in for System.ServiceModel.Web.WebFaultException<T> (System.ServiceModel.Web), which Mono's WCF lacks: every
// method that names the framework's type fails there before it runs. Compiled into RenviLix (a source type wins over
// the referenced one), it is a fault with an HTTP status and a detail, as the framework's; the data store's hosting
// (IpPbxCDSSharedServiceLib's RestErrorHandler) answers it with that status and the detail as JSON on every runtime.
using System.Net;
using System.ServiceModel;

namespace System.ServiceModel.Web
{
    internal class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(detail)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
