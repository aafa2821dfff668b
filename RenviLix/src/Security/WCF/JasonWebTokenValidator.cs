/*
 * Checks the user name and password of a WCF request by passing both to
 * SLoginManager.VerifyJasonWebToken, and turns every exception it raises into a FaultException so
 * the client receives a fault instead of an unhandled error.
 */
using System;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Security.WCF
{
    /// <summary>
    /// Validate user name and password 
    /// </summary>
    public class JasonWebTokenValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            if (userName == null || password == null)
                throw new ArgumentNullException();

            try
            {
                SLoginManager.VerifyJasonWebToken(userName, password);
            }
            catch (SSecurityAccessException ex)
            {
                // Access errors keep their error code as the fault code, so clients can tell them
                // apart from the plain faults below.
                throw new FaultException(ex.Message, new FaultCode(ex.ErrorCode.ToString()));
            }
            catch (SSecurityException ex)
            {
                throw new FaultException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }
    }
}
