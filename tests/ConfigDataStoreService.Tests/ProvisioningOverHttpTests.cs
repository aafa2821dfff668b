using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Web.Model;
using RenviLix.WebServices.Interfaces;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.WCFUtils;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// Registers a Yealink desk phone through the SOAP facades of a running service, as the administrator does: uploads,
    /// imports and activates the vendor package (025's build) and creates the phone for the administrator. README's
    /// provisioning example runs it against the service on 9094.
    /// </summary>
    public static class YealinkPhone
    {
        public static void Register(int tcpPort, string package, string macAddress, string pin)
        {
            string token = Facade(tcpPort, "CLoginImpl", null, (ILogin login) => login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken);
            Guid fileId = Facade(tcpPort, "CFilesFacadeImpl", token, (IFilesFacade files) =>
            {
                byte[] data = File.ReadAllBytes(package);
                Guid dataId = Guid.Empty;
                files.UploadFileDataWithCategory(ref dataId, PreDefinedFileCategory.Lorvenia.ToString(), 0, data, true);
                files.AddFileExWithAlreadyUploadedFileData(Path.GetFileName(package), (int)FileScope.System, PreDefinedFileCategory.Lorvenia.ToString(), 0,
                    false, false, "", false, false, false, "", data.Length, true, dataId, out Guid id, out DateTime modified);
                return id;
            });
            int userId = Facade(tcpPort, "CFilesFacadeImpl", token, (IFilesFacade files) => files.GetCurrentUserID());
            Facade(tcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) =>
            {
                lorvenia.ImportVendorPackageFile(fileId); // answers false also where it imported the package
                return lorvenia.ActivateVendorPackage("Yealink", "1.0", true) ? lorvenia.CreateUserPhone(userId, macAddress, pin)
                    : throw new InvalidOperationException("The vendor package was not activated");
            });
        }

        /// <summary>A call on the facade with the caller's access token in the header, as the administrator client sends it.</summary>
        internal static TResult Facade<T, TResult>(int tcpPort, string service, string token, Func<T, TResult> call)
        {
            T channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue },
                $"net.tcp://127.0.0.1:{tcpPort}/ConfigDatastore/{service}").CreateChannel();
            using (new OperationContextScope((IContextChannel)channel))
            {
                if (token != null)
                {
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace, new SCustomHeaderData { AccessToken = token }));
                }
                return call(channel);
            }
        }
    }

    public partial class ConfigDataStoreTests
    {
        private const string YealinkT54W = "Yealink SIP-T54W 96.87.133.2 ";

        /// <summary>A phone's request for its file on the provisioning route, answering the digest challenge with its MAC address and PIN.</summary>
        private (HttpStatusCode Status, string File) Provision(string file, string macAddress, string pin)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url("device/provision/" + file));
            request.Credentials = new NetworkCredential(macAddress.Replace(":", ""), pin);
            request.UserAgent = "Yealink SIP-T54W 96.87.133.2 " + macAddress;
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
        public void RegisteredYealinkPhoneGetsItsFileOverHttpWithDigestAndAnUnknownOneIsRefused()
        {
            YealinkPhone.Register(m_Service.TcpPort, "IpPbx.LORVENIA.Provisioning.Yealink.zip", "00:15:65:c0:db:6e", "4711");

            var registered = Provision("mac.cfg", "00:15:65:c0:db:6e", "4711");
            var wrongPin = Provision("mac.cfg", "00:15:65:c0:db:6e", "4712");
            var unknown = Provision("mac.cfg", "00:15:65:00:00:01", "4711");

            Assert.Equal(HttpStatusCode.OK, registered.Status);
            Assert.Contains("account.1.user_name = lv001565c0db6e", registered.File);
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPin.Status);
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.Status);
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
