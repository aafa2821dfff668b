/*
 * Declares a sessionless WCF contract for Windows-credential login whose messages the binding must
 * sign and encrypt.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Web.Model;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;

namespace RenviLix.WebServices.Interfaces
{
    [ServiceContractAttribute(SessionMode=SessionMode.NotAllowed, ProtectionLevel=System.Net.Security.ProtectionLevel.EncryptAndSign)]
    public interface ILoginWindows
    {
        /// <summary>
        /// The null default only lets callers of this interface omit credentials and is not part of
        /// the service description.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.WindowsAuthenticationResult Login(global::IpPbx.Web.Model.WindowsLoginCredentials credentials = null);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Ping();
    }
}
