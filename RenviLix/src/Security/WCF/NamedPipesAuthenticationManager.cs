/*
 * Authenticates WCF messages using the access token carried in a custom message header, and
 * chooses the principal based on the token's issuer. The header must hold a string the JWT handler
 * can read. The handler only decodes it, and OpenIdValidation.GetOid pulls out the serial number
 * and user name. A token without an issuer gets an OpenID principal built from the raw token. The
 * fixed admin issuer gets a federated admin principal, and any other issuer a federated principal
 * with user name and serial number. All failures are rethrown as FaultException<TException>.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.WCFUtils;
using RenviLix.Security.OpenIdConnect;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security.WCF
{
    /// <summary>
    ///     Authenticates requests by the JSON web token carried in the custom message header.
    /// </summary>
    public class NamedPipesAuthenticationManager : ServiceAuthenticationManager
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.PowerCloud, typeof(NamedPipesAuthenticationManager));

        /// <summary>
        /// userName, parsedAccessToken and accesToken are declared outside the try so the catch
        /// blocks can log them.
        /// </summary>
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            ClassTrace.TraceInfo(nameof(Authenticate), "Headers count: {0}", message.Headers.Count);
            string userName = string.Empty;
            string serialNumber = string.Empty;
            JwtSecurityToken parsedAccessToken = null;
            string accesToken = string.Empty;

            try
            {
                SCustomHeaderData header = SCustomHeader.ReadHeader(message);

                // The cast to object makes this a reference null check, bypassing any == operator
                // SCustomHeaderData may define.
                if ((object)header == null)
                    throw new InvalidOperationException("No valid Operation context");


                if(string.IsNullOrEmpty(header.AccessToken))
                    throw new InvalidMessageContractException("Missing access token");

                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

                // CanReadToken only checks that the string has JWT form. Anything else is rejected
                // here with its own message, before ReadToken is called.
                if (!tokenHandler.CanReadToken(header.AccessToken))
                    throw new InvalidMessageContractException("Only Json Web Tokens allowed authorization header");


                accesToken = header.AccessToken;

                                // "as" gives null for a readable token that is not a
                                // JwtSecurityToken. The issuer check below then treats it as
                                // anonymous.
                                parsedAccessToken = tokenHandler.ReadToken(header.AccessToken) as JwtSecurityToken;

                // Get username or serial number from token payload
                serialNumber = OpenIdValidation.GetOid(parsedAccessToken,out userName);

                
                
                // A token that is null or has no issuer falls to an OpenID principal built from
                // the raw token string.
                if (parsedAccessToken == null || parsedAccessToken.Issuer == null)
                {
                    // Anonymous
                    message.Properties["Principal"] = SPrincipal.GetOpenIdPrincipal(header.AccessToken);
                }
                else if (parsedAccessToken.Issuer.Equals("PowerCloud.STS"))
                {
                    // Admin Web Login
                    var principal = SPrincipal.GetFederatedPowerCloudPrincipal(userName,header.AccessToken);
                    message.Properties["Principal"] = principal;
                }

                else
                {
                    // Partner web login or Mobile Apps
                    var principal = SPrincipal.GetFederatedPrincipal(userName, serialNumber, header.AccessToken);
                    message.Properties["Principal"] = principal;
                }
            }
            catch (SSecurityAccessException ex)
            {
                if(!string.IsNullOrEmpty(userName))
                    ClassTrace.TraceWarning(nameof(Authenticate), "Authentication of user {0} failed with: {1}", userName, ex.Message);
                else
                    ClassTrace.TraceWarning(nameof(Authenticate), "Failed: {0}", ex.Message);
                // Access errors are logged as warnings and then converted by
                // SSoapException.CreateTException into a typed fault, like the other two catches.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
            catch (SecurityTokenExpiredException exExpiredToken)
            {
                // Expired tokens are logged only at info level and without a stack trace.
                if (!string.IsNullOrEmpty(userName))
                    ClassTrace.TraceInfo(nameof(Authenticate), "Authentication of user " + userName + " failed because of expired token: " + exExpiredToken.Message);
                else
                    ClassTrace.TraceInfo(nameof(Authenticate), "Failed because of expired token: {0}", exExpiredToken.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exExpiredToken));
            }
            catch (Exception ex)
            {
                // Any other error is logged as an error, with the exception, issuer and listen
                // URI.
                if (!string.IsNullOrEmpty(userName))
                    ClassTrace.TraceError(nameof(Authenticate), "Authentication of user {0} failed with: {1}", userName, ex.Message);
                else
                    ClassTrace.TraceError(nameof(Authenticate), "Failed: {0}", ex.Message);
                    ClassTrace.TraceException(ex);
                    // The token itself is never written to the trace. Only whether one was present
                    // shows, as "***".
                    ClassTrace.Trace(nameof(Authenticate), "Token Issuer: " + parsedAccessToken?.Issuer + ", token: " + (string.IsNullOrEmpty(accesToken) ? string.Empty : "***") + " ");

                    ClassTrace.Trace(nameof(Authenticate), $"Uri: {listenUri} ");
                    throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

            // Reached only after one of the three branches has stored a principal.
            return base.Authenticate(authPolicy, listenUri, ref message);
        }
    }
}
