/*
 * Contract that pairs CDS employees with Microsoft Graph users and returns a dictionary from
 * string keys to matched user ids.
 */
using NLog;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Cds;
using System.Collections.Generic;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams
{
    public interface IUserMatchProviderVelvodexToMsTeams
    {
        Dictionary<string, VelvodexWareUserId> GetMatchingUserIds(IEnumerable<CdsRestApiEmployee> velvodexUsers,
            IEnumerable<MsGraphUser> msTeamsUsers);
    }
}
