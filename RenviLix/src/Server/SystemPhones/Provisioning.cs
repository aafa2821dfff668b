/*
 * Holds one shared instance whose MEF container fills an ImportMany collection with vendor
 * provisioning builders. Device lookups by user agent, MAC address or device type id go to those
 * builders, and the first one that answers wins. At service start the vendor DLL folder is
 * cleared, stored packages are reactivated and parts are recomposed. The plain and mutual-TLS
 * provisioning URLs are then derived from the BELDANIX settings or the local address and written
 * to the global config. Those URLs and the global provisioning config are cached in static fields
 * until their reset methods clear them. Moving devices between users, including to the pool user
 * when a user is deleted, updates credentials, speed-dial keys and caches, then sends provisioning
 * notifications whose URL depends on the device type's mTLS support.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.X509Certificate.Interface;
using IpPbxCDSSharedLib.Interface;
using SWConfigDataLib.Datamanager;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Win32;
using RenviLix.ChangeManagement;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using RenviLix.Transport;
using IpPbx.Cloud.RegistrationApi.Controller;
using IpPbx.Configuration.Controller;
using RenviLix.RestServices;
using RenviLix.Security;
using IpPbx.Configuration.Controller.Model;
using RenviLix.Server.Devices;
using Microsoft.IdentityModel.Tokens;

namespace RenviLix.Server.SystemPhones
{
    public class Provisioning
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.VelvodexSwdWebServices, typeof(Provisioning));
        /// <summary>
        /// _compositionContainer reads its parts from _catalog. A folder catalog added to or
        /// removed from _catalog only changes vendorImplementations after the next ComposeParts
        /// call.
        /// </summary>
        CompositionContainer _compositionContainer;
        AggregateCatalog _catalog;

        /// <summary>
        /// Created by the static initializer, so the constructor and its first composition run
        /// once, before any static member can read _singleton.
        /// </summary>
        private static Provisioning _singleton = new Provisioning();

        /// <summary>
        /// The plain and mutual-TLS URLs differ in both path and port. CreateProvisioningUrl pairs
        /// them as follows: port 9200 with http, port 9100 with https, and port 9101 with the mtls
        /// path whatever the secure flag is.
        /// </summary>
        private const string ProvisioningUrlPath = @"/ippbx/client/v1.0/device/provision/";
        private const string ProvisioningUrlPath4mTls = @"/ippbx/client/v1.0/device/mtls/provision/";
        private const int ProvisioningUrlPort = 9200;
        private const int ProvisioningUrlSecurePort = 9100;

        private const int ProvisioningUrl4mTLSPort = 9101;

        /// <summary>
        /// Null or empty means the URL has not been read yet. GetProvisioningUrl and
        /// GetProvisioningUrl4mTls fill these fields, and ResetProvisioningUrlCache clears both.
        /// </summary>
        private static string _cachedProvisioningUrl = null;
        private static string _cachedProvisioningUrl4mTls = null;

        private Provisioning()
        {
            try
            {
                // The first composition only sees exports from this assembly. Vendor package
                // folders are added to the same aggregate later as DirectoryCatalogs.
                _catalog = new AggregateCatalog();
                _catalog.Catalogs.Add(new AssemblyCatalog(typeof(Provisioning).Assembly));
                _compositionContainer = new CompositionContainer(_catalog);
                _compositionContainer.ComposeParts(this);
            }
            catch (CompositionException compositionException)
            {
                // A composition failure is only written to the console. The instance still exists,
                // and vendorImplementations keeps whatever composition left; TraceExports reports
                // a null collection as not yet initialized.
                Console.WriteLine(compositionException.ToString());
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                // Where WCF lacks the base of the authentication managers (Mono), not all types of this
                // assembly load: its parts come from the types that do.
                _catalog = new AggregateCatalog(new TypeCatalog(typeLoadException.Types.Where(type => type != null)));
                // The fallback replaces the assembly catalog with a TypeCatalog of the loadable
                // types. Later folder catalogs are added to this replacement aggregate.
                _compositionContainer = new CompositionContainer(_catalog);
                _compositionContainer.ComposeParts(this);
            }
        }

        /// <summary>
        /// Writes every composed builder with its type name, assembly name, version and location as
        /// one trace block, or "none" when the collection is empty. It reads _singleton rather than
        /// this, so it always reports the shared instance.
        /// </summary>
        private void TraceExports()
        {
            ClassTrace.Trace("TraceExports", "()", string.Empty);
            if (_singleton?.vendorImplementations == null)
            {
                ClassTrace.Trace("Not yet initialized");
                return;
            }

            ClassTrace.Trace("Active Builder Assemblies:");
            var sb = new StringBuilder();
            if (!_singleton.vendorImplementations.Any())
            {
                sb.AppendLine("none");
            }
            foreach (IProvisioningFileBuilder vendor in _singleton.vendorImplementations)
            {
                var assemblyVersion = vendor.GetType().Assembly.GetName().Version;
                sb.AppendLine(string.Format("{0} (Assembly:{1}, {2}) Location: {3}", vendor.GetType().Name, vendor.GetType().Assembly.FullName, assemblyVersion, vendor.GetType().Assembly.Location));
            }
            STrace.WriteBlock(ClassTrace, TraceLevel.Error, sb.ToString());
        }

        /// <summary>
        /// Startup order matters here. The DLL folder is cleaned first, then activated packages are
        /// reactivated, then one recomposition runs, and only then are the URLs derived and stored.
        /// Failures are traced and not rethrown, so the service keeps running even with no builders
        /// or no URL.
        /// </summary>
        public static void OnServiceStart()
        {
            ClassTrace.Trace("OnServiceStart", "()", string.Empty);
            try
            {
                // The vendor DLL base folder is created if it is missing, and every subfolder is
                // then deleted recursively. A folder that cannot be deleted only produces a
                // warning and stays in place.
                var dirInfo = new DirectoryInfo(PackageHandler.DllBaseFolder);
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

                foreach (var vendorSubDir in new DirectoryInfo(PackageHandler.DllBaseFolder).GetDirectories())
                {
                    try
                    {
                        vendorSubDir.Delete(true);
                        ClassTrace.Trace("OnServiceStart", "Folder deleted:  {0}", vendorSubDir.FullName);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceWarning("OnServiceStart", "Deleting folder {0} failed with {1}", vendorSubDir.FullName, ex.Message);
                    }
                }

                //Startup logic: Add all active packages
                var availableProvisionings =
                    new PlatformDataAdatper().GetVendorPackages()
                        .Where(x => x.State == VendorPackageState.activated).ToList();

                // Only packages stored in the activated state are reactivated, each one by its
                // file id.
                foreach (var provisioning in availableProvisionings)
                {
                    PackageHandler.Activate("OnServiceStart", provisioning.FileID, false);
                }

                ClassTrace.Trace("Builder implementations found");

                // Composition runs after the activation loop, so builders exported by any catalogs
                // the activations added are picked up in one pass and then listed by TraceExports.
                _singleton._compositionContainer.ComposeParts(_singleton);
                _singleton.TraceExports();

                var dm = new DMGlobalConfig();
                // AutoDetectUrl defaults to 1 when it is missing. A stored value that is not an
                // int makes autoDetect null, which takes the validation branch, just as any value
                // other than 1 does.
                var autoDetect = dm.ReadGlobalConfigItem("LORVENIA", "Provisioning", "AutoDetectUrl", 1, false) as int?;
                var autoDetectedUrl = GetAutoDetectedProvisioningUrl(false);
                // Both URLs are worked out on every start, and each call rewrites
                // HttpsProvisioning, so the secure flag always matches the current BELDANIX
                // configuration before CreateProvisioningUrl reads it.
                var autoDetectedUrl4mTls = GetAutoDetectedProvisioningUrl(use_mTls: true);

                if (autoDetect == 1)
                {
                    //Configured that the url should be autodetected
                    dm.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri", autoDetectedUrl);
                    dm.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri4mTls", autoDetectedUrl4mTls);
                }
                else
                {
                    // With auto-detection off, the stored URLs are kept only if they match the URL
                    // rebuilt from their host. Otherwise they are overwritten; the detected URLs
                    // only serve as read defaults.
                    CreateAndWriteProvisioningUrl(dm, autoDetectedUrl, false);
                    CreateAndWriteProvisioningUrl(dm, autoDetectedUrl4mTls, true);
                }
            }
            catch (ReflectionTypeLoadException tex)
            {
                // A type-load failure traces each loader exception and its details, because those
                // name the individual types that failed.
                ClassTrace.TraceError("OnServiceStart", "Initializing the device connection framework failed: {0}", tex.Message);
                foreach (var ex in tex.LoaderExceptions)
                {
                    ClassTrace.TraceError("OnServiceStart", "LoaderException: " + ex.Message);
                    ClassTrace.TraceException(ex, true);
                }
            }
            catch (Exception e)
            {
                // Any other failure lands here, such as a malformed stored ProvisioningUri or a
                // failing DNS lookup. It is traced, and the remaining startup steps in this method
                // are skipped.
                ClassTrace.TraceError("OnServiceStart", "Initializing the device connection framework failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// The host always comes from the plain ProvisioningUri entry, and it is used for both the
        /// plain and the mTLS check. An empty or malformed stored value makes the Uri constructor
        /// throw UriFormatException.
        /// </summary>
        private static string ExtractHostFromProvisioningUrl(DMGlobalConfig dm)
        {
            var uriValue = dm.ReadGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri", string.Empty, true).ToString();
            var uri = new Uri(uriValue);
            return uri.Host;
        }

        /// <summary>
        /// Rebuilds the expected URL from the stored plain host, the current HttpsProvisioning flag
        /// and use_mTls. It compares that URL case-insensitively with the stored entry for the
        /// selected key and overwrites the entry if they differ. Example: a stored plain entry
        /// using http on port 9200 while HttpsProvisioning is 1 is rebuilt as https on port 9100,
        /// then replaced and warned about.
        /// </summary>
        private static void CreateAndWriteProvisioningUrl(DMGlobalConfig dm, string generatedProvisioningUrl, bool use_mTls)
        {
            string key = use_mTls ? "ProvisioningUri4mTls" : "ProvisioningUri";
            var readProvisioningUri = dm.ReadGlobalConfigItem("LORVENIA", "Provisioning", key, generatedProvisioningUrl, true).ToString();
            var compareProvisioningUrl = CreateProvisioningUrl(ExtractHostFromProvisioningUrl(dm), use_mTls);

            if (!compareProvisioningUrl.Equals(readProvisioningUri, StringComparison.InvariantCultureIgnoreCase))
            {
                string prefix = use_mTls ? "tls" : "";
                ClassTrace.TraceWarning("OnServiceStart", "Format of "+ prefix +" provisioning url is not valid -> Replace by valid provisioning url. Old url: " + readProvisioningUri + ", New url: " + compareProvisioningUrl);
                dm.WriteGlobalConfigItem("LORVENIA", "Provisioning", key, compareProvisioningUrl);
            }
        }

        /// <summary>
        /// True once composition has supplied at least one builder.
        /// </summary>
        public static bool AnyVendors()
        {
            return _singleton.vendorImplementations.Any();
        }

        /// <summary>
        /// Picks the BELDANIX server name when secure provisioning is possible. Otherwise it uses
        /// the registry IP address, or failing that the host name that DNS resolves for localhost.
        /// It has a side effect: it stores the chosen secure flag as HttpsProvisioning, and every
        /// later CreateProvisioningUrl call depends on that flag.
        /// </summary>
        public static string GetAutoDetectedProvisioningUrl(bool use_mTls)
        {
            var da = new PlatformDataAdatper();

            BeldanixConfiguration beldanixConfig = da.GetBeldanixConfiguration("IpPbxServer");
            // Secure requires a BELDANIX configuration, a certificate mode other than None and a
            // non-blank server name. A missing configuration simply gives false.
            var secure = beldanixConfig != null && beldanixConfig.TlsCertificateMode != BeldanixCertificateMode.None &&
                         !String.IsNullOrWhiteSpace(beldanixConfig.ServerName);

            string addr;
            if (secure)
            {
                addr = beldanixConfig.ServerName;
            }
            else
            {
                string device = IpAddressHelper.GetLocalIpAddressFromRegistry();
                if (!string.IsNullOrEmpty(device))
                {
                    addr = device;
                }
                else
                {
                    addr = Dns.GetHostEntry("localhost").HostName;
                }
            }

            var dm = new DMGlobalConfig();
            // This write must happen before CreateProvisioningUrl, which reads the flag back to
            // choose the scheme and port for the plain URL.
            dm.WriteGlobalConfigItem("LORVENIA", "Provisioning", "HttpsProvisioning", secure ? 1 : 0);
            return CreateProvisioningUrl(addr, use_mTls);
        }


        /// <summary>
        /// Prefers the BELDANIX FQDN when GetServerFqdn returns one and otherwise falls back to a
        /// local IPv4 address. The result can be empty when neither is found.
        /// </summary>
        internal static string GetServerAddress()
        {
            ClassTrace.TraceVerbose("GetServerAddress", "()", string.Empty);
            var fqdn = GetServerFqdn();
            if (!string.IsNullOrWhiteSpace(fqdn))
            {
                return fqdn;
            }

            return GetOwnIpAddress();
        }

        /// <summary>
        /// This check is stricter than GetAutoDetectedProvisioningUrl. Besides the configuration
        /// checks, the certificate info must report the ConfigDataStore installation as Installed.
        /// If any condition fails, the method returns an empty string instead of the server name.
        /// </summary>
        internal static string GetServerFqdn()
        {
            ClassTrace.TraceVerbose("GetServerFqdn", "()", string.Empty);
            var cfgDa = new PlatformDataAdatper();
            BeldanixCertificateInfo beldanixCertInfo = cfgDa.GetBeldanixCertificateInfo("IpPbxServer");
            BeldanixConfiguration beldanixConfig = cfgDa.GetBeldanixConfiguration("IpPbxServer");
            InstallationState instStateConfigDataStore =  InstallationState.Unknown;

            // When the key is missing, TryGetValue sets the out value to the enum's default value,
            // which replaces the Unknown set above.
            if(beldanixCertInfo?.InstallationStates != null)
                beldanixCertInfo.InstallationStates.TryGetValue("ConfigDataStore", out instStateConfigDataStore);


            var secure = instStateConfigDataStore == InstallationState.Installed && beldanixConfig != null && beldanixConfig.TlsCertificateMode != BeldanixCertificateMode.None &&
                         !String.IsNullOrWhiteSpace(beldanixConfig.ServerName);

            if (!secure)
            {
                //if BELDANIX-Certificates are not installed on WebServices machine -> BELDANIX-Url and secure provisioning are not possible
                return string.Empty;
            }

            return beldanixConfig.ServerName;
        }

        private static string GetOwnIpAddress()
        {
            ClassTrace.TraceVerbose("GetOwnIpAddress", "()", string.Empty);
            string device = IpAddressHelper.GetLocalIpAddressFromRegistry();
            //try fetching ip from registry, else determine ip from network list
            if (!string.IsNullOrEmpty(device))
            {
                ClassTrace.TraceVerbose("GetOwnIpAddress", "{0} selected as ip address (from registry)", device);
                return device;
            }

            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().Equals("127.0.0.1"))
                {
                    ClassTrace.TraceVerbose("GetOwnIpAddress", "{0} selected as ip address", ip);
                    return ip.ToString();
                }
            }

            ClassTrace.TraceError("GetOwnIpAddress", "No ip address found");
            return String.Empty;
        }

        /// <summary>
        /// A DirectoryCatalog is added only when no existing one has the same FullPath, compared
        /// ordinally and case-insensitively, so calling this twice for one folder does not
        /// duplicate its exports. With recompose false, the new parts stay unseen until a later
        /// ComposeParts.
        /// </summary>
        internal static void AddFolderCompositionContainer(string folder, bool recompose)
        {
            if (_singleton._catalog.Catalogs.OfType<DirectoryCatalog>().FirstOrDefault(x => x.FullPath.Equals(folder, StringComparison.OrdinalIgnoreCase)) == null)
            {
                _singleton._catalog.Catalogs.Add(new DirectoryCatalog(folder));
            }
            if (recompose)
            {
                _singleton._compositionContainer.ComposeParts(_singleton);
                _singleton.TraceExports();
            }
        }

        /// <summary>
        /// Removing a folder that was never added does nothing. Otherwise the catalog is dropped
        /// and, if asked, parts are recomposed so its builders disappear from
        /// vendorImplementations.
        /// </summary>
        internal static void RemoveFolderFromCompositionContainer(string folder, bool recompose)
        {
            var dirCat =
                _singleton._catalog.Catalogs.OfType<DirectoryCatalog>().FirstOrDefault(x => x.FullPath.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (dirCat == null)
                return;

            _singleton._catalog.Catalogs.Remove(dirCat);

            if (recompose)
            {
                _singleton._compositionContainer.ComposeParts(_singleton);
                _singleton.TraceExports();
            }
        }

        #region Public getter methods

        #region DeviceContext

        /// <summary>
        /// Select is lazy, so builders are asked one at a time in enumeration order and the first
        /// non-null context stops the search. Null comes back when no builder recognises the
        /// request.
        /// </summary>
        internal static DeviceContext GetVendorDeviceContext(ILog logger, string userAgent, string filename, string ext, IDictionary<string, string> parameters)
        {
            return _singleton.vendorImplementations.Select(vendorProvisioning => vendorProvisioning.GetDeviceContext(logger, userAgent, filename, ext, parameters)).FirstOrDefault(context => context != null);
        }

        #endregion

        #region GetMacAddressFromHttpUserAgentString

        /// <summary>
        /// Same first-match scan, but blank answers are skipped, and when nothing matches an empty
        /// string is returned instead of null.
        /// </summary>
        internal static string GetMacAddressFromHttpUserAgentString(ILog logger, string userAgent)
        {
            string result = _singleton.vendorImplementations.Select(vendorProvisioning => vendorProvisioning.GetMacAddressFromHttpUserAgentString(logger, userAgent)).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
            return result ?? string.Empty;
        }

        #endregion

        #region GetMacAddressFromSipUserAgentString

        /// <summary>
        /// Returns the first MAC any builder extracts. vendor is set from the VendorName of that
        /// builder's first supported device, if it lists any. When no builder matches, the result
        /// is null and vendor stays empty.
        /// </summary>
        internal static string GetMacAddressFromSipUserAgentString(string userAgent, out string vendor)
        {
            vendor = string.Empty;

            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                var vendorDeviceInfo = vendorProvisioning.GetDeviceTypeInfo();
                var mac = vendorDeviceInfo.GetMacAddressFromSipUserAgentString(userAgent);

                if (!string.IsNullOrEmpty(mac))
                {
                    var deviceInfo = vendorProvisioning.GetDeviceTypeInfo().GetSupportedDeviceInfos().FirstOrDefault();
                    if (deviceInfo != null)
                    {
                        vendor = deviceInfo.VendorName;
                    }

                    return mac;
                }
            }
            return null;
        }

        #endregion

        #region TryParseSipUipUserAgentString

        /// <summary>
        /// A builder whose parser matches but whose supported list lacks the parsed device type id
        /// does not end the search; the next builder is tried. The id comparison here is
        /// case-sensitive, unlike the one in GetVendorImpl.
        /// </summary>
        internal static bool TryParseSipUipUserAgentString(string userAgent, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId, out VendorDeviceInfo vendorDeviceInfo)
        {
            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                var deviceInfo = vendorProvisioning.GetDeviceTypeInfo();
                if (deviceInfo.TryParseSipUserAgentString(userAgent, out sipUserAgentRegExpression, out deviceTypeId))
                {
                    // ReSharper disable once ImplicitlyCapturedClosure
                    var vendorDeviceInfoLocal = deviceTypeId;
                    // Out parameters cannot be captured by a lambda, so the parsed id is copied
                    // into a local first.
                    vendorDeviceInfo = deviceInfo.GetSupportedDeviceInfos().FirstOrDefault(x => x.DeviceTypeId.Equals(vendorDeviceInfoLocal));

                    if (vendorDeviceInfo != null)
                    {
                        return true;
                    }
                }
            }
            // Reached when no builder matched, or when every match named a type id missing from
            // that builder's own list. All outputs are then reset to null.
            sipUserAgentRegExpression = null;
            deviceTypeId = null;
            vendorDeviceInfo = null;
            return false;
        }

        #endregion

        #region GetAllGenericVendorDeviceInfos

        /// <summary>
        /// Concatenates every builder's supported device list without removing duplicates. A
        /// builder that throws is traced and skipped, so the others still contribute.
        /// </summary>
        internal static ICollection<VendorDeviceInfo> GetAllGenericVendorDeviceInfos()
        {
            List<VendorDeviceInfo> composedList = new List<VendorDeviceInfo>();

            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                try
                {
                    composedList.AddRange(vendorProvisioning.GetDeviceTypeInfo().GetSupportedDeviceInfos());
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("GetAllGenericVendorDeviceInfos", "Error in vendor assembly: {0}", vendorProvisioning.GetType().Name);
                    ClassTrace.TraceException(ex, true);
                }
            }

            return composedList;
        }

        #endregion

        #region GetVendorImpl

        /// <summary>
        /// Returns the first builder whose supported devices include deviceTypeId, compared
        /// case-insensitively, together with that device's info. firmwareFileType is always Unknown
        /// on every path.
        /// </summary>
        internal static IProvisioningFileBuilder GetVendorImpl(string deviceTypeId, out FirmwareFileType firmwareFileType, out VendorDeviceInfo vendorDeviceInfo)
        {
            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                var deviceInfo = vendorProvisioning.GetDeviceTypeInfo();
                vendorDeviceInfo = deviceInfo.GetSupportedDeviceInfos().FirstOrDefault(x => x.DeviceTypeId.Equals(deviceTypeId, StringComparison.OrdinalIgnoreCase));
                firmwareFileType = FirmwareFileType.Unknown;
                if (vendorDeviceInfo != null)
                {
                    return vendorProvisioning;
                }
            }

            firmwareFileType = FirmwareFileType.Unknown;
            vendorDeviceInfo = null;
            return null;
        }

        /// <summary>
        /// The MAC is normalised by TryParseFromHexString before any builder sees it, and an
        /// unparseable value returns null at once. The first builder that claims the address wins.
        /// </summary>
        internal static IProvisioningFileBuilder GetVendorImpl(string macAddress, out bool supportsOpenVpn)
        {
            supportsOpenVpn = false;
            string hexString;
            if (!IpPbx.Configuration.Controller.Model.MacAddress.TryParseFromHexString(macAddress, out hexString))
            {
                return null;
            }

            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                var vendorDeviceInfo = vendorProvisioning.GetDeviceTypeInfo();
                // Each builder's check writes supportsOpenVpn. The reset after the loop clears any
                // value left by builders that did not match.
                if (vendorDeviceInfo.IsVendorMacAddress(hexString, out supportsOpenVpn))
                {
                    return vendorProvisioning;
                }
            }
            supportsOpenVpn = false;
            return null;
        }

        /// <summary>
        /// Helper function to look if provisioning and sipRegistration should be
        /// pushed to device via mTLS connection over port 9101
        /// </summary>
        /// <param name="deviceTypeId"></param>
        internal static bool GetUse_mTls(string deviceTypeId)
        {
            //No Mutual TLS supported in cloud server (IPCS-16609)
            if (LicenseManager.ServerType == ServerType.Cloud || string.IsNullOrEmpty(deviceTypeId))
            {
                return false;
            }

            // Gives the matched device's Supports_mTls flag. A device type id that no builder
            // lists yields false.
            FirmwareFileType firmwareFile;
            VendorDeviceInfo devInfo;
            GetVendorImpl(deviceTypeId, out firmwareFile, out devInfo);
            return devInfo?.Supports_mTls??false;
        }

        #endregion

        #region GetLorveniaProvisioningNotifyInfo

        /// <summary>
        /// A hardware id that parses as a hex MAC is replaced by its normalised form. Otherwise it
        /// is used unchanged for the cache, database and session lookups below.
        /// </summary>
        internal static LorveniaProvisioningNotifyInfo GetLorveniaProvisioningNotifyInfo(int userId, string hardwareId)
        {
            // ReSharper disable once RedundantAssignment
            string macAddess;
            if (IpPbx.Configuration.Controller.Model.MacAddress.TryParseFromHexString(hardwareId, out macAddess))
            {
                hardwareId = macAddess;
            }


            // The DeviceListManager cache is tried before the database, and a database hit is
            // stored back into the cache. A miss is not cached, so each call for an unknown id
            // reaches the database again.
            var lorveniaNotifyInfo = DeviceListManager.GetLorveniaProvisioningNotifyInfo(hardwareId);
            if (lorveniaNotifyInfo == null)
            {
                lorveniaNotifyInfo = new LorveniaDataAdapter().GetLorveniaProvisioningNotifyInfo(hardwareId);

                if (lorveniaNotifyInfo != null)
                {
                    DeviceListManager.SetLorveniaProvisioningNotifyInfo(hardwareId, lorveniaNotifyInfo);
                }
            }

            if (lorveniaNotifyInfo == null)
            {
                return null;
            }
            // The SIP call id and the Uri are set on every call, after the lookup, so they follow
            // the current session and URL even for an entry that came from the cache.
            lorveniaNotifyInfo.SipRegisterCallId = DeviceListManager.GetSipUserSessionIdByMacAddress(hardwareId);
            // GetUse_mTls is given the device type id (PhoneID) of the device with this hardware
            // id; a device that is not found yields false and the plain URL.
            lorveniaNotifyInfo.Uri = GetUse_mTls(new LorveniaDataAdapter().GetUserLorveniaDevice(hardwareId)?.PhoneID) ? GetProvisioningUrl4mTls() : GetProvisioningUrl();

            return lorveniaNotifyInfo;
        }

        /// <summary>
        /// Builds one notification per base-device entry of a DECT system, using the
        /// cache-then-database pattern with the system id as key. A null system id returns null
        /// with baseUserId 0. baseUserId ends up as the UserId of the last non-null entry. Example:
        /// entries with user ids 5, 7 and 9 give 9, and callers send every notification to that
        /// user.
        /// </summary>
        private static List<LorveniaProvisioningNotifyInfo> GetLorveniaProvisioningBaseDeviceNotifyInfos(int? dectSystemId, string hardwareId, string DeviceTypeId, out int baseUserId)
        {
            baseUserId = 0;
            if (!dectSystemId.HasValue)
            {
                return null;
            }

            var lorveniaNotifyInfos = DeviceListManager.GetLorveniaDectSystemNotifyInfos(dectSystemId.Value);
            if (lorveniaNotifyInfos == null)
            {
                lorveniaNotifyInfos = new LorveniaDataAdapter().GetLorveniaDectSystemBaseDeviceInfos(dectSystemId);

                if (lorveniaNotifyInfos != null)
                {
                    DeviceListManager.SetLorveniaDectSystemNotifyInfos(dectSystemId.Value, lorveniaNotifyInfos);
                }
            }

            if (lorveniaNotifyInfos == null)
            {
                return null;
            }
            
            var notifyInfos = new List<LorveniaProvisioningNotifyInfo>();
            foreach (var lorveniaNotifyInfo in lorveniaNotifyInfos)
            {
               if (lorveniaNotifyInfo == null)
               {
                   continue;
               }
               baseUserId = lorveniaNotifyInfo.UserId;
               // A SIP call id is looked up only for IpAddressChanged events; other events carry
               // an empty call id.
               var sipCallId = lorveniaNotifyInfo.ProvisioningEvent == ProvisioningEventType.IpAddressChanged ? DeviceListManager.GetSipUserSessionIdByMacAddress(lorveniaNotifyInfo.MacAddress) : string.Empty;
               ClassTrace.TraceVerbose("GetLorveniaProvisioningBaseDeviceNotifyInfos", string.Format("event={0}, sipUserId={1}, sipCallId={2}, url={3}  DeviceTypeId={4}", lorveniaNotifyInfo.ProvisioningEvent, lorveniaNotifyInfo.SipUserId, sipCallId, GetProvisioningUrl(hardwareId), DeviceTypeId));
               // Each entry becomes a new info object. All of them share one mTLS decision, taken
               // from the DeviceTypeId argument rather than from each entry.
               notifyInfos.Add(new LorveniaProvisioningNotifyInfo { EventType = lorveniaNotifyInfo.ProvisioningEvent, Uri = GetUse_mTls(DeviceTypeId) ? GetProvisioningUrl4mTls() : GetProvisioningUrl(), SipUserId = lorveniaNotifyInfo.SipUserId, SipRegisterCallId = sipCallId});
            }

            // An empty list from the cache or the database gives an empty result with baseUserId
            // 0, so callers send nothing.
            return notifyInfos;
        }

        #endregion

        #region GetProvisioningUrl

        /// <summary>
        /// Retrieve Provisioning URL from ConfigStore global items or from cache if already  read result.
        /// </summary>
        /// <param name="deviceId">Optional device id, appended as query parameter.</param>
        public static string GetProvisioningUrl(string deviceId = null)
        {
            // An empty database value is cached as empty, which the check above treats as unread,
            // so the database is read again on the next call.
            var provUri = _cachedProvisioningUrl;

            if (string.IsNullOrEmpty(provUri))
            {
                provUri = ReadProvisioningUriFromDatabase();
                _cachedProvisioningUrl = provUri;
            }

            if (string.IsNullOrEmpty(provUri))
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                // The id is appended as a query string without encoding. Example: deviceId "ABC"
                // returns the cached URL followed by "?deviceID=ABC".
                return provUri + "?deviceID=" + deviceId;
            }
            
            return provUri;
        }

        /// <summary>
        /// Same caching and deviceID rules as GetProvisioningUrl, but it reads the
        /// ProvisioningUri4mTls key and uses its own cache field.
        /// </summary>
        public static string GetProvisioningUrl4mTls(string deviceId = null)
        {
            var provUri = _cachedProvisioningUrl4mTls;

            if (string.IsNullOrEmpty(provUri))
            {
                provUri = ReadProvisioningUriFromDatabase(Is4mTls: true);
                _cachedProvisioningUrl4mTls = provUri;
            }

            if (string.IsNullOrEmpty(provUri))
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                return provUri + "?deviceID=" + deviceId;
            }
            
            return provUri;
        }

        /// <summary>
        /// Clears both URL caches so the next getter call rereads the global config.
        /// </summary>
        public static void ResetProvisioningUrlCache()
        {
            _cachedProvisioningUrl = null;
            _cachedProvisioningUrl4mTls = null;
        }

        private static string ReadProvisioningUriFromDatabase(bool Is4mTls = false)
        {
            var dm = new DMGlobalConfig();
            // A missing entry reads as the empty default. The warning below is then traced and an
            // empty string is returned.
            var result = dm.ReadGlobalConfigItem("LORVENIA", "Provisioning", Is4mTls ? "ProvisioningUri4mTls" : "ProvisioningUri", string.Empty,
                false).ToString();


            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            ClassTrace.TraceWarning("ProvisioningUri", "Provisioning Uri not set in global config items!");
            return string.Empty;
        }

        #endregion

        #region CreateProvisioningUrl

        /// <summary>
        /// The secure flag comes from the stored HttpsProvisioning value, not from a parameter, so
        /// the result depends on the last GetAutoDetectedProvisioningUrl call or on any other
        /// writer of that key.
        /// </summary>
        public static string CreateProvisioningUrl(string host, bool use_mTls)
        {
            ClassTrace.TraceInfo("CreateProvisioningUrl", "Create provisioning url for hostname: {0}", host);

            var dm = new DMGlobalConfig();
            // A stored value that is not a boxed int turns into null through the as cast, so it
            // counts as not secure.
            var secure = dm.ReadGlobalConfigItem("LORVENIA", "Provisioning", "HttpsProvisioning", 0, false) as int? == 1;

            UriBuilder builder;
            if (!secure)
            {
                // Four cases. Not secure and plain gives http on port 9200. Secure and plain gives
                // https on port 9100. mTLS gives https on port 9101 with the mtls path, whether
                // the flag is secure or not.
                builder = use_mTls ? new UriBuilder("https", host, ProvisioningUrl4mTLSPort, ProvisioningUrlPath4mTls)
                                   : new UriBuilder("http", host, ProvisioningUrlPort, ProvisioningUrlPath);
            }
            else
                builder = new UriBuilder("https", host, use_mTls ? ProvisioningUrl4mTLSPort : ProvisioningUrlSecurePort,
                    use_mTls? ProvisioningUrlPath4mTls : ProvisioningUrlPath);

            ClassTrace.TraceInfo("CreateProvisioningUrl", "url: {0}", builder.ToString());
            // None of these ports is the default for its scheme, so each one appears explicitly in
            // the returned string.
            return builder.ToString();
        }

        #endregion

        #region LocalizeUiUsesExtensions

        /// <summary>
        /// Replaces each key's label with its localized default whenever the function has a
        /// resource. The one exception is speed-dial keys that carry a dial number, whose labels
        /// are kept.
        /// </summary>
        public static void LocalizeKeyConfig(ICollection<LorveniaDevicePhoneKeyConfiguration> lorveniaConfig)
        {
            foreach (var keyConfig in lorveniaConfig)
            {
                var resourceKey = KeyFunctionToStringResource(keyConfig.Function);

                if (resourceKey != SStringResources.None)
                {
                    if ((keyConfig.Function != PhoneKeyFunction.SpeedDial) || (string.IsNullOrEmpty(keyConfig.DialNumber)))
                    {
                        keyConfig.Label = SResourceManager.Localize(resourceKey);
                    }
                }
            }
        }

        /// <summary>The label of a vendor plug-in's key function: busy lamp is the BLF key, the others go by name.</summary>
        public static SStringResources KeyFunctionToStringResource(DeviceKeyFunction function)
            => KeyFunctionToStringResource(function == DeviceKeyFunction.BusyLamp ? PhoneKeyFunction.BLF
                : Enum.TryParse(function.ToString(), out PhoneKeyFunction phoneKeyFunction) ? phoneKeyFunction : PhoneKeyFunction.None);

        /// <summary>
        /// Maps each function that has a built-in label to its string resource. Every other
        /// function gives None, which LocalizeKeyConfig reads as "leave the label alone".
        /// </summary>
        public static SStringResources KeyFunctionToStringResource(PhoneKeyFunction function)
        {
            switch (function)
            {
                case PhoneKeyFunction.Line:
                    return SStringResources.PhoneKeyLineLabel;

                case PhoneKeyFunction.SpeedDial:
                    return SStringResources.PhoneKeySpeedDialLabel;

                case PhoneKeyFunction.BLF:
                    return SStringResources.PhoneKeyBlfLabel;

                case PhoneKeyFunction.Park:
                    return SStringResources.PhoneKeyParkLabel;

                case PhoneKeyFunction.Intercom:
                    return SStringResources.PhoneKeyIntercomLabel;

                case PhoneKeyFunction.MulticastPaging:
                    return SStringResources.PhoneKeyMulticastPagingLabel;

                case PhoneKeyFunction.Callpickup:
                    return SStringResources.PhoneKeyCallpickupLabel;

                case PhoneKeyFunction.Directpickup:
                    return SStringResources.PhoneKeyDirectpickupLabel;

                case PhoneKeyFunction.Presence:
                    return SStringResources.PhoneKeyPresenceLabel;

                case PhoneKeyFunction.Callforward:
                    return SStringResources.PhoneKeyCallforwardLabel;

                case PhoneKeyFunction.Snom_XML:
                    return SStringResources.PhoneKeySnomXmlLabel;

                case PhoneKeyFunction.Openlistening:
                    return SStringResources.PhoneKeyOpenlisteningLabel;

                case PhoneKeyFunction.Textidle:
                    return SStringResources.PhoneKeyTextidleLabel;

                default:
                    return SStringResources.None;
            }
        }

        /// <summary>
        /// Reverses the localization before storing: the label becomes the function's enum name.
        /// For SpeedDial and Snom_XML keys this only happens when the label still equals the
        /// localized default, so custom text is kept. Example: a Line key labelled anything becomes
        /// "Line", while a SpeedDial key with custom text keeps it.
        /// </summary>
        internal static void KeyConfigLabelToEnumValue(IEnumerable<UserLorveniaPhoneKey> keyConfig)
        {
            foreach (var item in keyConfig)
            {
                var resourceLabel = SResourceManager.Localize(KeyFunctionToStringResource(item.Function));
                
                if ((item.Function != PhoneKeyFunction.SpeedDial) || (item.Label.Equals(resourceLabel)))
                {
                    if ((item.Function != PhoneKeyFunction.Snom_XML) || (item.Label.Equals(resourceLabel)))
                    {
                        item.Label = item.Function.ToString();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Fits a device's speed-dial keys to the target user's speed-dial list size. Keys whose
        /// index does not fit are turned into empty keys at the same position. Example: with 10
        /// speed dials, a key at index 3 is kept and one at index 12 is cleared. A user with no
        /// list counts as 0, which clears every speed-dial key.
        /// </summary>
        public static void UpdatePhoneSpeedDialConfiguration(LorveniaDataAdapter da, int deviceId, int targetUserId)
        {
            var targetSpeedDialCount = new UserProfileDataAdapter().GetNameKeyList(targetUserId, NameKeyListListName.@default)?.MaxNameKeyCount ?? 0;

            // Only speed-dial keys that have an index are considered. Only these rebuilt keys are
            // passed to PutLorveniaDevicePhoneKeys below.
            var keyConfigOnDevice = from x in da.GetLorveniaKeyConfiguration(deviceId) where x.Function == PhoneKeyFunction.SpeedDial && x.SpeedDialIndex.HasValue select x;

            var filteredSpeedDialPhoneKeyConfiguration = new List<UserLorveniaPhoneKey>();
            //Update SpeedDial-Index if target user has to low count of speeddials. Invalid Speeddial-Index value config values
            // will throw errors during registration (IPCS-19185, eg.:"email-address needed")
            foreach (var sptSettings in keyConfigOnDevice)
            {
                if (sptSettings.SpeedDialIndex.Value >= targetSpeedDialCount)
                {
                    // A cleared key keeps its device, key index and module, so its slot on the
                    // phone is kept but now blank.
                    filteredSpeedDialPhoneKeyConfiguration.Add(new UserLorveniaPhoneKey
                    {
                        Function = PhoneKeyFunction.None,
                        SpeedDialIndex = null,
                        Label = string.Empty,

                        DeviceId = sptSettings.DeviceID,
                        KeyIndex = sptSettings.KeyIndex,
                        KeyModule = sptSettings.KeyModule
                    });
                }
                else
                {
                    filteredSpeedDialPhoneKeyConfiguration.Add(new UserLorveniaPhoneKey
                    {
                        Function = sptSettings.Function,
                        SpeedDialIndex = sptSettings.SpeedDialIndex,
                        Label = sptSettings.Label,

                        DeviceId = sptSettings.DeviceID,
                        KeyIndex = sptSettings.KeyIndex,
                        KeyModule = sptSettings.KeyModule
                    });
                }
            }
            // The rebuilt keys are saved under the target user for this device id.
            da.PutLorveniaDevicePhoneKeys(targetUserId, deviceId, filteredSpeedDialPhoneKeyConfiguration);
        }

        #endregion
            
        #region Public api methods

        /// <summary>
        /// Moves every device of a deleted user to the pool user. Deleting the pool user itself
        /// leaves its devices where they are. An exception from one move ends the ForEach, so later
        /// devices are not moved. It is traced and not rethrown.
        /// </summary>
        public static void OnDeleteUser(int userId)
        {
            try
            {
                var lorveniaDataAdapter = new LorveniaDataAdapter();
                var devices = lorveniaDataAdapter.GetLorveniaDeviceInfos(userId).ToList();
                if (devices.Count == 0)
                {
                    return;
                }

                var adapter = new UserDataAdapter();
                var lorveniaPseudoUserId = adapter.GetUserIdByShortname("lorveniaPool");
                if (lorveniaPseudoUserId == userId)
                {
                    ClassTrace.Trace("OnDelete", "Deleting LORVENIAPool user");
                    return;
                }
                devices.ForEach(d =>
                {
                    MoveDevice(lorveniaDataAdapter, d.HardwareId, userId, lorveniaPseudoUserId);
                    ClassTrace.Trace("OnDelete", string.Format("Device {0} of type {1} moved to pool.", d.HardwareId,
                        d.LorveniaDeviceType));
                });
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("OnDelete", "Moving devices failed with:" + ex.Message);
            }
        }

        /// <summary>
        /// The pool user always accepts devices. Any other user needs every required feature
        /// enabled: basic functionality always, plus one extra phone feature when the resolved
        /// vendor implementation's type name equals the literal checked below.
        /// </summary>
        public static bool CanMoveDeviceToUser(UserLorveniaDevice device, int userId)
        {
            var adapter = new UserDataAdapter();
            var lorveniaPseudoUserId = adapter.GetUserIdByShortname("lorveniaPool");
            if (lorveniaPseudoUserId == userId)
            {
                return true;
            }

            var requiredFeaturesIds = new Dictionary<Guid, TFeature>();
            requiredFeaturesIds[FeatureListBase.SClFeatureBasicFunctionality] = new TFeature { Feature = FeatureListBase.SClFeatureBasicFunctionality };
            string message;

            IProvisioningFileBuilder vendorImpl;
            // Devices without a PhoneID are matched to a vendor by MAC address, the rest by device
            // type id. If neither finds a builder, only the basic feature is required.
            if (string.IsNullOrEmpty(device.PhoneID))
            {
                bool supportsOpenVpn;
                vendorImpl = Provisioning.GetVendorImpl(device.MacAddress, out supportsOpenVpn);
            }
            else
            {
                FirmwareFileType firmwareFileType;
                VendorDeviceInfo vendorDevice;
                vendorImpl = Provisioning.GetVendorImpl(device.PhoneID, out firmwareFileType, out vendorDevice);
            }


            if ((vendorImpl != null) && vendorImpl.GetType().Name == "YeaLinkVendor")
            {
                requiredFeaturesIds[FeatureListBase.SClFeatureVelvodexPhoneLORVENIA] = new TFeature { Feature = FeatureListBase.SClFeatureVelvodexPhoneLORVENIA };
            }

            // FillFeatureList updates the entries for this user, and the check below reads their
            // Enabled values.
            LicenseManager.FillFeatureList(userId, ref requiredFeaturesIds, out message);

            // An Enabled value that is null or false on any required feature refuses the move. The
            // feature states are traced at warning level in that case and at verbose level
            // otherwise.
            if (requiredFeaturesIds.Values.All(x => x.Enabled == true))
            {
                ClassTrace.TraceVerbose("CanMoveDeviceToUser", device.HardwareId ?? "");
                TracePhoneLicenses(TraceLevel.Verbose, requiredFeaturesIds);
                return true;
            }

            ClassTrace.TraceWarning("CanMoveDeviceToUser",
                string.Format("TargetUser {0} with vendor: {1}, has insufficient licenses! ", userId, vendorImpl?.GetType().Name));
            TracePhoneLicenses(TraceLevel.Warning, requiredFeaturesIds);

            return false;
        }

        /// <summary>
        /// Writes one line per feature with its localized name and its Enabled and Licensed values
        /// as one trace block at the given level.
        /// </summary>
        private static void TracePhoneLicenses(TraceLevel traceLevel, Dictionary<Guid, TFeature> dict)
        {
            var sb = new StringBuilder();
            foreach (var item in dict)
            {
                sb.AppendLine(string.Format("{0}: Enabled: {1}, Licensed: {2}", new Feature(item.Key).NameLocalized, item.Value.Enabled, item.Value.Licensed));
            }

            STrace.WriteBlock(ClassTrace, traceLevel, sb.ToString());
        }

        /// <summary>
        /// The source device info is read before the move, because the delete notification below
        /// needs it. The MoveLorveniaDevice call also returns the source SIP credentials, if any,
        /// so their change can be announced.
        /// </summary>
        public static bool MoveDevice(LorveniaDataAdapter da, string hardwareId, int sourceUserId, int targetUserId)
        {
            var sourceDeviceInfo = da.GetLorveniaDeviceInfo(sourceUserId, hardwareId);

            SipCredentials sourceSipCredentials;
            var movedDevice = da.MoveLorveniaDevice(sourceUserId, hardwareId, targetUserId, out sourceSipCredentials);

            // Cached SIP credentials for the hardware id are dropped, so they are not reused after
            // the owner changes.
            SipCredentialLorveniaCache.Instance.RemoveSipCredentials(movedDevice.HardwareId);

            // Consumers are told the device was deleted for the source user and created for the
            // target, in that order, using the info reread after the move.
            ChangeManager.NotifyLorveniaDeviceConfigurationChanged(sourceUserId, sourceDeviceInfo, DataModification.Deleted);
            ChangeManager.NotifyLorveniaDeviceConfigurationChanged(targetUserId, da.GetLorveniaDeviceInfo(targetUserId, hardwareId), DataModification.Created);

            // A cached login principal for the device's MAC is refreshed so it reflects the new
            // owner.
            if (!string.IsNullOrEmpty(movedDevice.MacAddress))
            {
                var principalLorvenia = SLoginManager.GetCachedPrincipal(movedDevice.MacAddress) as SLorveniaPrincipal;
                if (principalLorvenia != null)
                {
                    principalLorvenia.Refresh();
                }
            }

            if (sourceSipCredentials != null)
            {
                ChangeManager.NotifyUserSipCredentialsChanged(sourceSipCredentials.EntryID, sourceSipCredentials, DataModification.Modified);
            }

            // This false return comes after the move and all notifications above have been done.
            // It only skips the speed-dial fit, the provisioning notifications and the notify-me
            // step for standard-line devices that have no PhoneID.
            if (string.IsNullOrEmpty(movedDevice.PhoneID) && movedDevice.DeviceType == LorveniaDeviceType.StandardLineProvisioning)
            {
                return false;
            }

            var targetUser = new UserDataAdapter().GetUserInfoByUserId(targetUserId);
           
            // Speed-dial keys are fitted for real target users but left unchanged when the target
            // is the pool user.
            if (string.IsNullOrEmpty(targetUser.ShortName) || !targetUser.ShortName.Equals("lorveniaPool", StringComparison.InvariantCultureIgnoreCase))
            {
                UpdatePhoneSpeedDialConfiguration(da, movedDevice.Id, targetUserId);
            }

            if (movedDevice.DeviceType == LorveniaDeviceType.StandardLineProvisioning)
            {
                // The notify info is looked up under the source user id, but
                // GetLorveniaProvisioningNotifyInfo does not use that id; only the MAC is used.
                var lorveniaNotifyInfo = GetLorveniaProvisioningNotifyInfo(sourceUserId, movedDevice.MacAddress);
                ChangeManager.NotifyUserSystemPhoneChanged(sourceUserId, lorveniaNotifyInfo);
            }

            // For DECT systems, one notification per base-device entry is sent to baseUserId, the
            // user of the last entry. If the entries cannot be found, only an error is traced.
            if (movedDevice.DeviceType == LorveniaDeviceType.DectSystem)
            {
                int baseUserId;
                var lorveniaNotifyInfos = GetLorveniaProvisioningBaseDeviceNotifyInfos(movedDevice.DectSystemId, movedDevice.HardwareId, movedDevice.PhoneID, out baseUserId);
                if (lorveniaNotifyInfos != null)
                {
                    foreach (var lorveniaNotifyInfo in lorveniaNotifyInfos)
                    {
                        ChangeManager.NotifyUserSystemPhoneChanged(baseUserId, lorveniaNotifyInfo);
                    }
                    ClassTrace.TraceInfo("MoveDevice", string.Format("Notify count for Dect System with ID {0}: {1} ", movedDevice.DectSystemId, lorveniaNotifyInfos.Count));
                }
                else
                {
                    ClassTrace.TraceError("MoveDevice", string.Format("Impossible to get infos for Dect System with ID {0}", movedDevice.DectSystemId));
                }
            }

            //Send notifyMe event to user that will receive the LORVENIA-device (definitively for CTMs)
            DeviceListManager.SendNotifyMeOnNextNewUserDevice(targetUserId);

            // True means the move and its follow-up notifications ran.
            return true;
        }

        /// <summary>
        /// Standard-line devices get one notification for their owner. DECT systems and generic URL
        /// devices go through the base-device path. Any other type, or a null device, sends
        /// nothing.
        /// </summary>
        public static void NotifyDevice(UserLorveniaDevice device)
        {
            if (device == null)
            {
                return;                
            }

            //send Notify event to the IP phone
            if (device.DeviceType == LorveniaDeviceType.StandardLineProvisioning)
            {
                var notifyInfo = GetLorveniaProvisioningNotifyInfo(device.UserID, device.MacAddress);
                ChangeManager.NotifyUserSystemPhoneChanged(device.UserID, notifyInfo);
            }

            // Generic URL devices also use the DECT helper. If they have no DectSystemId the
            // helper returns null, and only the error trace is written.
            if (device.DeviceType == LorveniaDeviceType.DectSystem || device.DeviceType == LorveniaDeviceType.GenericUrlProvisioning)
            {
                int baseUserId;
                var lorveniaNotifyInfos = GetLorveniaProvisioningBaseDeviceNotifyInfos(device.DectSystemId, device.HardwareId, device.PhoneID, out baseUserId);
                if (lorveniaNotifyInfos != null)
                {
                    foreach (var lorveniaNotifyInfo in lorveniaNotifyInfos)
                    {
                        ChangeManager.NotifyUserSystemPhoneChanged(baseUserId, lorveniaNotifyInfo);
                    }
                    ClassTrace.TraceInfo("NotifyDevice", string.Format("Notify count for Dect System with ID {0}: {1} ", device.DectSystemId, lorveniaNotifyInfos.Count));
                }
                else
                {
                    ClassTrace.TraceError("NotifyDevice", string.Format("Impossible to get infos for Dect System with ID {0}", device.DectSystemId));
                }
            }
        }

        /// <summary>
        /// Same dispatch as the UserLorveniaDevice overload, reading the matching properties of
        /// LorveniaDeviceInfo.
        /// </summary>
        public static void NotifyDevice(LorveniaDeviceInfo device)
        {
            if (device == null)
            {
                return;
            }

            //send Notify event to the IP phone
            if (device.LorveniaDeviceType == LorveniaDeviceType.StandardLineProvisioning)
            {
                var notifyInfo = GetLorveniaProvisioningNotifyInfo(device.UserId, device.MacAddress);
                ChangeManager.NotifyUserSystemPhoneChanged(device.UserId, notifyInfo);
            }

            if (device.LorveniaDeviceType == LorveniaDeviceType.DectSystem || device.LorveniaDeviceType == LorveniaDeviceType.GenericUrlProvisioning)
            {
                int baseUserId;
                var lorveniaNotifyInfos = GetLorveniaProvisioningBaseDeviceNotifyInfos(device.DectSystemId, device.HardwareId, device.PhoneID, out baseUserId);
                if (lorveniaNotifyInfos != null)
                {
                    foreach (var lorveniaNotifyInfo in lorveniaNotifyInfos)
                    {
                        ChangeManager.NotifyUserSystemPhoneChanged(baseUserId, lorveniaNotifyInfo);
                    }
                    ClassTrace.TraceInfo("NotifyDevice", string.Format("Notify count for Dect System with ID {0}: {1} ", device.DectSystemId, lorveniaNotifyInfos.Count));
                }
                else
                {
                    ClassTrace.TraceError("NotifyDevice", string.Format("Impossible to get infos for Dect System with ID {0}", device.DectSystemId));
                }
            }
        }

        /// <summary>
        /// Does nothing when the raw MAC does not parse. If no device is found for the user and
        /// MAC, the overload called receives null and returns at once.
        /// </summary>
        public static void NotifyDevice(int userId, string rawMacAddress)
        {
            // ReSharper disable once RedundantAssignment
            string macAddess;
            if (IpPbx.Configuration.Controller.Model.MacAddress.TryParseFromHexString(rawMacAddress, out macAddess))
            {
                var device = new LorveniaDataAdapter().GetUserLorveniaDevice(userId, macAddess);
                NotifyDevice(device);
            }
        }

        #endregion

        /// <summary>
        /// Filled by each ComposeParts call on the shared instance. Every first-match lookup in
        /// this class depends on the enumeration order of this collection.
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        private IEnumerable<IProvisioningFileBuilder> vendorImplementations;

        /// <summary>
        /// Loaded from the database on first use and kept on the shared instance. A null result is
        /// not kept, so the next access queries again.
        /// </summary>
        public static GlobalProvisioningConfig GlobalProvisioningConfig
        {
            get
            {
                if (_singleton?._globalProvisioningConfig != null)
                {
                    return _singleton._globalProvisioningConfig;
                }

                var result = new LorveniaDataAdapter().GetGlobalProvisioningInfo();

                if (_singleton != null)
                {
                    _singleton._globalProvisioningConfig = result;
                }

                return result;
            }
        }

        /// <summary>
        /// Clears the cached config so the next read of GlobalProvisioningConfig reloads it.
        /// </summary>
        public static void ResetProvisioningConfig()
        {
            if (_singleton?._globalProvisioningConfig != null)
                _singleton._globalProvisioningConfig = null;
        }

        private GlobalProvisioningConfig _globalProvisioningConfig;

        /// <summary>
        /// Concatenates the device type ids that each builder reports as supporting custom
        /// parameters, without removing duplicates.
        /// </summary>
        public static IEnumerable<string> GetCustomProvisioningSupportingDeviceTypeIds()
        {
            List<string> deviceTypeIds = new List<string>();

            foreach (var vendorProvisioning in _singleton.vendorImplementations)
            {
                deviceTypeIds.AddRange(vendorProvisioning.GetCustomParamterSupportingDeviceIds());
            }

            return deviceTypeIds;
        }
    }
}
