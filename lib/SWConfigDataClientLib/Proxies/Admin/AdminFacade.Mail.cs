/*
 * Adds two mail operations to the admin facade contract and its proxy, each forwarded straight to
 * the channel: a check for a configured mail server, and welcome mails to a batch of user ids.
 */
using System.ServiceModel;

namespace SWConfigDataClientLib.Proxies.Admin
{
    /// <summary>The admin facade's mail operations (welcome mails to new users).</summary>
    public partial interface IAdminFacade
    {
        [OperationContract]
        bool IsMailServerConfigured();

        [OperationContract]
        void SendWelcomeMail(int[] userIds);
    }

    public partial class AdminFacade
    {
        public bool IsMailServerConfigured() => Channel.IsMailServerConfigured();

        public void SendWelcomeMail(int[] userIds) => Channel.SendWelcomeMail(userIds);
    }
}
