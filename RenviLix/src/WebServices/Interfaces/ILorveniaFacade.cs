using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.ServiceModel;

using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Configuration.Model.RedirectProvisioningService;
using IpPbx.LORVENIA.Provisioning.Model;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// Interface for the LORVENIA facade in the SWConfigDataWS
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface ILorveniaFacade
    {
        /// <summary>
        /// Ping is declared without a fault contract, so a server failure reaches the client as a
        /// generic fault rather than a TException.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Returns names of LORVENIA client versions that are supported by this server version. Will be null if no old clients are supported.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// The user name comes back through the out parameter, while the int result is returned
        /// separately from it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetProvisioningUrl();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetProvisioningUrl(string provisioningUrl);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetProvisioningUrlByAutoDetection();

        /// <summary>
        /// Returns the local access password that is used for the Provisioning
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetLORVENIALocalWebAccessPassword();

        /// <summary>
        /// Reset the local web access password used for the Provisioning
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ResetLORVENIALocalWebAccessPassword();

        /// <summary>
        /// Sets the config provisioning auto detect URL flag
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetAutoDetectUrlFlag(bool autoDetect);

        /// <summary>
        /// Returns the value of the auto detect provisioning URL flag
        /// true: get provisioning URL by DNS query (default)
        /// false: URL set manually
        /// Default value true
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool GetAutoDetectUrlFlag();

        /// <summary>
        /// Returns the id of the lorvenia pool user
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetLorveniaPoolUserId();

        [OperationContract]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo CreateUserPhone(int userId, string macAddress, string pin);

        /// <summary>
        /// The replace flag lets the same call either only inspect the uploaded temporary file or
        /// also swap in the firmware it describes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        LorveniaFirmwareReplacementInfo GetFirmwareInfoAndReplace(string phoneTypeId, string originalfilename, Guid tempFileId, bool replace);

        /// <summary>
        /// Optional parameters are not part of the WCF contract, so a client proxy may not see the
        /// null and empty defaults and must pass all three values.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        ICollection<LorveniaDeviceInfo> GetDeviceInfos(int? userId, LorveniaDeviceInfoFilter? filter = null, string filterValue = "");

        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool DeleteLorveniaDeviceByMacAddress(string macAddress);

        [OperationContract]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo PutLorveniaDeviceAction(int? userId, string hardwareId, LorveniaDeviceAction action);

        [OperationContract]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo UpdateLorveniaDevice(string hardwareId, UpdateLorveniaDeviceParameters parameters);

        /// <summary>
        /// The device is identified by its hardware id together with the user it currently belongs
        /// to, so the source user id must match the present owner.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void MoveLorveniaDeviceToUser(int fromUserId, string hardwareId, int toUserId);


        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetSntpServer();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetSntpServer(string sntpServer);

        [OperationContract]
        [FaultContract(typeof(TException))]
        DeviceRegistrationResponse RpsRegister(DevicesRegistrationInfo devicesRegistrationInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        DeviceRegistrationResponse RpsUpdateRegistration(DevicesRegistrationInfo devicesRegistrationInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        DeviceRegistrationResponse RpsUnregister(DevicesRegistrationInfo devicesRegistrationInfo);

        /// <summary>
        /// A single device is identified by vendor, device type and MAC address together.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        DeviceStatusResponse RpsGetDeviceRegistrationStatus(string vendorId, string deviceTypeId, string macAddress);

        /// <summary>
        /// Checks if the IPPBX can use RPS, i.e. has registered a Polycom DMS account
        /// </summary>
        /// <returns>true if RPS is enabled, false otherwise</returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool CanUseRps(); // false if not registered

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool ImportVendorPackageFile(Guid fileId);

        [OperationContract()]
        [FaultContract(typeof(TException))]
        ICollection<VendorPackage> GetInstalledVendorPackages();

        /// <summary>
        /// The same call both enables and disables a package, and a package is identified by its id
        /// and version together.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool ActivateVendorPackage(string packageId, string version, bool enabled);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteVendorPackage(string packageId, string version);

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<VendorDeviceInfo> GetAllGenericVendorDeviceInfos();

        [OperationContract]
        [FaultContract(typeof(TException))]
        IDictionary<DeviceKeyFunction, string> GetLocalizedKeyFunctions(IEnumerable<DeviceKeyFunction> deviceKeyFunctions);

        /// <summary>
        /// configuredKeyModules is passed alongside the module so that the device record can be
        /// updated with both in one call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UpdateLorveniaDeviceByUserId(int userId, string hardwareId, LorveniaKeyModule keyModule, int configuredKeyModules);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveKeyModule(int userId, string hardwareId, int keyModuleToRemove);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void AddKeyModule(int userId, string hardwareId, LorveniaKeyModule module);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<LorveniaPhoneKeyFunctionInfo> GetPhoneKeyFunctions(string culture, string phoneId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UserLorveniaPhoneKey> GetPhoneKeys(int userId, string hardwareId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        UserLorveniaPhoneKey GetPhoneKey(int userId, string hardwareId, int keyModule, int keyIndex);

        /// <summary>
        /// The whole key configuration of one device is sent as a single collection rather than one
        /// key at a time.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool PutPhoneKeyConfiguration(int userId, string hardwareId, IEnumerable<UserLorveniaPhoneKey> keyConfig);

        /// <summary>
        /// Keys are addressed by module index and key index, as in GetPhoneKey.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeletePhoneKey(int userId, string hardwareId, int moduleIndex, int keyIndex);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<LorveniaDevicePhoneKeyConfiguration> GetLorveniaDevicePhoneKeyConfigurationByMacAddress(string hardwareId);

        /// <summary>
        /// The certificate is sent as raw bytes here, but is read back as a string by
        /// GetHttpsRootCertificate.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetHttpsRootCertificate(byte[] certificate);

        /// <summary>
        /// The bool result tells whether a certificate is present, and the certificate text comes
        /// back through the out parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool GetHttpsRootCertificate(out string certificate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetFirmwareUri();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetFirmwareUri(string uri);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<FirmwareLorvenia> GetFirmwareLorveniaEntries();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool AddFirmwareDcfs(IEnumerable<FirmwareLorvenia> firmwareLorvenia);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteFirmwareLorveniaById(int id);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ResetAllLorveniaCredentials();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool NotifyAllLorveniaPhones();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool UpdateLorveniaFirmwareInfosFromFis();

        #region DectSystemResource

        /// <summary>
        /// Each DECT operation repeats EncryptAndSign, which is the same level the service contract
        /// already sets, so changing only the contract level leaves these operations at
        /// EncryptAndSign.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<DectSystem> GetDectSystems();

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        DectSystem CreateDectSystem(DectSystem dectSystem);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        DectSystem GetDectSystem(int dectSystemId);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        DectSystem PutDectSystem(DectSystem dectSystem);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        DectSystem DeleteDectSystem(int dectSystemId);

        #endregion DectSystemResource

        #region UserLorveniaDeviceResource

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo CreateLorveniaDevice(UserLorveniaDevice lorveniaDevice);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool DeleteLorveniaDevice(string hardwareId);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo GetLorveniaDeviceInfo(string hardwareId);

        /// <summary>
        /// Only one page of devices may be returned, and totalCount carries the number of all
        /// matches so the caller can page through them.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        List<LorveniaDeviceInfo> GetLorveniaDeviceInfos(UserLorveniaDeviceQueryParameters parameters, out int totalCount);

        #endregion UserLorveniaDeviceResource

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void UpdateLdapConfiguration();

        #region OpenVPN Server Handling

        /// <summary>
        /// Configures the OpenVPN server, and creates/subscribes a target for the server in the cloud if the IPPBX has registered for a partner account.
        /// </summary>
        /// <param name="host">The host for the OpenVPN server</param>
        /// <param name="port">The port for the OpenVPN server</param>
        /// <param name="protocol">The protocol for the OpenVPN server</param>
        /// <param name="certificatePem">The PEM encoded server certificate</param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool OnOpenVpnServerSetup(string host, int port, string protocol, out string certificatePem);

        /// <summary>
        /// Deletes the OpenVPN server configuration, and removes/unsubscribes the server target in the cloud if the IPPBX has registered for a partner account.
        /// </summary>
        /// <param name="deleteConfiguration">If true, deletes all server configuration files on disk</param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool OnOpenVpnServerUninstall(bool deleteConfiguration);

        /// <summary>
        /// Updates the OpenVPN server certificates, and, if the IPPBX has registered for a partner account, creates a new certificate bundle and updates the server target in the cloud
        /// </summary>
        /// <param name="revocationList">The PEM encoded certificate revocation list of the OpenVPN device certificates</param>
        /// <param name="certificatePem">The PEM encoded server certificate</param><returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        OpenVpnServerUpdateInfo OnOpenVpnServerRenewal(out string revocationList, out string certificatePem);




        /// <summary>
        /// The setup state is the return value, and the server endpoint comes back through the out
        /// parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        OpenVpnServerSetupState GetOpenVpnServerState(out EndPoint endPoint);
        #endregion

        /// <summary>
        /// Enables remode assistance for a single phone.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        EnableRemoteOnDeviceResult EnableRemote(string hardwareId, bool value);

        
        /// <summary>
        /// Returns the server address.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetServerAddress();
    }
}
