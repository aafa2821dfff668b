/*
 * Serves CDS-side data to other subsystems through read-only interfaces and keeps users in a
 * thread-safe dictionary keyed by user id. Callers fill it with AddOrUpdateVelvodexUsers and empty
 * it with ClearVelvodexUsers. Each read of LocalSiteEmployees, and of Employees, which forwards to
 * it, projects the current users into fresh employee records. The constructor stores the REST
 * access and service configuration once, and the properties return them unchanged.
 */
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

        bool MsTeamsConfigChanged { get; set; }
        string MsTeamsUserName { get; }
        System.Security.SecureString MsTeamsPassword { get; }
        string MsTeamsAppGuid { get; }
        string MsTeamsAzureAdInstanceUrl { get; }
    }
}

namespace Velvodex.Core.PresenceSync.Cds
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Velvodex.Core.PresenceSync.Contracts.Interfaces;
    using Velvodex.Core.PresenceSync.Contracts.Model;

    /// <summary>
    /// What the Teams subsystem reads from the CDS side: the REST access, the service settings and
    /// the local site's employees, which the CDS subsystem keeps up to date as its user cache.
    /// </summary>
    public class CdsCache : ICdsCache, IUserCache
    {
        /// <summary>
        /// Keyed by UserId, so a user appears at most once; ConcurrentDictionary allows reads and
        /// writes from different threads.
        /// </summary>
        private readonly ConcurrentDictionary<int, VelvodexWareUser> velvodexUsers = new ConcurrentDictionary<int, VelvodexWareUser>();

        public CdsCache(ICdsRestApiAccess restApiAccess, IServiceConfiguration serviceConfiguration)
        {
            RestApiAccess = restApiAccess;
            ServiceConfiguration = serviceConfiguration;
        }

        public ICdsRestApiAccess RestApiAccess { get; }

        public IServiceConfiguration ServiceConfiguration { get; }

        /// <summary>
        /// The CDS subsystem fetches the local site's employees only, so both lists are the same.
        /// </summary>
        public CdsRestApiEmployee[] Employees => LocalSiteEmployees;

        /// <summary>
        /// Builds a new array on every read from a snapshot of the dictionary, in no guaranteed
        /// order. A user with a non-empty Mail gets one EMailAddress entry; otherwise the number
        /// list is empty, never null.
        /// </summary>
        public CdsRestApiEmployee[] LocalSiteEmployees => velvodexUsers.Values
            .Select(user => new CdsRestApiEmployee
            {
                EmployeeId = user.UserId,
                Name = user.Name,
                AllEmployeeNumbers = string.IsNullOrEmpty(user.Mail)
                    ? new List<CdsRestApiEmployeeNumber>()
                    : new List<CdsRestApiEmployeeNumber> { new CdsRestApiEmployeeNumber { Number = user.Mail, NumberType = CdsRestApiEmployeeNumberType.EMailAddress } }
            })
            .ToArray();

        /// <summary>
        /// Assigning through the indexer overwrites an existing entry, so if two users in one batch
        /// share a UserId, the later one wins.
        /// </summary>
        public void AddOrUpdateVelvodexUsers(IEnumerable<VelvodexWareUser> users)
        {
            foreach (var user in users)
                velvodexUsers[user.UserId] = user;
        }

        public void ClearVelvodexUsers()
        {
            velvodexUsers.Clear();
        }
    }
}
