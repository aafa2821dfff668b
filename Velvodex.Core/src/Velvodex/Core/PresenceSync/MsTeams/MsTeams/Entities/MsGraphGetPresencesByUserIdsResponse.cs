/*
 * One page of a get-presences-by-user-ids response: the presences from "value" and, when further
 * pages exist, the "@odata.nextLink" to request; only these opted-in properties are
 * (de)serialized.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphGetPresencesByUserIdsResponse
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "@odata.nextLink")]
        public string ODataNextLink { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "value")]
        public IList<MsGraphPresence> Presences { get; set; }
    }
}
