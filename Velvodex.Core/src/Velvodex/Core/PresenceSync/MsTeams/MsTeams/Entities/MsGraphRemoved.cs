using Newtonsoft.Json;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    public class MsGraphRemoved
    {
        /// <summary>
        /// Gets or sets the reason.
        /// The name of the property with the reason for the removal.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "reason")]
        public string Reason { get; set; }
    }
}
