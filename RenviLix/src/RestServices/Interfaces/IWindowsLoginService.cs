/*
 * WCF REST contract for signing in with a Windows identity. A caller first posts to usernames to
 * learn which IpPbx accounts its Windows user maps to. It then posts to acquiretoken, naming one
 * of those accounts when there are several.
 */
using IpPbx.Web.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace RenviLix.RestServices.Interfaces
{
    [ServiceContract]
    public interface IWindowsLoginService
    {
        [OperationContract]
        [Description("A windows user can be assigned to more than one ipbx user. This POST method returns all possible ippbx user names of a windows user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "usernames", Method = "POST")]
        ICollection<string> GetPossibleIpPbxUserNames();

        /// <summary>
        /// The credentials parameter defaults to null, so a caller with a single mapped account may
        /// omit it.
        /// </summary>
        [OperationContract]
        [Description("Returns authentication token. The user will be authenticated by windows. If the windows user has more than one ippbx account, the account name has to specified in the credentials content.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "acquiretoken", Method = "POST")]
        AuthenticationResult AcquireToken(WindowsLoginCredentials credentials = null);
    }
}
