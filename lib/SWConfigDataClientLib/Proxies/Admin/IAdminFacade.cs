/*
 * Declares the admin operations a client proxy sends to the store as request-reply calls; since no
 * OperationContract sets a Name, each method's name forms its SOAP action, so renaming a method
 * stops it matching the server's operation.
 */
using System.ServiceModel;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;

namespace SWConfigDataClientLib.Proxies.Admin
{
    /// <summary>
    /// Client side of the store's admin facade contract (IAdminFacade): the operations the
    /// clients call, under the server contract's name, namespace and operation names.
    /// </summary>
    [ServiceContract(Name = "IAdminFacade", Namespace = "http://tempuri.org/")]
    public partial interface IAdminFacade
    {
        /// <summary>
        /// Sends an empty request and waits for an empty reply, so a store that cannot be reached
        /// shows up as an exception from this call.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        void SendReloadNotifyToServices();

        /// <summary>
        /// Parameter names become the element names of the request body, so WindowsIdentitiy and
        /// adminProfileName must keep the server's spelling.
        /// </summary>
        [OperationContract]
        int AddAdminUserWitProfileName(string WindowsIdentitiy, string adminProfileName);

        /// <summary>
        /// Declared void without IsOneWay, the call blocks until the store replies.
        /// </summary>
        [OperationContract]
        void CreateRootAndServerCertificateAsync(string password, bool systemManagedCertificateSecuirty);

        [OperationContract]
        BeldanixConfiguration GetBeldanixConfiguration(string name);

        [OperationContract]
        void PutBeldanixConfiguration(BeldanixConfiguration configuration);

        [OperationContract]
        void RemoveBeldanixConfiguration(string name);

        [OperationContract]
        BeldanixCertificateInfo GetBeldanixCertificateInfo(string name);

        [OperationContract]
        void PutBeldanixCertificateInfo(BeldanixCertificateInfo configuration);

        [OperationContract]
        void RemoveBeldanixCertificateInfo(string name);

        [OperationContract]
        DnsRegistration PushDnsRegistration(string configName, string ipAddress);

        [OperationContract]
        DnsRegistration GetDnsRegistration(string configName);

        [OperationContract]
        void RemoveDnsRegistration(string configName);

        [OperationContract]
        DnsRegistration PushDnsChallenge(string configName, string token);

        [OperationContract]
        void RemoveDnsChallenge(string configName);

        [OperationContract]
        ControlCenterConfigurationInfo GetControlCenterConfiguration();

        [OperationContract]
        void PutControlCenterConfiguration(ControlCenterConfiguration configuration);
    }
}
