/*
 * Declares REST contracts for phone provisioning and per-device call journals.
 * IProvisioningService serves provisioning files under provision/ and, keyed by a leading deviceId
 * path segment, handles device status updates and call journal reads, viewed-state changes and
 * deletions. IProvisioningServiceDeprecated exposes the same file routes without the provision/
 * prefix. IProvisioningBase is a plain interface that fetches a file given the current web request
 * context.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Web;

    using RenviLix.Server.CallJournal;
    using RenviLix.Server.SystemPhones;

    /// <summary>
    /// Provisioning Service for LORVENIA
    /// </summary>
    [ServiceContract(Name = "IProvisioningService")]
    public interface IProvisioningService
    {
        /// <summary>
        /// Get provisioning file from server
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "provision/{filename}.{ext}")]
        [Description("Returns phone provisioning file.")]
        Stream GetProvisioningFile(string filename, string ext);

        /// <summary>
        /// Operation for the Rest Service to get Provisioning File
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "provision/{filename}")]
        [Description("Returns phone provisioning file.")]
        Stream GetProvisioningFileNoExtension(string filename);


        /// <summary>
        /// deviceId comes from the path and the status object from the PUT body; every device route
        /// below uses that same first segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{deviceId}/status")]
        [Description("Set device status")]
        void SetStatus(string deviceId, LorveniaDeviceStatus statusInfos);

        /// <summary>
        /// setAllViewed and mostRecent are query strings that the contract does not parse, and they
        /// bind as null when absent.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "{deviceId}/calls?setAllViewed={setAllViewed}&mostRecent={mostRecent}")]
        [Description("Get call journal")]
        Stream GetAllCalls(string deviceId, string setAllViewed, string mostRecent);

        /// <summary>
        /// viewed is not a template variable, so it is read from the PUT body as a bare value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{deviceId}/call/{callId}/viewed")]
        [Description("Set the viewed state of a call")]
        void SetCallViewed(string deviceId, string callId, bool viewed);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{deviceId}/calls/viewed")]
        [Description("Set the viewed state of all calls")]
        void SetAllCallsViewed(string deviceId, bool viewed);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{deviceId}/call/{callId}")]
        [Description("Deletes a single call from call journal")]
        void DeleteCall(string deviceId, string callId);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{deviceId}/calls")]
        [Description("Delete all calls of an users from call journal")]
        void DeleteCalls(string deviceId);
    }

    /// <summary>
    /// Has no ServiceContract, so it is never exposed as an endpoint. The WebOperationContext
    /// argument gives an implementation the request URI and headers and control over the outgoing
    /// response.
    /// </summary>
    public interface IProvisioningBase
    {
        Stream GetProvisioningFile(WebOperationContext webOperationContext);
    }

    /// <summary>
    /// Reuses the contract name IProvisioningService, so both interfaces present the same name in
    /// metadata. Its templates omit provision/, so file names are matched directly at the address
    /// this contract is hosted on.
    /// </summary>
    [ServiceContract(Name = "IProvisioningService")]
    public interface IProvisioningServiceDeprecated
    {
        /// <summary>
        /// Get provisioning file from server
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "{filename}.{ext}")]
        [Description("Returns phone provisioning file.")]
        Stream GetProvisioningFile(string filename, string ext);

        /// <summary>
        /// Operation for the Rest Service to get Provisioning File
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Xml, UriTemplate = "{filename}")]
        [Description("Returns phone provisioning file.")]
        Stream GetProvisioningFileNoExtension(string filename);
    }
}
