/*
 * Deserialization target for one page of the Graph users delta reply: the users in "value" plus
 * the links that FetchUsersAsync follows.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphGetUsersReply
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "@odata.context")]
        public string ODataContext { get; set; }

        /// <summary>
        /// When it is not empty, this is the URL of the next page, and FetchUsersAsync keeps
        /// requesting pages until it is empty.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "@odata.nextLink")]
        public string ODataNextLink { get; set; }

        /// <summary>
        /// Stored as the starting URL of the next round, so later fetches return only the changes.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "@odata.deltaLink")]
        public string ODataDeltaLink { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Required = Required.Default, PropertyName = "value")]
        public IList<MsGraphUser> Users { get; set; }
    }
}
