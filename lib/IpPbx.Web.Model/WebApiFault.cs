using System.Net;

namespace IpPbx.Web.Model
{
    /// <summary>
    /// The body of a failed REST call: the exception's type and message, and the HTTP status the
    /// service chose for it.
    /// </summary>
    public class WebApiFault
    {
        public string ErrorInfo { get; set; }
        public string ErrorDetails { get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }
        public string HttpStatusReasonPhrase { get; set; }
        public string SecurityErrorCode { get; set; }
        public bool? PasswordPolicyEnabled { get; set; }
    }
}
