/*
 * Reports the activation API version and fetches an activation document, also handing back its raw
 * string and result info through out parameters.
 */
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;

namespace RenviLix.Server.Licensing
{
    public interface IPublicActivationApi
    {
        Version GetApiVersion();

        ActivationDocument GetActivationDocument(ActivationRequest request, out string documentAsString, out ActivationResultInfo result);
    }
}
