/*
 * Presence-sync access to Graph: fills a caller's list with users and a concurrent queue with
 * presences for given ids, each returning success, clears the user list delta link and posts
 * presence publications.
 */
namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Velvodex.Core.PresenceSync.Contracts.Model;
    using Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities;

    public interface IMsTeamsRestApiAccess
    {
        Task<bool> FetchUsersAsync(List<MsGraphUser> teamsUsersRaw);

        Task<bool> FetchPresenceAsync(ICollection<string> userIdsToFetch, ConcurrentQueue<MsGraphPresence> presenceUpdateQ);

        void ClearUserListDeltaLink();

        Task PostManyPresencePublicationsAsync(IEnumerable<MsTeamsPresencePublication> publications);
    }
}
