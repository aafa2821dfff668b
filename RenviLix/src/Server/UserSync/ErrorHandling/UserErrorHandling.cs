/*
 * Turns the HTTP status of the last failed Graph call into a credentials status. The abstract base
 * stores that status, starting at OK, and SetServiceException records it from a ServiceException
 * while ResetError restores OK. The user, calendar and contact variants each map only 403
 * Forbidden to their own missing-scope status. Any other code, including 401, yields
 * CredentialsOK.
 */
using System.Net;
using IpPbx.Configuration.Model.Entities;
using Microsoft.Graph;

namespace RenviLix.Server.UserSync.ErrorHandling
{
    internal class UserErrorHandling: FederationErrorHandler
    {
        public override CredentialsStatus GetCredentialsStatus()
        {
            return HttpStatusCode == HttpStatusCode.Forbidden ? CredentialsStatus.CredentialsUserScopesNotGrantedError : CredentialsStatus.CredentialsOK;
        }
    }

    internal class CalendarErrorHandling: FederationErrorHandler
    {
        public override CredentialsStatus GetCredentialsStatus()
        {
            return HttpStatusCode == HttpStatusCode.Forbidden ? CredentialsStatus.CredentialsCalendarScopesNotGrantedError : CredentialsStatus.CredentialsOK;
        }
    }
    
    internal class ContactErrorHandling: FederationErrorHandler
    {
        public override CredentialsStatus GetCredentialsStatus()
        {
            return HttpStatusCode == HttpStatusCode.Forbidden ? CredentialsStatus.CredentialsContactScopesNotGrantedError : CredentialsStatus.CredentialsOK;
        }
    }

    internal abstract class FederationErrorHandler
    {
        public abstract CredentialsStatus GetCredentialsStatus();

        /// <summary>
        /// Kept until ResetError runs, so a 403 recorded once keeps reporting the scope error until
        /// it is reset.
        /// </summary>
        protected HttpStatusCode HttpStatusCode = HttpStatusCode.OK;

        internal void ResetError()
        {
            HttpStatusCode = HttpStatusCode.OK;
        }

        /// <summary>
        /// Takes the exception's status code as is, and the next GetCredentialsStatus call reads
        /// it.
        /// </summary>
        internal void SetServiceException(ServiceException ex)
        {
            HttpStatusCode = ex.StatusCode;
        }
    }
    
}
