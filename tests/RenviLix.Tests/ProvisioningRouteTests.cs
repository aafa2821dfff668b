using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using IpPbx.Web.Model;
using RenviLix.RestServices;
using RenviLix.RestServices.Interfaces;
using RenviLix.Security;
using RenviLix.Server.FileDataLocations;
using RenviLix.WebServices;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.HTTPDigest;
using Xunit;
using DeviceMac = IpPbx.LORVENIA.Provisioning.Model.DataAnnotations.MacAddress;

namespace RenviLix.Tests
{
    /// <summary>
    /// A phone's request on the provisioning route (GET .../device/provision/{filename}.{ext}), called as WCF calls the
    /// handler: the administrator has imported and activated the Yealink vendor package of 025's build and registered the
    /// phone; the phone's digest login gives the principal the authentication manager stores in the message.
    /// </summary>
    [Collection("database")]
    public class ProvisioningRouteTests
    {
        private const string Realm = "LORVENIAProvisioning";
        private const string Package = "IpPbx.LORVENIA.Provisioning.Yealink.zip";
        private static readonly Uri BaseUri = new Uri("http://127.0.0.1:9200/ippbx/client/v1.0/device/");
        private static readonly Lazy<bool> YealinkActivated = new Lazy<bool>(() =>
        {
            Database.SignIn("admin", "admin");
            Guid fileId = new GenericFileOperationAdapter().AddFile(Package, FileScope.System, PreDefinedFileCategory.Lorvenia.ToString(), 0, 0, false, false, "", false, false, false, "", File.ReadAllBytes(Package), true);
            var facade = new CLorveniaFacadeImpl();
            facade.ImportVendorPackageFile(fileId);
            return facade.ActivateVendorPackage("Yealink", "1.0", true);
        });

        [Fact]
        public void RegisteredYealinkPhoneGetsTheFilesThePlugInBuiltFromItsSettings()
        {
            Assert.True(YealinkActivated.Value);
            int userId = Database.CreateUser("deskphone", "Desk-2024!");
            Database.SignIn("admin", "admin");
            new CLorveniaFacadeImpl().CreateUserPhone(userId, "00:15:65:c0:db:6e", "4711");
            SPrincipal phone = SLoginManager.VerifyDeviceMacAddressPin(Digest("00:15:65:c0:db:6e", "4711"));

            string boot = Request("001565c0db6e.boot", "Yealink SIP-T54W 96.87.133.2 00:15:65:c0:db:6e", phone);
            string config = Request("mac.cfg", "Yealink SIP-T54W 96.87.133.2 00:15:65:c0:db:6e", phone);

            Assert.Contains("include:config \"mac.cfg\"", boot);
            Assert.Contains("account.1.enable = 1", config);
            Assert.Contains("account.1.user_name = lv001565c0db6e", config);
            Assert.Contains("account.1.label = deskphone", config);
        }

        [Fact]
        public void UnknownMacAddressIsRefused()
        {
            Assert.True(YealinkActivated.Value);

            var login = Assert.Throws<SSecurityAccessException>(() => SLoginManager.VerifyDeviceMacAddressPin(Digest("00:15:65:00:00:01", "4711")));
            var fault = Assert.ThrowsAny<FaultException<WebApiFault>>(() => Request("001565000001.boot", "Yealink SIP-T54W 96.87.133.2 00:15:65:00:00:01", null));

            Assert.Equal(SSecurityAccessException.AccessErr.AuthenticationFailed, login.ErrorCode);
            Assert.Equal(HttpStatusCode.Forbidden, fault.Detail.HttpStatusCode);
        }

        /// <summary>The Authorization header of a phone answering the digest challenge of the route.</summary>
        private static DigestHeaderMacAddress Digest(string mac, string pin)
        {
            string Md5(string text)
            {
                using (var md5 = MD5.Create())
                    return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
            string nonce = new DigestHeaderMacAddress(Realm, DigestQop.None).Nonce;
            string response = Md5(Md5(mac + ":" + Realm + ":" + pin) + ":" + nonce + ":" + Md5("GET:" + BaseUri.AbsolutePath));
            var header = new DigestHeaderMacAddress("GET", $"Digest username=\"{mac}\", realm=\"{Realm}\", nonce=\"{nonce}\", uri=\"{BaseUri.AbsolutePath}\", response=\"{response}\"");
            DeviceMac.TryParseFromHexString(mac, out string normalized);
            header.MacAddress = normalized;
            return header;
        }

        /// <summary>
        /// The route handler in the operation context WCF gives it: the request (user agent, URI match) and the principal.
        /// Mono's UriTemplate does not match the compound segment "{filename}.{ext}", so its WCF dispatches a file name to
        /// the route without extension, which splits it off.
        /// </summary>
        private static string Request(string file, string userAgent, SPrincipal principal)
        {
            var http = new HttpRequestMessageProperty();
            http.Headers[HttpRequestHeader.UserAgent] = userAgent;
            Message request = Message.CreateMessage(MessageVersion.None, "GET");
            request.Properties[HttpRequestMessageProperty.Name] = http;
            request.Properties.Security = new SecurityMessageProperty();
            if (principal != null)
            {
                request.Properties[SWSSecurityManager.PrincipalProperty] = principal;
            }
            Thread.CurrentPrincipal = null;
            var channel = (IContextChannel)new ChannelFactory<IProvisioningService>(new WebHttpBinding(), new EndpointAddress(BaseUri)).CreateChannel();
            using (new OperationContextScope(channel))
            {
                // Mono's dispatcher hands the request message to the operation context through this setter.
                typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(OperationContext.Current, request);
                WebOperationContext.Current.IncomingRequest.UriTemplateMatch = new UriTemplate("provision/{filename}").Match(BaseUri, new Uri(BaseUri, "provision/" + file));
                using (var reader = new StreamReader(new ProvisioningService().GetProvisioningFileNoExtension(file)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
