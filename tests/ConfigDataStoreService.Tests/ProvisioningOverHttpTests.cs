using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Text.RegularExpressions;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Web.Model;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.WCFUtils;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// Registers phones through the SOAP facades of a running service, as the administrator does: uploads, imports and
    /// activates a vendor package (023/024/025's build; once per database), creates users with an internal number and
    /// their devices. README's provisioning example runs it against the service on 9094.
    /// </summary>
    public static class YealinkPhone
    {
        /// <summary>A Yealink phone for the administrator.</summary>
        public static void Register(int tcpPort, string package, string macAddress, string pin) => Register(tcpPort, package, macAddress, pin, null, null);

        /// <summary>A Yealink phone for a new user with this name and internal number.</summary>
        public static void Register(int tcpPort, string package, string macAddress, string pin, string userName, string number)
        {
            string token = Admin.LoadPackage(tcpPort, package, "Yealink");
            int userId = userName == null ? Admin.Facade(tcpPort, "CFilesFacadeImpl", token, (IFilesFacade files) => files.GetCurrentUserID())
                : Admin.CreateUser(tcpPort, token, userName, number);
            Admin.Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.CreateUserPhone(userId, macAddress, pin));
        }
    }

    /// <summary>
    /// A multi-cell DECT system of the 024 package: bases (the first is the master) with the system's PIN, and handsets
    /// given by IPEI. Both go to the device pool: a handset of a user needs the basic functionality feature in the
    /// user's feature profile, which comes with a licence. The pool's user (short name lorveniaPool) is created where
    /// the database has none.
    /// </summary>
    public static class ZenranixDect
    {
        public static void Register(int tcpPort, string package, string pin, string[] baseMacs, string[] ipeis)
        {
            string token = Admin.LoadPackage(tcpPort, package, "Zenranix");
            if (Admin.Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.GetLorveniaPoolUserId()) == 0)
            {
                Admin.CreateUser(tcpPort, token, "Device pool", null, "lorveniaPool");
            }
            Admin.Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) =>
            {
                var system = lorvenia.CreateDectSystem(new DectSystem { Name = "DECT " + baseMacs[0], Type = "BS 600 L", MasterBaseMacAddress = baseMacs[0], Pin = pin, Sari = "" });
                foreach (string mac in baseMacs)
                {
                    lorvenia.CreateLorveniaDevice(new UserLorveniaDevice { DeviceType = LorveniaDeviceType.SystemBase, MacAddress = mac, Pin = pin, PhoneID = "BS 600 L", DectSystemId = system.DectSystemId });
                }
                foreach (string ipei in ipeis)
                {
                    lorvenia.CreateLorveniaDevice(new UserLorveniaDevice { DeviceType = LorveniaDeviceType.Dect, Ipei = ipei, PhoneID = "HS 650", DectSystemId = system.DectSystemId });
                }
                return system.DectSystemId;
            });
        }

        /// <summary>
        /// A base's request for a file at the provisioning URL (e.g. http://127.0.0.1:9200/ippbx/client/v1.0/device/provision/):
        /// the bases' user agent is sent on to the mutual-TLS endpoint unless the request carries credentials, so this
        /// answers the challenge the route gives a request without user agent (digest: MAC and PIN). Gives the file's lines.
        /// </summary>
        public static string[] Fetch(string provisioningUrl, string file, string macAddress, string pin)
        {
            string Md5(string text) => string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            string url = provisioningUrl + file;
            WebResponse challenge = null;
            try
            {
                WebRequest.Create(url).GetResponse();
            }
            catch (WebException ex)
            {
                challenge = ex.Response;
            }
            var value = Regex.Matches(challenge.Headers[HttpResponseHeader.WwwAuthenticate], "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string uri = new Uri(url).AbsolutePath;
            string response = Md5($"{Md5($"{macAddress}:{value["realm"]}:{pin}")}:{value["nonce"]}:00000001:4a3b:auth:{Md5("GET:" + uri)}");

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Zenranix DECT BS 600 L/8.10.100 MAC" + macAddress;
            request.Headers[HttpRequestHeader.Authorization] = $"Digest username=\"{macAddress}\", realm=\"{value["realm"]}\", nonce=\"{value["nonce"]}\", uri=\"{uri}\", " +
                $"algorithm=MD5, response=\"{response}\", opaque=\"{value["opaque"]}\", qop=auth, nc=00000001, cnonce=\"4a3b\"";
            using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }

    /// <summary>The administrator's calls the registrations share.</summary>
    public static class Admin
    {
        /// <summary>Logs the administrator in and loads the vendor package unless it is installed; gives the access token.</summary>
        public static string LoadPackage(int tcpPort, string package, string packageId)
        {
            string token = Token(tcpPort);
            if (Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.GetInstalledVendorPackages().Any(x => x.PackageId == packageId)))
            {
                return token;
            }
            Guid fileId = Facade(tcpPort, "CFilesFacadeImpl", token, (IFilesFacade files) =>
            {
                byte[] data = File.ReadAllBytes(package);
                Guid dataId = Guid.Empty;
                files.UploadFileDataWithCategory(ref dataId, PreDefinedFileCategory.Lorvenia.ToString(), 0, data, true);
                files.AddFileExWithAlreadyUploadedFileData(Path.GetFileName(package), (int)FileScope.System, PreDefinedFileCategory.Lorvenia.ToString(), 0,
                    false, false, "", false, false, false, "", data.Length, true, dataId, out Guid id, out DateTime modified);
                return id;
            });
            Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) =>
            {
                if (!lorvenia.ImportVendorPackageFile(fileId)) throw new InvalidOperationException("The vendor package was not imported");
                return lorvenia.ActivateVendorPackage(packageId, "1.0", true) ? true : throw new InvalidOperationException("The vendor package was not activated");
            });
            return token;
        }

        /// <summary>Stores the firmware a device type is to run (update enabled).</summary>
        public static void SetFirmware(int tcpPort, string vendorId, string deviceTypeId, string version, string url)
        {
            string token = Token(tcpPort);
            Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) =>
                lorvenia.AddFirmwareDcfs(new[] { new FirmwareLorvenia { VendorId = vendorId, DeviceTypeId = deviceTypeId, FwVersion = version, FwUrl = url, UpdateEnabled = true } }));
        }

        /// <summary>The administrator's access token.</summary>
        public static string Token(int tcpPort) => Facade(tcpPort, "CLoginImpl", null, (ILogin login) => login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken);

        /// <summary>A new user of the default profiles with an internal number (or none), a short name (or none) and a phone PIN (or none).</summary>
        public static TUserEnum.TUserEntry NewUser(string name, string number = null, string shortName = null, string pin = null) => new TUserEnum.TUserEntry
        {
            m_UserID_Is_Null = true, m_Name = name, m_ShortName = shortName, m_ShortName_Is_Null = shortName == null, m_LanPhonePin = pin, m_LanPhonePin_Is_Null = pin == null,
            m_LocationID = 1, m_ProfileID = 1, m_FeatureProfileID = 1, m_AdminProfileID = 2,
            m_TMembershipEnum = new TMembershipEnum { MembershipEntries = new TMembershipEnum.TMembershipEntry[0], MembershipDeletedEntries = new TMembershipEnum.TMembershipEntry[0] },
            m_TUserEmailAddressesEnum = new TUserEmailAddressesEnum { UserEmailAddressesEntries = new TUserEmailAddressesEnum.TUserEmailAddressesEntry[0], UserEmailAddressesDeletedEntries = new TUserEmailAddressesEnum.TUserEmailAddressesEntry[0] },
            m_TInternalNumberEnum = new TInternalNumberEnum
            {
                InternalNumbersEntries = number == null ? new TInternalNumberEnum.TInternalNumberEntry[0]
                    : new[] { new TInternalNumberEnum.TInternalNumberEntry { m_InternalNumberID_Is_Null = true, m_UserID_Is_Null = true, m_GroupID_Is_Null = true, m_Number = number } },
                InternalNumbersDeletedEntries = new TInternalNumberEnum.TInternalNumberEntry[0]
            }
        };

        /// <summary>Creates the users through the user facade, with the admin client's version, as the admin client does; gives their ids.</summary>
        public static int[] CreateUsers(int tcpPort, string token, params TUserEnum.TUserEntry[] users)
        {
            return Facade(tcpPort, "CUserEnumImpl", token, (IUserEnum userEnum) =>
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientVersion", "", userEnum.GetSupportedClientVersions().Last()));
                var created = new TUserEnum { UsersEntries = users, UsersDeletedEntries = new TUserEnum.TUserEntry[0] };
                userEnum.updateEnum(ref created);
                return created.UsersEntries.Select(x => x.m_UserID).ToArray();
            });
        }

        /// <summary>A user of the default profiles with an internal number (or none) and a phone PIN (or none), created as the admin client does.</summary>
        public static int CreateUser(int tcpPort, string token, string name, string number, string shortName = null, string pin = null) =>
            CreateUsers(tcpPort, token, NewUser(name, number, shortName, pin))[0];

        /// <summary>A call on the facade with the caller's access token in the header, as the administrator client sends it.</summary>
        public static TResult Facade<T, TResult>(int tcpPort, string service, string token, Func<T, TResult> call)
        {
            T channel = new ChannelFactory<T>(Binding(), $"net.tcp://127.0.0.1:{tcpPort}/ConfigDatastore/{service}").CreateChannel();
            using ((IClientChannel)channel)
            using (new OperationContextScope((IContextChannel)channel))
            {
                if (token != null)
                {
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace, new SCustomHeaderData { AccessToken = token }));
                }
                return call(channel);
            }
        }

        /// <summary>
        /// net.tcp without transaction flow: Mono's transaction flow channel factory leaves a transaction of its own as the
        /// thread's ambient one, which the service in the same process would take into its database calls (as
        /// WCFCDSFacadeClient notes).
        /// </summary>
        public static Binding Binding()
        {
            BindingElementCollection elements = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }.CreateBindingElements();
            elements.Remove<TransactionFlowBindingElement>();
            return new CustomBinding(elements);
        }
    }

    public partial class ConfigDataStoreTests
    {
        /// <summary>A phone's request for its file on the provisioning route, answering the digest challenge with its MAC address and PIN.</summary>
        private (HttpStatusCode Status, string File) Provision(string file, string macAddress, string pin, string userAgentMac = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url("device/provision/" + file));
            request.Credentials = new NetworkCredential(macAddress.Replace(":", ""), pin);
            request.UserAgent = "Yealink SIP-T54W 96.87.133.2 " + (userAgentMac ?? macAddress);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return (response.StatusCode, reader.ReadToEnd());
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse refused)
            {
                return (refused.StatusCode, null);
            }
        }

        [Fact]
        public void TwoYealinkPhonesGetTheirOwnFilesOverHttpWithDigestAndOthersAreRefused()
        {
            YealinkPhone.Register(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Yealink.zip", "00:15:65:c0:db:6e", "4711", "Anna Berg", "201");
            YealinkPhone.Register(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Yealink.zip", "00:15:65:c0:db:6f", "4712", "Ben Carl", "202");

            var anna = Provision("mac.cfg", "00:15:65:c0:db:6e", "4711");
            var ben = Provision("mac.cfg", "00:15:65:c0:db:6f", "4712");
            var wrongPin = Provision("mac.cfg", "00:15:65:c0:db:6e", "4712");
            var unknown = Provision("mac.cfg", "00:15:65:00:00:01", "4711");
            var bensMacWithAnnasCredentials = Provision("mac.cfg", "00:15:65:c0:db:6e", "4711", "00:15:65:c0:db:6f");

            Assert.Equal(HttpStatusCode.OK, anna.Status);
            Assert.Contains("account.1.label = Anna Berg", anna.File);
            Assert.Contains("account.1.user_name = lv001565c0db6e", anna.File);
            Assert.Contains("account.1.label = Ben Carl", ben.File);
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPin.Status);
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.Status);
            Assert.Equal(HttpStatusCode.Forbidden, bensMacWithAnnasCredentials.Status);
        }

        /// <summary>Logged off by its user (digest: MAC address and PIN), a phone goes to the device pool, whose phones are unassigned.</summary>
        [Fact]
        public void PhoneLoggedOffToThePoolShowsUnassignedWithoutSipAccount()
        {
            string token = Admin.LoadPackage(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Yealink.zip", "Yealink");
            if (Admin.Facade(m_Service.TcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.GetLorveniaPoolUserId()) == 0)
            {
                Admin.CreateUser(m_Service.TcpPort, token, "Device pool", null, "lorveniaPool");
            }
            int dora = Admin.CreateUser(m_Service.TcpPort, token, "Dora Eck", "203", null, "1234");
            Admin.Facade(m_Service.TcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.CreateUserPhone(dora, "00:15:65:c0:db:71", "4713"));
            var assigned = Provision("mac.cfg", "00:15:65:c0:db:71", "4713");

            var logoff = (HttpWebRequest)WebRequest.Create(Url("device/logoff/001565c0db71"));
            logoff.Method = "POST";
            logoff.ContentLength = 0;
            logoff.Credentials = new NetworkCredential("001565c0db71", "4713");
            logoff.GetResponse().Dispose();
            var pooled = Provision("mac.cfg", "00:15:65:c0:db:71", "4713");

            Assert.Contains("account.1.label = Dora Eck", assigned.File);
            Assert.Contains("account.1.label = Unassigned", pooled.File);
            Assert.Contains("account.1.enable = 0", pooled.File);
            Assert.DoesNotContain("account.1.user_name", pooled.File);
        }

        [Fact]
        public void TemplateThePackageLacksIsNotFound()
        {
            YealinkPhone.Register(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Yealink.zip", "00:15:65:c0:db:70", "4711");

            Assert.Equal(HttpStatusCode.NotFound, Provision("favorite_setting.xml", "00:15:65:c0:db:70", "4711").Status);
        }

        [Fact]
        public void DectBasesGetBaseAndMulticellFilesWithTheHandsetsThePhonebookAndTheFirmware()
        {
            ZenranixDect.Register(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Zenranix.zip", "3333", new[] { "00:08:7B:00:00:01", "00:08:7B:00:00:02" }, new[] { "0000C0002A", "0000C0002B" });
            Admin.SetFirmware(m_Service.TcpPort, "ZenranixDECT", "BS 600 L", "8.10.100", "https://fw.example.test/d600/8663_v0810_b0100.fwu");

            var baseFile = ZenranixDect.Fetch(Url("device/provision/"), "mac_zenranix.cfg", "00087B000001", "3333");
            var multicell = ZenranixDect.Fetch(Url("device/provision/"), "multicell_zenranix.cfg", "00087B000001", "3333");

            Assert.Contains("%NETWORK_SYNC_ENABLE%:0x01", baseFile);
            Assert.Contains("%LDAP_SBASE%:\"CN=GlobalPhonebook,O=velvodex\"", multicell);
            Assert.Contains("%FP_FWU_SW_VERSION%:810", multicell);
            Assert.Equal(new[] { "%IPEI_START%:0000C0002A", "%IPEI_START%:0000C0002B" }, multicell.Where(x => x.StartsWith("%IPEI_START%")));
        }

        /// <summary>A base that can do mutual TLS, asking without credentials, is sent on to the mutual-TLS endpoint with the file's path.</summary>
        [Fact]
        public void DectBaseWithoutCredentialsIsRedirectedToTheMutualTlsEndpoint()
        {
            Admin.LoadPackage(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Zenranix.zip", "Zenranix");
            var request = (HttpWebRequest)WebRequest.Create(Url("device/provision/00087b123456.cfg"));
            request.UserAgent = "Zenranix DECT BS 600 S/8.00.100 MAC00087B123456";
            request.AllowAutoRedirect = false;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.EndsWith(":9101/ippbx/client/v1.0/device/mtls/provision/00087b123456.cfg", response.Headers[HttpResponseHeader.Location]);
            }
        }

        /// <summary>A device's logon comes without body and content type (which Mono's WebHttp can't read) and gets the digest challenge.</summary>
        [Fact]
        public void DeviceLogonWithoutCredentialsIsChallenged()
        {
            var request = (HttpWebRequest)WebRequest.Create(Url("device/logon/001565c0db6e"));
            request.Method = "POST";
            request.ContentLength = 0;

            var refused = (HttpWebResponse)Assert.Throws<WebException>(() => request.GetResponse()).Response;

            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.StartsWith("Digest realm=\"LORVENIAProvisioning\"", refused.Headers[HttpResponseHeader.WwwAuthenticate]);
        }
    }
}
