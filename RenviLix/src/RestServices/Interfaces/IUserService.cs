using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Web.Model;
using SWConfigDataLib.Datamanager;
using RenviLix.Transport.BlobMigration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace RenviLix.RestServices.Interfaces
{
    /// <summary>
    /// IUserService.
    /// </summary>
    [ServiceContract]
    public interface IUserService
    {
        /// <summary>
        /// Gets all information of a user
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Configuration object of the user.</returns>
        [OperationContract]
        [Description("Returns all information of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}")]
        User GetUser(string userId);

        /// <summary>
        /// Gets the call configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Call configuration of the user.</returns>
        [OperationContract]
        [Description("Returns CallConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/callconfiguration")]
        CallConfiguration GetCallConfiguration(string userId);

        /// <summary>
        /// Puts the call configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="callConfiguration">Call configuration of the user.</param>
        /// <returns>Call configuration of the user.</returns>
        [OperationContract]
        [Description("Puts CallConfiguration of a user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/callconfiguration", Method = "PUT")]
        CallConfiguration PutCallConfiguration(string userId, CallConfiguration callConfiguration);

        /// <summary>
        /// Gets the forwarding configuration on a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Forwarding configuration of the user.</returns>
        [OperationContract]
        [Description("Returns ForwardingConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/forwardingconfiguration")]
        ForwardingConfiguration GetForwardingConfiguration(string userId);

        /// <summary>
        /// Puts the forwarding configuration on a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="forwardingconfiguration">Forwarding configuration of the user.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts ForwardingConfiguration of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/forwardingconfiguration", Method = "PUT")]
        bool PutForwardingConfiguration(string userId, ForwardingConfiguration forwardingconfiguration);

        /// <summary>
        /// Gets the CTI configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>CTI configuration of the user.</returns>
        [OperationContract]
        [Description("Returns CTIConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/cticonfiguration")]
        CtiConfiguration GetCtiConfiguration(string userId);

        /// <summary>
        /// Puts the CTI configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="ctiConfiguration">CTI configuration of the user.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts CTIConfiguration of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/cticonfiguration", Method = "PUT")]
        bool PutCtiConfiguration(string userId, CtiConfiguration ctiConfiguration);

        /// <summary>
        ///  Gets the chat configuration of a user.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        [OperationContract]
        [Description("Returns ChatConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/chatconfiguration")]
        ChatConfiguration GetChatConfiguration(string userId);

        /// <summary>
        ///  Puts the chat configuration of a user.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="chatConfiguration">new chat configuration</param>
        [OperationContract]
        [Description("Puts ChatConfiguration of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/chatconfiguration", Method = "PUT")]
        bool PutChatConfiguration(string userId, ChatConfiguration chatConfiguration);

        /// <summary>
        ///  Deletes the chat configuration of a user.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        [OperationContract]
        [Description("Deletes the chat configuration of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/chatconfiguration", Method = "DELETE")]
        bool DeleteChatConfiguration(string userId);

        /// <summary>
        ///  Gets the presence configuration of a user.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        [OperationContract]
        [Description("Returns PresenceConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/presenceconfiguration")]
        PresenceConfiguration GetPresenceConfiguration(string userId);

        /// <summary>
        ///  Puts the presence configuration of a user.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="presenceConfiguration">new presenceconfiguration, used by presencemanager to create the status of the user</param>
        [OperationContract]
        [Description("Puts PresenceConfiguration of a user. The PresenceManager uses this configuration together "
            + "with the other presence publication (from server, clients) to dertmine the user status.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/presenceconfiguration", Method = "PUT")]
        bool PutPresenceConfiguration(string userId, PresenceConfiguration presenceConfiguration);


        /// <summary>
        /// Posts a presence publication for an user device. A presence publication contains information about the current user situation
        /// at the device.
        /// Presence publications will also be provided by the IpPbx Server, VelvodexIt! etc.
        /// The PresenceManager assembles the user status over all existing publications and additional presence configuration.
        /// Publication:
        /// 'DeviceUuid' is string (e.g Guid) identifiying the publicating device. This can be
        /// a installation id or the sip session id if a sip registration exits. 
        /// 'Type' of the publication can be 'LoggedIn'(1) 'Speaking (2)'.
        ///  During the 'LoggedIn' publication a virtual device will be created.
        ///  This device is visible in administration.
        ///  'PeriodInSeconds' is the time span the publication is valid. After the time span elapsed the publicaton will be
        ///  revoked. By setting the timespan to 0 a publication can be revoked directly.
        /// For LoggedIn publications it is recommended to use a large period (e.g. 4 days). Renew the publication each time
        /// after application becomes active.
        /// For Speaking publications it is recommended to use a short period (e.g. 5 minutes).
        /// Per device there can be only one publication of a type.
        /// It is possible to set the speaking info for an existing (registered) device only.
        /// This can be a device sip registration (sip session id) or 
        /// a device created by a 'LoggedIn' publication. 
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        [OperationContract]
        [Description("Posts a presence publication for an user device. A presence publication contains information about the current user situation "
            + "at the device. "
            + "Presence publications will also be provided by the IpPbx Server, VelvodexIt! etc. "
            + "The PresenceManager assembles the user status over all existing publications and additional presence configuration. "
            + "Publication:"
            + "'DeviceUuid' is string (e.g Guid) identifiying the publicating device. This can be "
            + "a installation id or the sip session id if a sip registration exits. "
            + "'Type' of the publication can be 'LoggedIn'(1) 'Speaking (2)'. "
            + "During the 'LoggedIn' publication a virtual device will be created. "
            + "This device is visible in administration. "
            + "'PeriodInSeconds' is the time span the publication is valid. After the time span elapsed the publicaton will be "
            + "revoked. By setting the timespan to 0 a publication can be revoked directly. "
            + "For LoggedIn publications it is recommended to use a large period (e.g. 4 days). Renew the publication each time "
            + "after application becomes active. "
            + "For Speaking publications it is recommended to use a short period (e.g. 5 minutes). "
            + "Per device there can be only one publication of a type. "
            + "It is possible to set the speaking info for an existing (registered) device only. "
            + "This can be a device sip registration (sip session id) or "
            + "a device created by a 'LoggedIn' publication. ")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/presencepublication", Method = "POST")]
        void PostPresencePublication(string userId, PresencePublication publication);

        /// <summary>
        /// Puts the avatar bitmap of a user.
        /// </summary>
        [OperationContract]
        [Description("Puts the avatar bitmap of a user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/image", Method = "PUT")]
        Guid PutAvatarBitmap(Stream fileData, string userId);

        /// <summary>
        /// Returns the avatar bitmap.
        /// </summary>
        [OperationContract]
        [Description("Returns the avatar bitmap of a user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/image", Method = "GET")]
        Stream GetAvatarBitmap(string userId);

        /// <summary>
        /// Gets the remote inquiry configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Remote inquiry configuration of the user.</returns>
        [OperationContract]
        [Description("Returns RemoteInquiryConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/remoteinquiryconfiguration")]
        RemoteInquiryConfiguration GetRemoteInquiryConfiguration(string userId);

        /// <summary>
        /// Puts the remote inquiry configuration of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="remoteInquiryConfiguration">Remote inquiry configuration of the user.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts RemoteInquiryConfiguration of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/remoteinquiryconfiguration", Method = "PUT")]
        bool PutRemoteInquiryConfiguration(string userId, RemoteInquiryConfiguration remoteInquiryConfiguration);

        /// <summary>
        /// Puts the remote inquriy credentials of a user.
        /// </summary>
        /// <param name="userId">uuid of user.</param>
        /// <param name="remoteInquiryCredentials">remote inquriy credentials.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts RemoteInquiryCredentials of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/remoteinquirycredentials", Method = "PUT")]
        bool PutRemoteInquiryCredentials(string userId, RemoteInquiryCredentials remoteInquiryCredentials);

        /// <summary>
        /// Gets the tenant of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Tenant of the user.</returns>
        [OperationContract]
        [Description("Returns Tenant of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/tenant")]
        Tenant GetTenant(string userId);

        /// <summary>
        /// Gets a collection of groups, a user is assigned to.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>A collection of groups that the user is assigned to.</returns>
        [OperationContract]
        [Description("Returns Groups of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/groups")]
        ICollection<Group> GetGroups(string userId);

        /// <summary>
        /// Gets the location of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Location of the user.</returns>
        [OperationContract]
        [Description("Returns Location of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/location")]
        Location GetLocation(string userId);

        /// <summary>
        /// Gets the numbers configured of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Numbers configured of the user.</returns>
        [OperationContract]
        [Description("Returns configured numbers of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/numbers")]
        ICollection<Number> GetNumbers(string userId);

        /// <summary>
        /// Gets the users feature profile.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>Feature profile of the user.</returns>
        [OperationContract]
        [Description("Returns FeatureProfile of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/featureprofile")]
        FeatureProfile GetFeatureProfile(string userId);

        /// <summary>
        /// Gets the fax configuration of user.
        /// </summary>
        /// <returns>Fax configuration.</returns>
        [OperationContract]
        [Description("Returns FaxConfiguration of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/faxconfiguration")]
        FaxConfiguration GetFaxConfiguration(string userId);

        /// <summary>
        /// Puts the fax configuration of user.
        /// </summary>
        [OperationContract]
        [Description("Puts FaxConfiguration of a User.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/faxconfiguration", Method = "PUT")]
        bool PutFaxConfiguration(FaxConfiguration faxConfiguration, string userId);

        /// <summary>
        /// Gets the user profile key-value pairs.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="keys">Keys to get split by ;</param>
        /// <returns>Profile entries.</returns>
        [OperationContract]
        [Description("Returns key-value pairs of the User Profile.")]
        [WebGet(
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "{userId}/userprofile?keys={keys}")]
        ICollection<ProfileEntry> GetUserProfile(string userId, string keys);

        /// <summary>
        /// Puts the user profile key-value pairs
        /// </summary>
        /// <param name="userProfileElement">Profile entry to put.</param>
        /// <param name="userId">Uuid of the user.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts key-value pairs of the User Profile.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/userprofile", Method = "PUT")]
        bool PutUserProfile(ProfileEntry userProfileElement, string userId);


        /// <summary>
        /// Gets the favorites with optional index filter of a user.
        /// </summary>
        /// <param name="userId">UUID of the user.</param>
        /// <param name="index">Filter for index</param>
        /// <returns>Favorites with requested index.</returns>
        [OperationContract]
        [Description("Returns favorites of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/favorites?index={index}")]
        ICollection<Favorite> GetFavorites(string userId, string index = "");

        /// <summary>
        /// Gets a specific favorites of a user.
        /// </summary>
        /// <param name="userId">UUID of the user.</param>
        /// <param name="favoriteId">Uuid of the favorite.</param>
        /// <returns>Requested favorite.</returns>
        [OperationContract]
        [Description("Returns a favorite of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/favorites/{favoriteId}")]
        Favorite GetFavorite(string userId, string favoriteId);

        /// <summary>
        /// Puts the the favorites of a user.
        /// </summary>
        /// <param name="userId">UUID of the user.</param>
        /// <param name="favorites">Favorites to put.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Puts favorites of a user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/favorites", Method = "PUT")]
        bool PutFavorites(string userId, ICollection<Favorite> favorites);

        /// <summary>
        /// Deletes a favorite of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="favoriteId">Uuid of the favorite to be deleted.</param>
        /// <returns>Bool value.</returns>
        [OperationContract]
        [Description("Deletes a favorite of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/favorites/{favoriteId}", Method = "DELETE")]
        bool DeleteFavorite(string userId, string favoriteId);
        
        /// <summary>
        /// Puts a favorite of a user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="favorite">The favorite of the user to be put.</param>
        /// <param name="favoriteId">Uuid of the favorite to be put.</param>
        /// <returns>Bool value.</returns>
        [OperationContract]
        [Description("Puts a favorite of a user")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/favorites/{favoriteId}", Method = "PUT")]
        bool PutFavorite(string userId, string favoriteId, Favorite favorite);

        /// <summary>
        /// Checks number and tries to make it canonical. If the number is a configured internal number, the internal number will be returned. 
        /// If the number contains a long distance or international prefix the 
        /// number has to start with a valid public access prefix from the location.
        /// The location is either the given one or if not defined the location of the current user.
        /// </summary>
        /// <param name="userId">Uuid of the user.</param>
        /// <param name="numberInfoContent">NumberInfo object the has to be checked</param>
        /// <returns>NumberInfo, Proposed number is set to the canonical number.</returns>
        [OperationContract]
        [Description("Checks number and tries to make it canonical. If the number is a configured internal number, the internal number will be returned. " +
                     "If the number contains a long distance or international prefix the " +
                     "number has to start with a valid public access prefix from the location." +
                     "The location is either the given one or if not defined the location of the current user.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/canonical", Method = "POST")]
        NumberInfo PostMakeNumberCanonical(string userId, NumberInfo numberInfoContent);


        /// <summary>
        /// Gets the calls of a user.
        /// </summary>
        /// <param name="userId">The unique identifier of the user who requests the calls.</param>
        /// <returns>User's calls.</returns>
        [OperationContract]
        [Description("Returns all calls of a user.")]
        [WebGet(
           ResponseFormat = WebMessageFormat.Json,
           UriTemplate = "{userId}/calls")]
        ICollection<Call> GetCalls(string userId);

        /// <summary>
        /// Gets a single call.
        /// </summary>
        /// <param name="userId">The unique identifier of the user who requests the call.</param>
        /// <param name="callId">The unique identifier of the call to read.</param>
        /// <returns>The requested call.</returns>
        [OperationContract]
        [Description("Returns a single call.")]
        [WebGet(
           ResponseFormat = WebMessageFormat.Json,
           UriTemplate = "{userId}/calls/{callId}")]
        Call GetCall(string userId, string callId);

        /// <summary>
        /// Deletes all calls.
        /// </summary>
        /// <param name="userId">The unique identifier of the user whose calls are deleted.</param>
        [OperationContract]
        [Description("Deletes all calls of a user.")]
        [WebInvoke(
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "{userId}/calls",
            Method = "DELETE")]
        void DeleteCalls(string userId);

        /// <summary>
        /// Deletes a single call.
        /// </summary>
        /// <param name="userId">The unique identifier of the user whose call is deleted.</param>
        /// <param name="callId">The unique identifier of the call to delete.</param>
        [OperationContract]
        [Description("Deletes a single call of a user.")]
        [WebInvoke(
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "{userId}/calls/{callId}",
            Method = "DELETE")]
        void DeleteCall(string userId, string callId);

        /// <summary>
        /// Sets a single call viewed status and syncs the status with clients.
        /// </summary>
        /// <param name="viewed">Viewed status of a single call.</param>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="callId">The unique identifier of the call.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Sets viewed state for a single call.")]
        [WebInvoke(
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "{userId}/calls/{callId}/viewed",
            Method = "PUT")]
        bool SetCallViewed(bool viewed, string userId, string callId);

        /// <summary>
        /// Gets the quota info of a user.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <returns>User's quota info.</returns>
        [OperationContract]
        [Description("Gets quota info for a user.")]
        [WebInvoke(
          ResponseFormat = WebMessageFormat.Json,
          UriTemplate = "{userId}/quota",
          Method = "GET")]
        UserFileQuotaInfoMobile GetQuotaInfo(string userId);

        /// <summary>
        /// Gets the voice messages of a user.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <returns>User's voice messages.</returns>
        [OperationContract]
        [Description("Gets all voice messages of a user.")]
        [WebInvoke(
          ResponseFormat = WebMessageFormat.Json,
          UriTemplate = "{userId}/voicemessages",
          Method = "GET")]
        ICollection<VoiceMessageMobile> GetVoiceMessages(string userId);

        /// <summary>
        /// Deletes a voice message.
        /// </summary>
        /// <param name="userId">The unique indentifier of the user.</param>
        /// <param name="callId">The unique identifier of the voice message.</param>
        [OperationContract]
        [Description("Deletes a voice message")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/voicemessages/{callId}", Method = "DELETE")]
        void DeleteVoiceMessage(string userId, string callId);

        /// <summary>
        /// Deletes all voice messages.
        /// </summary>
        /// <param name="userId">The unique indentifier of the user.</param>
        [OperationContract]
        [Description("Deletes all voice messages")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/voicemessages", Method = "DELETE")]
        void DeleteVoiceMessages(string userId);

        /// <summary>
        /// Sets a single voice message viewed status and syncs the status with clients.
        /// </summary>
        /// <param name="viewed">Viewed status of a single voice message.</param>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="callId">The unique identifier of the voice message.</param>
        /// <returns>bool value.</returns>
        [OperationContract]
        [Description("Sets viewed state for a single call.")]
        [WebInvoke(
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "{userId}/voicemessages/{callId}/viewed",
            Method = "PUT")]
        bool SetVoiceMessageViewed(bool viewed, string userId, string callId);

        /// <summary>
        /// Downloads the voice message stream.
        /// </summary>
        /// <param name="userId">The unique indentifier of the user.</param>
        /// <param name="callId">The unique identifier of the voice message.</param>
        /// <returns>A voice message stream.</returns>
        [OperationContract]
        [Description("Downloads a voice message stream.")]
        [WebGet(
          UriTemplate = "{userId}/voicemessages/{callId}/download")]
        Stream DownloadVoiceMessage(string userId, string callId);


        /// <summary>
        /// Gets the sip register token of a user to be used by the clients to validate the registration.
        /// </summary>
        /// <param name="userId">The unique indentifier of the user.</param>
        /// <returns>Sip Register Token object.</returns>
        [OperationContract]
        [Description("Post nothing to get the a token that can be used for sip regristration")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/sipregistertoken",
            Method = "POST")]
        SipRegisterToken GetSipRegisterToken(string userId);

        /// <summary>
        /// Gets the CSTA auth token of a user to be used by the clients.
        /// </summary>
        /// <param name="userId">The unique indentifier of the user.</param>
        /// <returns>Sip Register Token object.</returns>
        [OperationContract]
        [Description("Post nothing to get the a token that can be used for sip regristration")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/uacstaauthtoken",
            Method = "POST")]
        SipRegisterToken GetCstaRegisterToken(string userId);

        /// <summary>
        /// Posts a destination for the fast dial MEM feature. Valid for one minute. 
        /// </summary>
        [OperationContract]
        [Description("Posts a destination number for the fast dial MEM feature. Numbers will expire after one minute.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/fastdialdestination",
            Method = "POST")]
        bool PostFastdialDestination(string userId, FastDialDestination destination);


        /// <summary>
        /// Assignes user add on feature. Needs admin access. For testing purposes only.
        /// </summary>
        [OperationContract]
        [Description("Assigns user add on feature. Needs admin access. For testing purposes only.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/addonfeatures/{featureId}",
            Method = "POST")]
        bool AssignAddOnFeaturesForUser(string userId, string featureId);

        /// <summary>
        /// Retains user add on feature. Needs admin access. For testing purposes only.
        /// </summary>
        [OperationContract]
        [Description("Retains user add on feature. Needs admin access. For testing purposes only.")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/addonfeatures/{featureId}",
            Method = "DELETE")]
        bool RetainAddOnFeaturesForUser(string userId, string featureId);


        /// <summary>
        /// Gets the federation config
        /// </summary>
        [OperationContract]
        [Description("Gets the federation config")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/federationconfig",
               Method = "GET")]
        FederationConfig GetFederationConfig(string userId);

 
        /// <summary>
        /// Creates Velvodex access token using current user context
        /// </summary>
        [OperationContract]
        [Description("Creates Velvodex access token using current user context")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/accesstoken",
               Method = "GET")]
        string GetVelvodexAccessToken(string userId);

        /// <summary>
        /// Gets the own roles of a user.
        /// </summary>
        /// <param name="userId">user id</param>
        /// <returns>roles</returns>
        [OperationContract]
        [Description("Gets the own roles of a user")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/roles")]
        ICollection<BuildInRoles> GetUserRoles(string userId);

        /// <summary>
        /// Get Widget Configuration of the user.
        /// </summary>
        /// <param name="userId">user id</param>
        /// <returns>Returns UTF8 encoded stream result</returns>
        [OperationContract]
        [Description("Get Widget Configuration of the user. Returns UTF8 encoded stream result.")]
        [WebInvoke(UriTemplate = "{userId}/widgetconfig", Method = "GET")]
        Stream GetWidgetConfig(string userId);

        /// <summary>
        /// Put Widget Configuration of the user.
        /// </summary>
        /// <param name="userId">user id</param>
        /// <param name="streamContent">Accepts UTF8 encoded stream.</param>
        [OperationContract]
        [Description("Puts Widget Configuration of the user. Accepts UTF8 encoded stream.")]
        [WebInvoke(UriTemplate = "{userId}/widgetconfig", Method = "POST")]
        void PostWidgetConfig(string userId, Stream streamContent);
    
        /// <summary>
        /// Gets list of Callback on Busy Requests. A callback on busy requests is handled in client.
        /// </summary>
        /// <param name="userId">the unique identifier of the user requesting the callback requests.</param>
        /// <returns>callback requests</returns>
        [OperationContract]
        [Description("Gets list of Callback on Busy Requests. A callback on busy requests is handled in client")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/callbackonbusyrequests", Method = "GET")]
        ICollection<CallbackOnBusyRequestWebDto> GetCallbackOnBusyRequests(string userId);

        /// <summary>
        /// Puts list of Callback on Busy Requests. A callback on busy requests is handled in client.
        /// </summary>
        /// <param name="userId">the unique identifier of the user requesting the callback requests.</param>
        /// <param name="parameter">callback request list.</param>
        /// <returns>callback requests</returns>
        [OperationContract]
        [Description("Gets list of Callback on Busy Requests. A callback on busy requests is handled in client")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/callbackonbusyrequests", Method = "PUT")]
        ICollection<CallbackOnBusyRequestWebDto> PutCallbackOnBusyRequests(string userId, PutCallbackOnBusyRequestsParameters parameter);

        /// <summary>
        /// Gets list list line keys.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        [OperationContract]
        [Description("Gets list line keys, listname = default | mobile | mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/linekeylist/{listName}", Method = "GET")]
        ICollection<LineKey> GetLineKeyList(string userId, string listName);

        /// <summary>
        /// Puts list of line keys.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        /// <param name="parameters">parameters of call</param>
        [OperationContract]
        [Description("Puts list of line keys, listname = default | mobile | mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/linekeylist/{listName}", Method = "PUT")]
        ICollection<LineKey> PutLineKeyList(string userId, string listName, PutLineKeyListParameters parameters);

        /// <summary>
        /// Gets list tabs.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        [OperationContract]
        [Description("Gets list tabs, listname = default")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/tablist/{listName}", Method = "GET")]
        ICollection<TabInfo> GetTabList(string userId, string listName);

        /// <summary>
        /// Puts list of tabs
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        /// <param name="parameter">parameter content</param>
        [OperationContract]
        [Description("Puts list of tabs, listname = default")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/tablist/{listName}", Method = "PUT")]
        ICollection<TabInfo> PutTabList(string userId, string listName, PutTabListParameters parameter);

        /// <summary>
        /// Gets list of phone settings.
        /// </summary>
        /// <param name="userId">identifier of user.</param>
        /// <returns>phone settings.</returns>
        [OperationContract]
        [Description("Gets list of phone settings")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/phonesettings", Method = "GET")]
        ICollection<PhoneSettingDto> GetPhoneSettings(string userId);

        /// <summary>
        /// Puts a single phone setting
        /// </summary>
        /// <param name="userId">unique identifier of user</param>
        /// <param name="phoneSetting">phone setting</param>
        /// <returns>phone setting</returns>
        [OperationContract]
        [Description("Puts single phone setting")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/phonesettings", Method = "PUT")]
        PhoneSettingDto PutPhoneSetting(string userId, PhoneSettingDto phoneSetting);

        /// <summary>
        /// Gets additional ringing sounds.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        [OperationContract]
        [Description("Gets additional ringing sounds")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/ringingsounds", Method = "GET")]
        ICollection<RingingSoundInfo> GetRingingSounds(string userId);

        /// <summary>
        /// Puts list of ringing sounds
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="parameter">additional ringing sounds – content should be handled like tab list</param>
        [OperationContract]
        [Description("Puts list of tabs")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/ringingsounds", Method = "PUT")]
        ICollection<RingingSoundInfo> PutRingingSoundList(string userId, PutRingingSoundListParameters parameter);

        /// <summary>
        /// Gets list of hot keys.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        [OperationContract]
        [Description("Gets list tabs. listname = default")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/hotkeys/{listName}", Method = "GET")]
        GetHotKeyListResult GetHotKeyList(string userId, string listName);

        /// <summary>
        /// Puts list of hot keys
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        /// <param name="parameter">hotkeyparameters</param>
        [OperationContract]
        [Description("Puts list of tabs. listname = default")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/hotkeys/{listName}", Method = "PUT")]
        GetHotKeyListResult PutHotKeyList(string userId, string listName, PutHotKeyListParameters parameter);

        /// <summary>
        /// Gets list name keys aka spped dials.
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        [OperationContract]
        [Description("Gets list name keys aka spped dials. listname = default | mobile | mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/namekeylist/{listName}", Method = "GET")]
        ICollection<NameKeyListEntryDto> GetNameKeyList(string userId, string listName);

        /// <summary>
        /// Puts list of speed dials
        /// </summary>
        /// <param name="parameters">additional parameters</param>
        [OperationContract]
        [Description("Puts list of name keys (aka. speed dials). listname = default | mobile | mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/namekeylist/{listName}", Method = "PUT")]
        ICollection<NameKeyListEntryDto> PutNameKeyList(string userId, string listName, PutNameKeyParameters parameters);

        /// <summary>
        /// Gets key value pair
        /// </summary>
        /// <param name="userId">identifier of user</param>
        /// <param name="listName">listname</param>
        [OperationContract]
        [Description("Gets key value pair. listname = Main | Mobile | Mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/keyvaluepairs/{listName}", Method = "GET")]
        ICollection<KeyValuePairInfo> GetKeyValuePairs(string userId, string listName);

        /// <summary>
        /// Puts key value pairs
        /// </summary>
        /// <param name="userId">uuid of the user</param>
        /// <param name="listName">listname</param>
        /// <param name="parameters">parameters of call</param>
        [OperationContract]
        [Description("Puts list of name keys (aka. speed dials). listname = Main | Mobile | Mac")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/keyvaluepairs/{listName}", Method = "PUT")]
        ICollection<KeyValuePairInfo> PutKeyValuePairs(string userId, string listName, PutKeyValueListParameters parameters);

        /// <summary>
        /// Gets list of assigned web extensions.
        /// </summary>
        [OperationContract]
        [Description("Gets list of assigned web extensions")]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/webextensions", Method = "GET")]
        ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments(string userId);

        /// <summary>
        /// Gets web extension content.
        /// </summary>
        [OperationContract]
        [Description("Returns a web extension content.")]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "{userId}/webextensions/{webExtensionsId}")]
        Stream GetWebExtensionContent(string userId, string webExtensionsId);
    }
}
