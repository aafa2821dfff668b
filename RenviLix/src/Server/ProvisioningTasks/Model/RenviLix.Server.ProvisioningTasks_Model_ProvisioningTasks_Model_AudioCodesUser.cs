/*
 * Maps a user record from JSON by the listed property names. GetPublicNumber splits LineURI on
 * colons and returns the last non-empty part: TEL:12345 gives 12345, a value with no colon comes
 * back whole, and a null or empty LineURI gives null.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace RenviLix.Server.ProvisioningTasks.Model
{
    public class AudioCodesUser
    {
        [JsonProperty("Identity")]
        public Guid Identity { get; set; }

        [JsonProperty("LineURI")]
        public string LineURI { get; set; }

        [JsonProperty("UserPrincipalName")]
        public string UserPrincipalName { get; set; }

        [JsonProperty("OnlinePstnGateway")]
        public string OnlinePstnGateway { get; set; }

        [JsonProperty("LastTaskid")]
        public string LastTaskid { get; set; }

        // Phone number without prefix TEL:
        public string GetPublicNumber()
        {
            // LineURI format: TEL:<number>
            return LineURI?.Split(new []{':'}, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        }
    }
}
