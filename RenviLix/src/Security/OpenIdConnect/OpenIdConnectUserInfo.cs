/*
 * Receives the JSON body of an OpenID Connect userinfo response when OpenIdValidation.GetUserInfo
 * deserializes it; the JsonProperty attributes map the standard claim names onto these properties.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security.OpenIdConnect
{
    public class OpenIdConnectUserInfo
    {
        /// <summary>
        /// Use unique oid instead
        /// </summary>
        [JsonProperty(PropertyName = "sub")]
        public string Sub { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "given_name")]
        public string GivenName { get; set; }
        [JsonProperty(PropertyName = "email")]
        public string EmailAddress { get; set; }
        /// <summary>
        /// When the response has no email_verified claim, this keeps its default of false.
        /// </summary>
        [JsonProperty(PropertyName = "email_verified")]
        public bool EmailVerified { get; set; }
        [JsonProperty(PropertyName = "nickname")]
        public string Nickname { get; set; }
    }
}
