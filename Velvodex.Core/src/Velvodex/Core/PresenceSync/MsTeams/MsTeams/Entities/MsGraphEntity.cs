using Newtonsoft.Json;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphEntity
    {
        /// <summary>
        /// The constructor is not public, so only derived types such as MsGraphPresence create
        /// instances.
        /// </summary>
        protected internal MsGraphEntity()
        {
        }

        /// <summary>
        /// Gets or sets id.
        /// Read-only.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets oDataType.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "@odata.type")]
        public string ODataType { get; set; }

        /// <summary>
        /// Gets or sets removed.
        /// This property is included in the synced user as part a change notification for a delta query
        /// when a user is deleted.
        /// Read-only.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, PropertyName = "@removed")]
        public MsGraphRemoved Removed { get; set; }
    }
}
