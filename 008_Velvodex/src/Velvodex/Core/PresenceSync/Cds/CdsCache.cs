using NLog;
using System.Runtime.InteropServices;
using Velvodex.Core.CdsRestClient;
using Velvodex.Core.CdsRestClient.Model;

namespace Velvodex.Core.PresenceSync.Cds
{
    [ComVisible(true)]
    public interface ICdsCache
    {
        ICdsRestApiAccess RestApiAccess { get; }

        CdsRestApiEmployee[] Employees { get; }

        CdsRestApiEmployee[] LocalSiteEmployees { get; }

        IServiceConfiguration ServiceConfiguration { get; }
    }

    [ComVisible(true)]
    public interface IServiceConfiguration
    {
        bool ServiceEnabled { get; }

        /// <summary>
        /// The only member with a setter, so users of this interface can write this flag while
        /// every other setting stays read-only through it.
        /// </summary>
        bool MsTeamsConfigChanged { get; set; }
        string MsTeamsUserName { get; }
        System.Security.SecureString MsTeamsPassword { get; }
        string MsTeamsAppGuid { get; }
        string MsTeamsAzureAdInstanceUrl { get; }
    }
}
