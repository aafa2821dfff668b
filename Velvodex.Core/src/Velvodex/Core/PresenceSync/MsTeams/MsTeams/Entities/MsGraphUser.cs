/*
 * Graph user for Newtonsoft JSON: the constructor sets ODataType to "microsoft.graph.user", and
 * this class adds only displayName and mail, both left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphUser : MsGraphEntity
    {
        public MsGraphUser()
        {
            ODataType = "microsoft.graph.user";
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "mail")]
        public string Mail { get; set; }
    }
}
