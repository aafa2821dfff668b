/*
 * Declares the WCF REST contract for instance-level administration. It covers inter-instance
 * events, trace file access, call detail records, licensing, federation and identity-federation
 * settings, storage configuration, trunk recordings, service accounts, persistent script variables
 * and three parameterless operations in the ests region. Each operation pairs an HTTP method with
 * a UriTemplate: template variables bind to parameters by name, and a parameter left out of the
 * template is read from the request body. The interface holds no state and imposes no call order.
 * Several routes share a path and are told apart only by HTTP method, so changing a Method or
 * UriTemplate can make routes collide or send clients to another operation.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using IpPbx.Cloud.RegistrationApi.Model.Licensing;
    using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
    using IpPbx.Configuration.Controller.Info;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Configuration.Model.Parameters;
    using IpPbx.Web.Model;
    using IpPbx.Web.Model.Events;
    using RenviLix.Server.UserSync.Parameters;

    /// <summary>
    /// The Name fixes the contract name published in metadata, so renaming the C# interface does
    /// not change what clients bind to.
    /// </summary>
    [ServiceContract(Name = "IInstanceService")]
    public interface IInstanceService
    {
        #region instance

        /// <summary>
        /// The template has no variables, so the InstanceEvent is deserialized from the POST body,
        /// and the void return gives an empty response on success.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "event")]
        [Description("Processes an instance event. Instance events will sent by other intances in a platfrom scenario. This endpoint can only be used with service credentials")]
        void PushEvent(InstanceEvent instanceEvent);

        /// <summary>
        /// Takes no parameters, so anything it cleans up has to be found from the serving
        /// instance's own state rather than from the request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "ondelete")]
        [Description("Is called from backend before instance will be removed to clean up resources device registrations at RPS. FenveDor only.")]
        void OnDeleteInstance();

        #endregion

        #region trace 

        /// <summary>
        /// searchPattern is bound from the query string; when a client omits it, the parameter
        /// arrives as null.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "tracefolder?searchPattern={searchPattern}")]
        [Description("Gets list of all trace files in current trace folder. Requires system or reseller administration access rights.")]
        ICollection<TraceFileInfo> GetTraceFolderEntries(string searchPattern);

        /// <summary>
        /// filename is a single path segment, so a name with an unencoded slash does not match this
        /// template. The Stream result is written to the response as raw bytes rather than
        /// serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "tracefile/{filename}")]
        [Description("Downloads trace file. Requires system or reseller administration access rights.")]
        System.IO.Stream GetTraceFile(string filename);

        #endregion

        #region CallDetailRecords
        /// <summary>
        /// year and month are strings because UriTemplate path variables bind only to string
        /// parameters, and the contract itself does no parsing or range check such as month 1 to
        /// 12. This route shares its path with the GET below and is selected by the DELETE method
        /// alone.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "calldetailrecords/{year}/{month}", Method = "DELETE", ResponseFormat = WebMessageFormat.Json)]
        [Description("Deletes Call detail records from internal database. All recored written in the given month will be deleted." +
            "Year: <Year>, Month: <Month> " +
            "Requires API role CallDetailsRecordRW InternalCallDetailSettingsRW.")]
        int DeleteCallDetailRecords(string year, string month);

        /// <summary>
        /// The C# defaults "csv" and "1" serve only direct callers. When the query omits
        /// responsetype or formatversion, the dispatcher passes null, so the documented defaults
        /// depend on the implementation treating null as csv and 1. No ResponseFormat is set; a
        /// Stream result is written as raw content either way.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "calldetailrecords/{year}/{month}?responsetype={responseType}&formatversion={formatVersion}")]
        [Description("Downloads call detail file with all call detail records written in the given month. " +
            "Year: <Year>, Month: <Month>, ResponseType: <csv,json> (default is csv), formatVersion: <version of the csv format> (default 1)" +
            "Keep in in mind that call details will be deleted automatically after a configurable number of days. " +
            "Requires API role CallDetailsRecordRW or InternalCallDetailSettingsRW.")]
        Stream QueryCallDetailRecords(string year, string month, string responseType="csv", string formatVersion="1");

        /// <summary>
        /// The literal since segment is what separates this GET from the year/month template above.
        /// callId stays a string path variable, and the same null-for-missing-query rule applies to
        /// responsetype and formatversion.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "calldetailrecords/since/{callId}?responsetype={responseType}&formatversion={formatVersion}")]
        [Description("Downloads call detail file with all calls that are written after given callId. " +
            "If call id does no exist, no call detail records will be downloaded. The records will not be " +
            "written in callId order. So the result may contain records with a smaller callId than the given callId." +
            "ResponseType: <csv,json> (default is csv), formatVersion: <version of the csv format> (default 1)" +
            "Keep in in mind that call details will be deleted automatically after a configurable number of days. " +
            "Requires API role CallDetailsRecordRW or InternalCallDetailSettingsRW.")]
        Stream QueryCallDetailRecordsSince(string callId, string responseType="csv", string formatVersion = "1");

        #endregion

        #region license
        /// <summary>
        /// WebGet is used here without a ResponseFormat, so this response takes the endpoint's
        /// default format instead of the JSON set on most other routes.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "license/usage")]
        [Description("Get list license usage entry. If server has no cloud licnese the list is emtpy.")]        
        ICollection<Usage> GetLicenseUsageList();

        /// <summary>
        /// updateLicense is declared as a string rather than a bool, so the accepted spellings and
        /// the handling of an absent value are left to the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "license/info?updateLicense={updateLicense}")]
        [Description("Get license info.")]
        LicenseInfoCollections GetLicenseInfo(string updateLicense);

        [OperationContract]
        [WebGet(UriTemplate = "license/alerts")]
        [Description("Get license alerts")]
        List<LicenseAlertInfo> GetLicenseAlerts();
        #endregion

        #region federation
        /// <summary>
        /// This GET and the PUT below share the path federation/config and differ only by HTTP
        /// method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "federation/config")]
        [Description("Get license alerts")]
        FederationConfig GetFederationConfig();
        /// <summary>
        /// The new config comes from the body, and useDevEnvironment comes from the dev query
        /// variable, which WCF converts to bool. The C# default true is not what the dispatcher
        /// supplies: when dev is absent, the parameter binds to false.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "federation/config?dev={useDevEnvironment}", ResponseFormat = WebMessageFormat.Json, Method="PUT")]
        [Description("Put the federation config. If now connection to license server exists. A trustworthy connection will be established. DEV SYSTEN!!!")]
        FederationConfig PutFederationConfig(FederationConfig config, bool useDevEnvironment = true);
        #endregion

        #region presence
        /// <summary>
        /// The array lets many publications travel in one POST body; an empty array is still a
        /// valid request at the contract level.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "manypresencepublications", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Allows to submit many reg-less presence publications at once. This endpoint can only be used with service credentials")]
        void PostManyPresencePublications(LocalUserPresencePublication[] publications);
        #endregion

        #region telemetry
        /// <summary>
        /// The telemetry object is the whole request body and nothing in the URI names the service,
        /// so any service identity can only come from the payload or the caller's credentials.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "service/telemetry", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("POST acutal telemetry data about a service")]
        void PostServiceTelemetry(ServiceTelemetry telemetry);
        #endregion

        #region FederationIdentity
        /// <summary>
        /// This PUT and the GET below share identityfederation/endpoint. The PUT takes the
        /// configuration from the body, while the GET selects one configuration by the type query
        /// variable.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/endpoint", ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Put identity federation endpoint configuration")]
        void PutIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config);

        /// <summary>
        /// type is an enum bound from the query string by member name, so an unrecognized name
        /// fails during parameter binding before the operation runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/endpoint?type={type}", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Get identity federation endpoint configuration")]
        FederationEndpointConfiguration GetIdentityFederationEndpointConfiguration(FederationEndpointType type);

        /// <summary>
        /// Uses the same enum query binding as above, but serves credentials from a separate path
        /// rather than inside the endpoint configuration.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/endpointcredentials?type={type}", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Get identity federation endpoint credentials")]
        CredentialsConfigurationEndpointInfo GetIdentityFederationEndpointCredentials(FederationEndpointType type);

        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/reset", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Post identity federation reset ")]
        void PostReset(ResetParameters resetParameters);

        /// <summary>
        /// Although it is named Get, this operation is a POST because its query parameters object
        /// travels in the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/sourceUsers", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Creates list of users provided by the identity provider")]
        UserListFromFederationIdProvider GetUserListFromFederationIdProvider(UserFromFederationIdProviderQueryParameters parameters);

        /// <summary>
        /// oid is a string path variable, and the operation answers with a bool rather than an
        /// empty response.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/assignment/{oid}", ResponseFormat = WebMessageFormat.Json, Method = "DELETE")]
        [Description("Creates new FederatedIdentity assigning federated identity to VelvodexWare user")]
        bool DeleteFederatedIdentity(string oid);

        /// <summary>
        /// No Method is set, and WebInvoke defaults to POST, so starting a sync is a POST to this
        /// path.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/startsync", ResponseFormat = WebMessageFormat.Json)]
        [Description("Starts a synchronization run with the federated idintity provider, id the provider supports this. (Azure AD)")]
        bool StartSyncFederatedUsers();

        /// <summary>
        /// GET and PUT share s3configuration. The PUT accepts an S3Configuration but answers with
        /// S3ConfigurationInfo, so what is read back has a different type from what is written.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "s3configuration", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Get s3 configuration")]
        S3ConfigurationInfo GetS3Configuration();

        [OperationContract]
        [WebInvoke(UriTemplate = "s3configuration", ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Put s3 configuration")]
        S3ConfigurationInfo PutS3Configuration(S3Configuration configuration);



        /// <summary>
        /// Unlike the S3 pair, this PUT and the GET below use the same
        /// FileDataLocationConfiguration type for both request and response.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "filedatalocationconfiguration", ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Put file data location configuration")]
        FileDataLocationConfiguration PutFileDataLocationConfiguration(FileDataLocationConfiguration configuration);

        [OperationContract]
        [WebInvoke(UriTemplate = "filedatalocationconfiguration", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Gets file data locatio configuration")]
        FileDataLocationConfiguration GetFileDataLocationConfiguration();


        /// <summary>
        /// A POST that only reads: the query parameters object goes in the body, and a
        /// TrunkRecordingsViewResponse comes back.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "trunkrecordings", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Gets list trunk recordings")]
        TrunkRecordingsViewResponse GetTrunkRecordingView(TrunkRecordingQueryParameters parameters);

        [OperationContract]
        [WebInvoke(UriTemplate = "trunknames", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Gets the names of all trunks")]
        ICollection<string> GetTrunkNames();

        /// <summary>
        /// The password string is read from the request body rather than the URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "service/user/password", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Gets the names of all trunks")]
        bool SetGenericServiceUserPassword(string password);


        /// <summary>
        /// Triggered by a parameterless GET and answered with a bool.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "service/housekeeping", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Start house keeping of chnage managment system")]
        bool ChangeManagementHouseKeeping();

        [OperationContract]
        [WebInvoke(UriTemplate = "identityfederation/presencesyncconfig", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Get presence sync service configuration")]
        PresenceSyncServiceConfiguration GetPresenceSyncServiceConfiguration();

        /// <summary>
        /// userId is a string path variable, and the element type is written fully qualified.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "appointments/{userId}/list", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Test Method")]
        List<IpPbx.Configuration.Controller.Model.UserAppointment> GetUserAppointments(string userId);

        [OperationContract]
        [WebInvoke(UriTemplate = "service/checkswyxrps", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Start house keeping of chnage managment system")]
        bool CheckVelvodexRps();

        [OperationContract]
        [WebInvoke(UriTemplate = "service/mailsettings", ResponseFormat = WebMessageFormat.Json, Method = "GET")]
        [Description("Gets the mail settings")]
        IpPbx.Configuration.Controller.Model.MailSettings GetMailSettings();

        /// <summary>
        /// Writing uses PUT on this path, while reading uses POST on the query sub-path below,
        /// because the query parameters object must be sent as a body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "service/persitentscriptvariable", ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Put persistent script variable")]
        PersistentScriptVariable PutPersistentScriptVariable(PersistentScriptVariable variable);

        [OperationContract]
        [WebInvoke(UriTemplate = "service/persitentscriptvariable/query", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Query a single persistent script variable")]
        PersistentScriptVariable QueryPersistentScriptVariable(PersistentScriptVariableQueryParameters variable);


        #region ests
        /// <summary>
        /// These three operations take no parameters and each answers with a bool; they share the
        /// service/ prefix with earlier routes but use distinct paths.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "service/circleprovisioningtasks", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("CircleProvTasks")]
        bool CircleProvTasks();

        [OperationContract]
        [WebInvoke(UriTemplate = "service/provisioningtask", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("AddDayOneTask, Simulates ms teams trunk creation")]
        bool PostDayOneTask();

        [OperationContract]
        [WebInvoke(UriTemplate = "service/teamstrunk", ResponseFormat = WebMessageFormat.Json, Method = "DELETE")]
        [Description("CircleProvTasks")]
        bool DeleteTeamsTrunk();
        #endregion
        #endregion
    }
}
