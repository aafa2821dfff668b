/*
 * Turns each snapshot of chat presence codes, keyed by chat-service key, into CDS presence
 * publications, keeping per-user state in presenceCache between calls. For each mapped user,
 * Update emits a LoggedIn publication on first sight or when its login refresh time has passed. It
 * then emits an activity publication when the code changes or its refresh time is due, using a
 * zero period to clear. After that pass, entries whose key left userMap, or that keep missing from
 * the snapshot, are dropped and withdrawn with zero-period publications. ResetCache discards all
 * of this state.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Velvodex.Core.CdsRestClient.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velvodex.Core.PresenceSync.Cds
{
    /// <summary>
    /// Keeps track of presence states of Teams user. Offers an enumerator which yields presence updates
    /// as they appear.
    /// </summary>
    public class VelvodexPresenceTracker
    {
        /// <summary>
        /// Configuration keys read once in the constructor; each value is a count of seconds.
        /// </summary>
        private const string KeyVelvodexRequestLoginPresenceForSeconds = "CdsRequestLoginPresenceForSeconds";
        private const string KeyVelvodexRefreshLoginPresenceAfterSeconds = "CdsRefreshLoginPresenceAfterSeconds";
        private const string KeyVelvodexRequestActivityPresenceForSeconds = "CdsRequestActivityPresenceForSeconds";
        private const string KeyVelvodexRefreshActivityPresenceAfterSeconds = "CdsRefreshActivityPresenceAfterSeconds";

        /// <summary>
        /// Removes any users from the presence cache when they are missing from the queried presence
        /// this many times in a row.
        /// </summary>
        private const int RemoveAfterMisses = 2;

        readonly ILogger logger;
        readonly int requestVelvodexLoginPresenceForSeconds;
        readonly int refreshVelvodexLoginPresenceAfterSeconds;
        readonly int requestVelvodexActivityPresenceForSeconds;
        readonly int refreshVelvodexActivityPresenceAfterSeconds;

        /// <summary>
        /// Keyed by VelvodexWare user id, while DeviceId holds the chat-service key used to look
        /// the entry up in userMap and teamsPresences.
        /// </summary>
        private readonly Dictionary<int, VelvodexPresenceTrack> presenceCache =
            new Dictionary<int, VelvodexPresenceTrack>();

        /// <summary>
        /// Reads the four intervals once, so later configuration changes do not reach an existing
        /// tracker; the defaults are 86400 and 86000 seconds for login and 60 and 50 for activity,
        /// so each refresh falls a little before the requested period would run out, provided
        /// Update runs often enough.
        /// </summary>
        public VelvodexPresenceTracker(ILogger aLogger, IConfiguration aConfiguration)
        {
            logger = aLogger;
            requestVelvodexLoginPresenceForSeconds =
                aConfiguration.GetValue<int>(KeyVelvodexRequestLoginPresenceForSeconds, 86400);
            refreshVelvodexLoginPresenceAfterSeconds =
                aConfiguration.GetValue<int>(KeyVelvodexRefreshLoginPresenceAfterSeconds, 86000);
            requestVelvodexActivityPresenceForSeconds =
                aConfiguration.GetValue<int>(KeyVelvodexRequestActivityPresenceForSeconds, 60);
            refreshVelvodexActivityPresenceAfterSeconds =
                aConfiguration.GetValue<int>(KeyVelvodexRefreshActivityPresenceAfterSeconds, 50);;
        }

        /// <summary>
        /// Drops all tracked state without publishing anything, so the next Update treats every
        /// mapped user as new and sends each a fresh LoggedIn publication.
        /// </summary>
        public void ResetCache()
        {
            presenceCache.Clear();;
        }
        
        /// <summary>
        /// Lazy iterator: no logging, cache change or removal happens until the result is
        /// enumerated, and miss counting and removals run only if enumeration reaches the end.
        /// userMap maps chat-service keys to VelvodexWare users, and teamsPresences holds one code
        /// per key, where null means there is nothing to publish.
        /// </summary>
        public IEnumerable<CdsRestApiLocalUserPresencePublication> Update(Dictionary<string, VelvodexWareUserId> userMap,
            Dictionary<String, int?> teamsPresences)
        {
            // One timestamp for the whole pass, so every refresh deadline set in this call lines
            // up.
            var now = DateTime.UtcNow;
            foreach (var teamsPresenceKeyValue in teamsPresences)
            {
                // Keys absent from userMap get no cache entry and no publication.
                if (!userMap.TryGetValue(teamsPresenceKeyValue.Key, out var velvodexUserId))
                {
                    logger.LogWarning($"Got a presence update for an unknown user {teamsPresenceKeyValue.Key}. Ignoring.");
                    continue;
                }

                // The cache is keyed by UserId, so an existing entry keeps the DeviceId it was
                // created with even if the same user now arrives under another key.
                if (!presenceCache.TryGetValue(velvodexUserId.UserId, out var presenceEntry))
                {
                    logger.LogTrace($"Creating presence track for user {teamsPresenceKeyValue.Key}/{velvodexUserId.UserId}.");
                    presenceEntry = new VelvodexPresenceTrack
                    {
                        DeviceId = teamsPresenceKeyValue.Key,
                        RefreshLoginAfter = now.AddSeconds(refreshVelvodexLoginPresenceAfterSeconds)
                    };
                    
                    // Stored before yielding, so the entry exists even if the caller stops after
                    // this publication.
                    presenceCache[velvodexUserId.UserId] = presenceEntry;
                    yield return new CdsRestApiLocalUserPresencePublication
                    {
                        DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                        Type = CdsRestApiPresencePublicationType.LoggedIn,
                        PeriodInSeconds = requestVelvodexLoginPresenceForSeconds,
                        UserId = velvodexUserId.UserId
                    };
                }
                else if (now >= presenceEntry.RefreshLoginAfter)
                {
                    // For example, an entry created at time T with the default 86000 is
                    // re-announced on the first Update at or after T+86000s, again asking for
                    // 86400s.
                    logger.LogTrace(
                        $"Refreshing device registration for user {teamsPresenceKeyValue.Key}/{velvodexUserId.UserId}.");
                    presenceEntry.RefreshLoginAfter = now.AddSeconds(refreshVelvodexLoginPresenceAfterSeconds);                    
                    yield return new CdsRestApiLocalUserPresencePublication
                    {
                        DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                        Type = CdsRestApiPresencePublicationType.LoggedIn,
                        PeriodInSeconds = requestVelvodexLoginPresenceForSeconds,
                        UserId = velvodexUserId.UserId
                    };
                }

                var teamsStatusCode = teamsPresenceKeyValue.Value;
                // Lifted int? comparison: null to a code, one code to another, and a code to null
                // all count as a change, while null to null does not.
                if (teamsStatusCode != presenceEntry.Presence)
                {
                    if (teamsStatusCode != null)
                    {
                        logger.LogTrace(
                            $"Changing presence publication from {CdsPresenceStr(presenceEntry.Presence)} to {CdsPresenceStr(teamsStatusCode)} for user {presenceEntry.DeviceId}/{velvodexUserId.UserId}");
                        // The cast assumes the chat status code has the same numeric value as the
                        // matching CdsRestApiPresencePublicationType member.
                        presenceEntry.RefreshPresenceAfter = now.AddSeconds(refreshVelvodexActivityPresenceAfterSeconds);
                        yield return new CdsRestApiLocalUserPresencePublication
                        {
                            DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                            Type = (CdsRestApiPresencePublicationType)teamsStatusCode.Value,
                            PeriodInSeconds = requestVelvodexActivityPresenceForSeconds,
                            UserId = velvodexUserId.UserId
                        };
                    }
                    else
                    {
                        logger.LogTrace(
                            $"Clearing presence publication for user {presenceEntry.DeviceId}/{velvodexUserId.UserId}");
                        // Clearing republishes the previous code with a zero period; Presence is
                        // non-null here because it differs from a null teamsStatusCode.
                        presenceEntry.RefreshPresenceAfter = null;
                        yield return new CdsRestApiLocalUserPresencePublication
                        {
                            DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                            Type = (CdsRestApiPresencePublicationType)presenceEntry.Presence.Value,
                            PeriodInSeconds = 0,
                            UserId = velvodexUserId.UserId
                        };
                    }
                }
                else if (teamsStatusCode != null && presenceEntry.RefreshPresenceAfter != null &&
                         presenceEntry.RefreshPresenceAfter.Value <= now)
                {
                    // An unchanged non-null code whose refresh time has passed; Presence equals
                    // that code here, so Presence.Value cannot fail.
                    logger.LogTrace($"Refreshing presence publication to {CdsPresenceStr(presenceEntry.Presence.Value)} for user {presenceEntry.DeviceId}/{velvodexUserId.UserId}");
                    presenceEntry.RefreshPresenceAfter = now.AddSeconds(refreshVelvodexActivityPresenceAfterSeconds);
                    yield return new CdsRestApiLocalUserPresencePublication
                    {
                        DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                        Type = (CdsRestApiPresencePublicationType)presenceEntry.Presence.Value,
                        PeriodInSeconds = requestVelvodexActivityPresenceForSeconds,
                        UserId = velvodexUserId.UserId
                    };
                }

                // Assigned after the publications so that the comparisons above see the previous
                // code.
                presenceEntry.Presence = teamsStatusCode;
            }

            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            var removalList = new List<int>();
            foreach (var presenceKeyValue in presenceCache)
            {
                // An entry whose key has left userMap is dropped at once, whatever its miss count.
                if (!userMap.ContainsKey(presenceKeyValue.Value.DeviceId))
                {
                    logger.LogTrace($"CDS user {presenceKeyValue.Key} should be removed from the cache (absent from the userMap)");
                    removalList.Add(presenceKeyValue.Key);
                } else if (!teamsPresences.ContainsKey(presenceKeyValue.Value.DeviceId))
                {
                    // Counting from zero, the first two passes without the key raise the count to
                    // 2 and the third removes the entry; any pass that includes the key resets the
                    // count.
                    if (presenceKeyValue.Value.MissedFromUpdateCount >= RemoveAfterMisses)
                    {
                        logger.LogTrace($"CDS user {presenceKeyValue.Key} should be removed from the cache (absent {presenceKeyValue.Value.MissedFromUpdateCount} time(s) from the presence update)");
                        removalList.Add(presenceKeyValue.Key);
                    }
                    else
                    {
                        presenceKeyValue.Value.MissedFromUpdateCount++;
                    }
                }
                else
                {
                    presenceKeyValue.Value.MissedFromUpdateCount = 0;
                }
            }

            foreach (var userId in removalList)
            {
                // Each removed user gets a zero-period publication of its last presence, when one
                // is set, and then a zero-period LoggedIn, undoing the publications made while it
                // was tracked.
                var presenceEntry = presenceCache[userId];
                presenceCache.Remove(userId);

                if (presenceEntry.Presence != null)
                {
                    yield return new CdsRestApiLocalUserPresencePublication
                    {
                        DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                        Type = (CdsRestApiPresencePublicationType)presenceEntry.Presence.Value,
                        PeriodInSeconds = 0,
                        UserId = userId
                    };
                }

                yield return new CdsRestApiLocalUserPresencePublication
                {
                    DeviceUuid = CdsDeviceIdStr(presenceEntry.DeviceId),
                    Type = CdsRestApiPresencePublicationType.LoggedIn,
                    PeriodInSeconds = 0,
                    UserId = userId
                };
            }
        }

        /// <summary>
        /// Prefixes the chat key, so "abc" becomes "MsTeams_abc"; every publication uses this form
        /// as DeviceUuid.
        /// </summary>
        private static string CdsDeviceIdStr(string rawDeviceId) => $"MsTeams_{rawDeviceId}";

        /// <summary>
        /// Used only for log text; a null code prints as Available.
        /// </summary>
        private static string CdsPresenceStr(int? presenceType) =>
            presenceType.HasValue ? $"{(CdsRestApiPresencePublicationType)presenceType.Value}" : "Available";
    }
}
