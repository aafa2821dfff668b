using Newtonsoft.Json;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphPresence : MsGraphEntity
    {
        /// <summary>
        /// Deserialization overwrites the preset type when the reply includes one.
        /// </summary>
        public MsGraphPresence()
        {
            ODataType = "microsoft.graph.presence";
        }

        /// <summary>
        /// When presence represents an app, gets or sets the activity of the app.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "activity")]
        public string Activity { get; set; }

        /// <summary>
        /// When presence represents an app, gets or sets the availability of the app.
        /// Possible values: Available, Away, Busy, DoNotDisturb, BeRightBack, Offline, 
        /// PresenceUnknown.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "availability")]
        public string Availability { get; set; }
    }
}
