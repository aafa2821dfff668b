/*
 * Defines the JSON shapes exchanged with Microsoft Graph for users, people, contacts, contact
 * folders and calendar events, plus the device-code login and token replies. The five entity
 * classes derive from MsGraphEntity, which holds the id, the "@odata.type" (preset by each
 * subclass constructor) and the "@removed" marker. Each of these subclasses adds an IsRemoved
 * check that treats the marker, or missing key fields, as a deletion. Reply classes wrap one page
 * of entities in "value" with a nextLink for the following page and, except for people, a
 * deltaLink. Classes marked opt-in only map [JsonProperty] members, so computed helpers such as
 * IsRemoved and HasNumbers are never serialized.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Interfaces;
using Newtonsoft.Json;

namespace RenviLix.Server.UserSync.Entities
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphPeople : MsGraphEntity
    {
        public MsGraphPeople()
        {
            // Preset so that serialized instances carry a type. A "@odata.type" in incoming JSON
            // replaces it, while an absent or null one leaves this default, since null values are
            // ignored.
            ODataType = "microsoft.graph.people";
        }

        public bool IsRemoved => Removed != null || DisplayName == null;
        
        [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Typed phone entries. The conversion to a loaded contact flattens every entry into
        /// business phones regardless of PhoneType, and it needs this list to be non-null for any
        /// person that is not removed.
        /// </summary>
        [JsonProperty("phones", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphPeoplePhone> Phones { get; set; }

    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphPeoplePhone
    {
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string PhoneType { get; set; }

        [JsonProperty("number", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string PhoneNumber { get; set; }

    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphContactFolder : MsGraphEntity
    {
        /// <summary>
        /// Same default-type rule as the other entities: incoming JSON may overwrite it, and a null
        /// value leaves it.
        /// </summary>
        public MsGraphContactFolder()
        {
            ODataType = "microsoft.graph.contactfolder";
        }

        public bool IsRemoved => Removed != null || DisplayName == null;
        
        [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Id of the enclosing folder, passed through unchanged to LoadedContactFolder.
        /// </summary>
        [JsonProperty("parentFolderId", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ParentFolderId { get; set; }
    }
    
    /// <summary>
    /// One page of contact folders. ODataNextLink is set while more pages follow, and
    /// ODataDeltaLink holds the link that a later delta request can resume from.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphContactFoldersReply
    {
        [JsonProperty("@odata.context", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataContext { get; set; }

        [JsonProperty("@odata.nextLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.deltaLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataDeltaLink { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphContactFolder> Folders { get; set; }

    }
    
    /// <summary>
    /// One page of people results. It declares no deltaLink property, so this model can only follow
    /// nextLink paging and has nowhere to keep a delta position.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphPoepleReply
    {
        [JsonProperty("@odata.nextLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.context", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataContext { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphPeople> Peoples { get; set; }

    }
    
    /// <summary>
    /// One page of contacts, with the same paging and delta links as the folder reply.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphContactsReply
    {
        [JsonProperty("@odata.context", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataContext { get; set; }

        [JsonProperty("@odata.nextLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.deltaLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataDeltaLink { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphContact> Contacts { get; set; }

    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphContact : MsGraphEntity
    {
        public MsGraphContact()
        {
            ODataType = "microsoft.graph.contact";
        }

        public bool IsRemoved => Removed != null || DisplayName == null;
        
        [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Both phone arrays stay null when the JSON omits them or sends null, and they are handed
        /// on to LoadedContact as they are.
        /// </summary>
        [JsonProperty("homePhones", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string[] HomePhones { get; set; }

        [JsonProperty("businessPhones", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string[] BusinessPhones { get; set; }
        
        [JsonProperty("mobilePhone", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string MobilePhone { get; set; }

        /// <summary>
        /// Non-nullable, so a missing or null lastModifiedDateTime leaves DateTimeOffset.MinValue
        /// here rather than null.
        /// </summary>
        [JsonProperty("lastModifiedDateTime", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public DateTimeOffset LastModifiedAt { get; set; }
    }
    
    /// <summary>
    /// Token endpoint reply using OAuth snake_case names. It has no opt-in attribute, so all public
    /// properties are mapped. Lifetimes and timestamps are held as strings, and any arithmetic on
    /// them needs parsing first.
    /// </summary>
    public class MsGraphDeviceTokenReply
    {
        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("scope")] 
        public string Scope { get; set; }

        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("ext_expires_in")]
        public string ExtExpiresIn { get; set; }

        [JsonProperty("expires_on")]
        public string ExpiresOn { get; set; }

        [JsonProperty("not_before")]
        public string NotBefore { get; set; }

        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }
    }
    
    /// <summary>
    /// Reply that starts a device-code sign-in. UserCode and VerificationUrl are for the person
    /// signing in, DeviceCode is what is exchanged for a token, and Interval and ExpiresIn are the
    /// polling pause and code lifetime, both kept as strings.
    /// </summary>
    public class MsGraphDeviceLoginReply
    {
        [JsonProperty("user_code", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string UserCode { get; set; }

        [JsonProperty("device_code", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DeviceCode { get; set; }

        [JsonProperty("verification_url", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string VerificationUrl { get; set; }

        [JsonProperty("expires_in", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ExpiresIn { get; set; }

        [JsonProperty("interval", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Interval { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Message { get; set; }

    }

    /// <summary>
    /// One page of calendar events, carrying the same nextLink and deltaLink pair as the contact
    /// replies.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphEventsReply
    {
        [JsonProperty("@odata.context", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataContext { get; set; }

        [JsonProperty("@odata.nextLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.deltaLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataDeltaLink { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphEvent> Events { get; set; }

    }
    
    /// <summary>
    /// Raw wall-clock text plus a time-zone id. ToDateTimeOffSet in UserSyncExtensions parses the
    /// text and turns the zone into an offset.
    /// </summary>
    public class MsGraphDateTimeZone
    {
        [JsonProperty("dateTime", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DateTime { get; set; }

        [JsonProperty("timeZone", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string TimeZone { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class MsGraphEvent: MsGraphEntity
    { 
        public MsGraphEvent()
        {
            ODataType = "microsoft.graph.event";
        }
        
        public bool IsRemoved => Removed != null || (Subject == null && Type == null);

        [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Subject { get; set; }

        [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public MsGraphDateTimeZone Start { get; set; }

        [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public MsGraphDateTimeZone End { get; set; }

        [JsonProperty("showAs", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ShowAs { get; set; }

        [JsonProperty("sensitivity", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Sensitivity { get; set; }

        /// <summary>
        /// Absent or null flags stay null, and the event conversion reads null as false for both
        /// all-day and cancelled.
        /// </summary>
        [JsonProperty("isAllDay", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public bool? IsAllDay { get; set; }

        [JsonProperty("isCancelled", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public bool? IsCancelled { get; set; }
        
        /// <summary>
        /// Parsed case-insensitively into EventType during conversion, and SingleInstance is used
        /// when it is missing or unknown.
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Type { get; set; }
        
        [JsonProperty("seriesMasterId", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string SeriesMasterId { get; set; }
    }
    
    /// <summary>
    /// Carries no JSON attributes, so Newtonsoft maps both properties under their own names,
    /// CurrentPassword and NewPassword.
    /// </summary>
    public class MsGraphChangePassword
    {
        public string CurrentPassword { get; set; }
        
        public string NewPassword { get; set; }
    }
        
    /// <summary>
    /// Common base for the Graph entities. Its protected internal constructor limits direct
    /// creation to this assembly and to subclasses.
    /// </summary>
    [JsonObject( MemberSerialization = MemberSerialization.OptIn)]
    public class MsGraphEntity
    {
        protected internal MsGraphEntity()
        {
            
        }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Id { get; set; }
        
        [JsonProperty("@odata.type", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataType { get; set; }

        [JsonProperty("@removed", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public MsGraphRemoved Removed { get; set; }
    }

    
    
    /// <summary>
    /// One page of users, with the same nextLink and deltaLink pair as the other delta-capable
    /// replies.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MsGraphGetUsersReply
    {
        [JsonProperty("@odata.context", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataContext { get; set; }

        [JsonProperty("@odata.nextLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.deltaLink", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string ODataDeltaLink { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public IList<MsGraphUser> Users { get; set; }
    }
    
    public class MsGraphRemoved
    {
        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Reason { get; set; }

    }

    /// <summary>
    /// A Graph user exposed as IUserSyncInfo. PublicNumbers returns the very array held in
    /// BusinessPhones, so a change made through one shows in the other, and it is never serialized
    /// because it lacks [JsonProperty].
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MsGraphUser : MsGraphEntity, IpPbx.Configuration.Model.Interfaces.IUserSyncInfo
    {
        /// <summary>
        /// Starts as an empty array and, because null JSON values are ignored, stays non-null
        /// unless code assigns null. That keeps HasNumbers from dereferencing null after
        /// deserialization.
        /// </summary>
        [JsonProperty("businessPhones", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string[] BusinessPhones { get; set; } = new string[0];

        public MsGraphUser()
        {
            ODataType = "microsoft.graph.user";
        }
        
        public bool IsRemoved => Removed != null || DisplayName == null;

        /// <summary>
        /// For example, no business phones and a MobilePhone of "" gives false, while a single
        /// business phone gives true whatever the mobile holds.
        /// </summary>
        public bool HasNumbers => BusinessPhones.Length != 0 || !string.IsNullOrEmpty(MobilePhone);
        
        [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string DisplayName { get; set; }
        
        [JsonProperty("mail", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string Email { get; set; }
        
        [JsonProperty("userPrincipalName", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string UniquePrincipalName { get; set; }
        
        [JsonProperty("mobilePhone", NullValueHandling = NullValueHandling.Ignore, Required = Required.Default)]
        public string MobilePhone { get; set; }

        /// <summary>The user's office numbers.</summary>
        public string[] PublicNumbers => BusinessPhones;
    }
    
}
