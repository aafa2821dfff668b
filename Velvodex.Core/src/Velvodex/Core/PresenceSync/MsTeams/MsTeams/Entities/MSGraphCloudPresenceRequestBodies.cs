using Microsoft.Graph;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    /// <summary>
    /// Body of POST /users/{id}/presence/setPresence; the names are Graph's.
    /// </summary>
    public class MSGraphCloudPresenceSetPresenceRequestBody
    {
        public string sessionId { get; set; }

        public string availability { get; set; }

        public string activity { get; set; }

        public Duration expirationDuration { get; set; }
    }

    /// <summary>
    /// Body of POST /users/{id}/presence/clearPresence.
    /// </summary>
    public class MSGraphCloudPresenceClearPresenceRequestBody
    {
        public string sessionId { get; set; }
    }
}
