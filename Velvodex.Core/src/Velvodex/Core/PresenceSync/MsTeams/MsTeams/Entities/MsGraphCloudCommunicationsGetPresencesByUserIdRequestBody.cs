/*
 * Request body for the Graph getPresencesByUserId POST, which sends the user ids under the JSON
 * name "ids" to both Newtonsoft and System.Text.Json serializers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphCloudCommunicationsGetPresencesByUserIdRequestBody
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "ids")]
        [JsonPropertyName("ids")]
        public IEnumerable<string> Ids { get; set; }
    }
}
