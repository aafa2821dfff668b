using System;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Security.WCF
{
    /// <summary>
    /// Validates user name and password of SOAP clients; the authenticated principal is cached for the
    /// service operations (SWSSecurityManager.GetCurrentPrincipal).
    /// </summary>
    public class SWCFUserNameValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            if (userName == null || password == null)
                throw new ArgumentNullException();

            try
            {
                SLoginManager.VerifyPassword(userName, password);
            }
            catch (SSecurityAccessException ex)
            {
                throw new FaultException(ex.Message, new FaultCode(ex.ErrorCode.ToString()));
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }
    }
}
