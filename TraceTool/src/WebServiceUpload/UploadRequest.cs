using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace TraceTool.WebServiceUpload
{
    /// <summary>
    /// Client of the support server's upload web service (SOAP), which checks a ticket ID before
    /// traces are uploaded for it.
    /// </summary>
    [WebServiceBinding(Name = "UploadRequestSoap", Namespace = Ns)]
    public class UploadRequest : SoapHttpClientProtocol
    {
        private const string Ns = "http://www.oblero.de/TraceTool/WebServiceUpload";

        /// <summary>True when the server accepts an upload for the ticket; reason and mimeData carry its answer.</summary>
        [SoapDocumentMethod(Ns + "/RequestUpload", RequestNamespace = Ns, ResponseNamespace = Ns,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool RequestUpload(string ticketId, out string reason, out string mimeData)
        {
            var results = Invoke("RequestUpload", new object[] { ticketId });
            reason = (string)results[1];
            mimeData = (string)results[2];
            return (bool)results[0];
        }
    }
}
