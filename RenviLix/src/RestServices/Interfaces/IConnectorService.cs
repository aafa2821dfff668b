/*
 * Declares the WCF REST contract of the remote connector. Two GET operations stream a client
 * certificate as PFX data: one for the user named in the path and one for the administrator. Each
 * certificate is protected with the password taken from the query string. The caller's own user
 * information is returned as JSON. The certificate check returns nothing, so the client learns its
 * outcome only from whether the call succeeds or fails.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System.ComponentModel;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    using IpPbx.Configuration.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;

    /// <summary>
    /// Remote connector (ippbx/client/v1.0/connector): client certificates of users and administrators as
    /// PFX, the caller's user information and the check of a client certificate.
    /// </summary>
    [ServiceContract(Name = "IConnectorService")]
    public interface IConnectorService
    {
        /// <summary>
        /// The user id arrives as a path segment string, so converting it to a number is left to
        /// the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "clientcertificate/{userIdString}?password={pfxPassword}")]
        [Description("The remote connector client certificate of a user as PFX protected by the password.")]
        Stream GetConnectorClientCertificate(string userIdString, string pfxPassword);

        [OperationContract]
        [WebGet(UriTemplate = "admincertificate?password={pfxPassword}")]
        [Description("The remote connector client certificate of the administrator as PFX protected by the password.")]
        Stream GetConnectorAdminClientCertificate(string pfxPassword);

        [OperationContract]
        [WebGet(UriTemplate = "userinfo", ResponseFormat = WebMessageFormat.Json)]
        [Description("Information about the calling user.")]
        UserInfo GetUserInfo();

        [OperationContract]
        [WebGet(UriTemplate = "clientcertificate/{userIdString}/check?thumbprint={thumbprint}")]
        [Description("Checks that the client certificate with the thumbprint is the valid one of the user.")]
        void CheckClientCertificate(string userIdString, string thumbprint);
    }
}
