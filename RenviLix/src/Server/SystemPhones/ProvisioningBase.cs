/*
 * Builds and serves the provisioning file that a phone asks for. GetProvisioningFile looks up the
 * device by the request's MAC address and checks that the authenticated caller may read it. It
 * then assembles a DeviceConfiguration from the database, loads the vendor template and has the
 * vendor builder fill it. BuildConfiguration calls itself once for each linked device of a DECT
 * system, and may create new SIP credentials as it goes. After the file is produced, any pending
 * device action is cleared, so building the configuration and storing credentials always happen
 * before the device's state is updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using System.Text;
using IpPbx.Web.Model;
using Scope = IpPbx.LORVENIA.Provisioning.Model.Scope;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.LORVENIA.Provisioning.Model;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.RestServices.Interfaces;
using RenviLix.Security;
using RenviLix.Server.FileDataLocations;

namespace RenviLix.Server.SystemPhones
{
    /// <summary>
    /// Serves one provisioning file of a phone: the vendor plug-in chosen by the request
    /// (<see cref="DeviceContext.Builder"/>, found by Provisioning.GetVendorDeviceContext among the
    /// MEF-loaded plug-ins) fills its template with the <see cref="DeviceConfiguration"/> built here
    /// from the database.
    ///
    /// The files of a device are only served to the device itself (the MAC address the request was
    /// authenticated with) or to the master base of its DECT system. The SIP password of a device is
    /// stored only as a digest hash, so the file carries a freshly generated password (stored as the
    /// device's new credentials) unless the context asks to keep the credentials; then the file gets
    /// the SIP user without a password.
    /// </summary>
    public class ProvisioningBase : IProvisioningBase
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.VelvodexSwdWebServices, typeof(ProvisioningBase));
        /// <summary>
        /// Number of characters in each generated SIP password; each character costs one random
        /// byte in NewPassword.
        /// </summary>
        private const int SipPasswordLength = 16;

        private readonly DeviceContext _deviceContext;
        /// <summary>
        /// May be null, for a request without a MAC-authenticated principal; AssertMayRead then
        /// answers 401 for any known device.
        /// </summary>
        private readonly SLorveniaPrincipalMacAddress _principal;
        private readonly LorveniaDataAdapter _lorveniaDataAdapter = new LorveniaDataAdapter();

        public ProvisioningBase(DeviceContext deviceContext, SLorveniaPrincipalMacAddress principal)
        {
            // The context is required; the principal is not checked here, because AssertMayRead
            // handles a missing one.
            _deviceContext = deviceContext ?? throw new ArgumentNullException(nameof(deviceContext));
            _principal = principal;
        }

        public Stream GetProvisioningFile(WebOperationContext webOperationContext)
        {
            var context = _deviceContext;
            // With no MAC in the context there is nothing to look up, so device stays null and
            // only the global parts are built.
            UserLorveniaDevice device = string.IsNullOrEmpty(context.MacAddress) ? null : _lorveniaDataAdapter.GetUserLorveniaDevice(context.MacAddress);

            // Only a device-scoped request needs a configured device; other scopes go on with
            // device null and get the global configuration alone.
            if (context.Scope == Scope.Device && device == null)
            {
                throw Fault(HttpStatusCode.NotFound, "Device not configured: " + context.MacAddress);
            }
            // Authorization runs only when a device was found, so a request that resolves no
            // device skips the MAC check.
            if (device != null)
            {
                AssertMayRead(device);
            }

            // true lets this top-level build add the DECT system's linked devices; the nested
            // builds pass false, so the recursion stops after one level.
            var configuration = BuildConfiguration(context, device, true);

            // The templates of the vendor packages are stored as system files of category Style when a package is activated.
            string template;
            try
            {
                // No template name gives an empty template, and the builder still runs on an empty
                // reader.
                template = string.IsNullOrEmpty(context.TemplateFileName) ? string.Empty
                    : DMFiles.GetFileContents(new GenericFileOperationAdapter().GetFileData(context.TemplateFileName, FileScope.System, PreDefinedFileCategory.Style));
            }
            catch (SArgumentException ex)
            {
                // A template file that cannot be found surfaces as SArgumentException and is
                // turned into 404 rather than a server error.
                throw Fault(HttpStatusCode.NotFound, ex.Message);
            }

            Stream result;
            // The template text is handed to the plug-in as a UTF-8 reader; disposing the reader
            // also disposes its memory stream after the builder returns.
            using (var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(template))))
            {
                result = context.Builder.GetProvisioning(reader, configuration, context);
            }
            // A null from the plug-in is reported as 404 naming the MAC, not as an empty 200
            // response.
            if (result == null)
            {
                throw Fault(HttpStatusCode.NotFound, "The vendor plug-in gave no content for " + context.MacAddress);
            }

            // The content type is set only when there is a WCF context and the vendor declares
            // one; otherwise the response keeps its default.
            if (webOperationContext != null && !string.IsNullOrEmpty(context.WebContentType))
            {
                webOperationContext.OutgoingResponse.ContentType = context.WebContentType;
            }

            // The plug-in's stream is copied into a fresh MemoryStream, so the returned stream is
            // seekable and independent of whatever the plug-in returned.
            var copy = new MemoryStream();
            // A non-seekable result is copied from its current position.
            if (result.CanSeek)
            {
                result.Position = 0;
            }
            result.CopyTo(copy);
            copy.Position = 0;
            try
            {
                // The dump reads its own copy of the bytes, so the returned stream stays at
                // position 0. A failing dump only logs a warning and never blocks the response.
                new VendorLogger(ClassTrace).Trace(new MemoryStream(copy.ToArray()), context);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(GetProvisioningFile), "Provisioning dump failed: {0}", ex.Message);
            }

            // The pending action is cleared only after the file was produced, and only when the
            // context asks for it.
            if (context.UpdateDevice && device != null)
            {
                OnDeviceProvisioned(device);
            }
            return copy;
        }

        /// <summary>The device itself, or the master base of the device's DECT system.</summary>
        private void AssertMayRead(UserLorveniaDevice device)
        {
            // A known device is never served anonymously.
            if (_principal == null)
            {
                throw Fault(HttpStatusCode.Unauthorized, "Not authorized");
            }
            if (SameMac(_principal.MacAddress, device.MacAddress))
            {
                return;
            }
            // Not the device itself: the DECT system's master base may still read the file of any
            // member device.
            if (device.DectSystemId.HasValue)
            {
                var dectSystem = _lorveniaDataAdapter.GetDectSystem(device.DectSystemId.Value);
                if (dectSystem != null && SameMac(dectSystem.MasterBaseMacAddress, _principal.MacAddress))
                {
                    return;
                }
            }
            // The mismatch of both MACs is traced before the request is refused with 403.
            ClassTrace.TraceWarning(nameof(AssertMayRead), "{0} asked for the file of {1}", _principal.MacAddress, device.MacAddress);
            throw Fault(HttpStatusCode.Forbidden, "The requesting device may not read this file");
        }

        private static bool SameMac(string a, string b)
        {
            // Keeps only hex digits and upper-cases them, so "00-1a-2b-3c-4d-5e" and
            // "001A2B3C4D5E" both become "001A2B3C4D5E".
            string Normalize(string mac) => new string((mac ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            // A null or empty MAC on either side never matches, even against another empty one.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && Normalize(a) == Normalize(b);
        }

        private static WebFaultException<WebApiFault> Fault(HttpStatusCode code, string message)
        {
            // The HTTP status of the thrown exception is taken from the fault object that was
            // built from code.
            var fault = RenviLix.WebServices.WCFUtils.SDiagnostics.CreateWebApiFault(code, message);
            return new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
        }

        #region configuration

        private DeviceConfiguration BuildConfiguration(DeviceContext context, UserLorveniaDevice device, bool withLinkedDevices)
        {
            // The phones get the LDAP phonebook settings, including the administrator credentials,
            // in their configuration.
            var ldap = RenviLix.WebServices.CAdminFacadeImpl.ReadLdapConfigurationInfo();
            var config = new DeviceConfiguration
            {
                GlobalConfiguration = new GlobalConfiguration
                {
                    ServerAddress = Provisioning.GetServerAddress(),
                    TransportMode = context.Supports_mTls ? "TLS" : "UDP",
                },
                AutoProvisioning = new AutoProvisioningConfiguration
                {
                    ProvisioningUrl = context.Supports_mTls ? Provisioning.GetProvisioningUrl4mTls(device?.HardwareId) : Provisioning.GetProvisioningUrl(device?.HardwareId),
                },
                // The phones read the global phonebook; the firmware of the device types whose update is enabled.
                LdapConfiguration = new LdapConfiguration { LdapServerAddress = ldap.Host, LdapPort = ldap.Port, LdapBaseDn = ldap.PhonebookDn, LdapUsername = ldap.AdministratorDn, LdapPassword = ldap.AdministratorPassword },
                FirmwareConfigurations = _lorveniaDataAdapter.GetFirmwareDcfs().Where(x => x.UpdateEnabled)
                    .Select(x => new FirmwareConfiguration { DeviceTypeId = x.DeviceTypeId, DeviceTargetFirmwareVersion = x.FwVersion, DeviceFirmwareDownloadUrl = x.FwUrl }).ToList(),
                LocalWebAccessPassword = ReadLocalWebAccessPassword(),
                LanguageAndCultureConfiguration = new LanguageAndCultureConfiguration
                {
                    Language = LanguageOf(CultureInfo.CurrentUICulture),
                    Region = RegionOf(CultureInfo.CurrentCulture),
                },
                LabelConfiguration = new LabelConfiguration { LabelUnassigned = "Unassigned" },
                SipConfiguration = new SipConfiguration { UseAsSystemPhone = true },
            };

            // Without a device the configuration holds only the global parts: server, provisioning
            // URL, LDAP, firmware, language and labels.
            if (device == null)
            {
                return config;
            }

            // A device of the pool (user lorveniaPool) is unassigned: no user's name and no SIP account.
            string userName = device.UserID == new UserDataAdapter().GetUserIdByShortname("lorveniaPool") ? string.Empty : SafeUserName(device.UserID);
            // An empty device name falls back to the user's name, which is itself empty for a pool
            // device.
            config.DeviceInfo = new DeviceInfoConfiguration
            {
                DectSystemId = device.DectSystemId,
                Mac = device.MacAddress,
                Ipei = DecimalIpei(device.Ipei),
                FriendlyName = string.IsNullOrEmpty(device.Name) ? userName : device.Name,
            };
            // Logged in needs a positive user ID and a resolvable name, so pool devices and users
            // whose name lookup fails get no SIP account.
            config.UserConfiguration = new UserConfiguration
            {
                LoggedIn = device.UserID > 0 && !string.IsNullOrEmpty(userName),
                DisplayName = userName,
            };
            if (device.DectSystemId.HasValue)
            {
                // The master base MAC stays null when the DECT system no longer exists.
                config.AutoProvisioning.MasterBaseMacAddress = _lorveniaDataAdapter.GetDectSystem(device.DectSystemId.Value)?.MasterBaseMacAddress;
            }
            // Only a logged-in device gets credentials, and only then can a new password be
            // generated and stored.
            config.SipCredentials = config.UserConfiguration.LoggedIn ? GetSipCredentials(context, device) : null;
            // A null key list from the adapter counts as no keys.
            foreach (var key in _lorveniaDataAdapter.GetLorveniaDevicePhoneKeys(device.UserID, device.Id) ?? new List<UserLorveniaPhoneKey>())
            {
                config.KeyConfigurations.Add(ToKeyConfiguration(key));
            }

            // Linked devices are added only on the top-level build, only for DECT members, and
            // only when the vendor named classes to include.
            if (withLinkedDevices && device.DectSystemId.HasValue && context.LinkedDeviceClasses != null && context.LinkedDeviceClasses.Count > 0)
            {
                AddLinkedDevices(context, device, config);
            }
            return config;
        }

        /// <summary>The other devices of the DECT system (bases, handsets) the vendor asks for.</summary>
        private void AddLinkedDevices(DeviceContext context, UserLorveniaDevice device, DeviceConfiguration config)
        {
            // LorveniaDeviceType.All fetches every member of the system; the vendor's
            // GetLinkedDeviceContext decides which of them it wants.
            var linked = _lorveniaDataAdapter.GetLorveniaDeviceInfos(device.DectSystemId.Value, LorveniaDeviceType.All) ?? new List<LorveniaDeviceInfo>();
            foreach (var info in linked)
            {
                // An entry with the requesting device's MAC and no IPEI is the device itself and
                // is skipped; a handset with an IPEI behind the same MAC is kept.
                if (SameMac(info.MacAddress, device.MacAddress) && string.IsNullOrEmpty(info.Ipei))
                {
                    continue;
                }
                // A null context means the vendor does not want this member.
                var linkedContext = context.Builder.GetLinkedDeviceContext(context, info.Ipei, info.MacAddress, info.DeviceTypeId, info.CurrentFirmwareVersion);
                if (linkedContext == null)
                {
                    continue;
                }
                // A member without a MAC is looked up by its IPEI instead.
                var linkedDevice = _lorveniaDataAdapter.GetUserLorveniaDevice(string.IsNullOrEmpty(info.MacAddress) ? info.Ipei : info.MacAddress);
                if (linkedDevice != null)
                {
                    // Each linked build may create credentials for that member too, because
                    // GetSipCredentials runs for every logged-in device.
                    config.LinkedDeviceConfigurations.Add(BuildConfiguration(linkedContext, linkedDevice, false));
                }
            }
        }

        private static KeyConfiguration ToKeyConfiguration(UserLorveniaPhoneKey key)
        {
            // Functions are matched by their enum names, because the two enums are different
            // types.
            bool isInternal = key.Function.ToString() == "InternalNumber";
            DeviceKeyFunction function;
            // An internal-number key becomes a busy lamp key carrying the number.
            if (isInternal)
            {
                function = DeviceKeyFunction.BusyLamp;
            }
            else if (!Enum.TryParse(key.Function.ToString(), out function))
            {
                // A function name missing from DeviceKeyFunction falls back to UserDefined instead
                // of failing the build.
                function = DeviceKeyFunction.UserDefined;
            }
            return new KeyConfiguration
            {
                KeyModule = key.KeyModule,
                KeyIndex = key.KeyIndex,
                Function = function,
                Number = key.InternalNumber,
                Label = key.Label,
                IsInternalNumber = isInternal,
            };
        }

        /// <summary>
        /// The SIP account of the device: kept as is when the context asks for it and one exists,
        /// otherwise (re)created with a new random password.
        /// </summary>
        private SipCredentialsConfiguration GetSipCredentials(DeviceContext context, UserLorveniaDevice device)
        {
            var adapter = new UserDataAdapter();
            string deviceId = device.HardwareId;
            // Credentials are keyed by user, device type and hardware ID, so the same device under
            // another user gets its own entry.
            var existing = adapter.GetSipCredentials(device.UserID, DeviceConfigType.LorveniaPhone, deviceId);
            // Credentials are kept only when an entry with a SIP user exists and the vendor asks
            // to keep them; the file then has no password, because only a hash is stored.
            if (existing != null && !string.IsNullOrEmpty(existing.SIPUserID) && context.KeepCredentials)
            {
                return new SipCredentialsConfiguration { SipUserId = existing.SIPUserID };
            }

            // The realm feeds the digest hash; with no global config it is empty, and the hash is
            // built with an empty realm.
            string realm = Provisioning.GlobalProvisioningConfig?.DefaultSipRealm ?? string.Empty;
            string sipUserId = existing?.SIPUserID;
            if (string.IsNullOrEmpty(sipUserId))
            {
                // A new SIP user ID comes from the hardware ID's letters and digits in lower case,
                // e.g. "00:1A:2B" gives "lv001a2b". An existing ID is reused.
                sipUserId = "lv" + new string(deviceId.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            }
            // A new password is generated on every build that does not keep credentials, so each
            // fetch of the file rotates the device's password.
            string password = NewPassword();
            var credentials = new SipCredentials
            {
                UserID = device.UserID,
                DeviceConfigType = DeviceConfigType.LorveniaPhone,
                DeviceID = deviceId,
                SIPUserID = sipUserId,
                SIPUserName = sipUserId,
                SipPasswordHash = PasswordHasher.Md5HashPassword(sipUserId, realm, password),
            };
            // Listeners are notified only when the store reports success, as Created for a new
            // entry or Modified for an existing one.
            if (adapter.PutSipCredentials(credentials))
            {
                ChangeManager.NotifyUserSipCredentialsChanged(credentials.EntryID, credentials, existing == null ? DataModification.Created : DataModification.Modified);
            }
            // The plain password leaves the server only in this file; the database keeps just the
            // hash.
            return new SipCredentialsConfiguration { SipUserId = sipUserId, SipPassword = password };
        }

        private static string NewPassword()
        {
            // The 56 characters leave out easily confused ones such as l, o, I, O, 0 and 1.
            const string alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[SipPasswordLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Each random byte picks alphabet[b % 56], e.g. byte 200 gives index 32, which is 'J'.
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }

        /// <summary>
        /// The IPEI in the 13-digit decimal form the plug-ins read: the stored ten hex digits are a leading 0,
        /// the manufacturer code (4 hex digits, written as 5 decimal digits) and the serial number (5 hex
        /// digits, written as 8). For example "0000C0002A" gives "0001200000042".
        /// </summary>
        private static string DecimalIpei(string ipei)
        {
            // A value that is not recognized as an IPEI is passed on unchanged.
            return IpeiAttribute.TryGetIpeiFromHardwareId(ipei, out var hex)
                ? Convert.ToInt32(hex.Substring(1, 4), 16).ToString("D5") + Convert.ToInt32(hex.Substring(5), 16).ToString("D8")
                : ipei;
        }

        private static string SafeUserName(int userId)
        {
            // Non-positive IDs have no user, so the database is not queried.
            if (userId <= 0)
            {
                return string.Empty;
            }
            try
            {
                // A lookup failure is only logged, so a broken user record still yields a file;
                // the device then counts as not logged in.
                return new UserDataAdapter().GetUserName(userId) ?? string.Empty;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(SafeUserName), "User {0}: {1}", userId, ex.Message);
                return string.Empty;
            }
        }

        private static string ReadLocalWebAccessPassword()
        {
            try
            {
                // The setting is stored DES-encrypted as bytes. A missing or non-byte value, like
                // a decryption error, gives an empty password.
                if (new DMGlobalConfig().ReadGlobalConfigItem("LORVENIA", "System", "LocalWebAccessPassword", null) is byte[] encrypted)
                {
                    return new SCrypt().DecryptDES(encrypted);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(ReadLocalWebAccessPassword), "{0}", ex.Message);
            }
            return string.Empty;
        }

        private static ProvisioningLanguage LanguageOf(CultureInfo culture)
        {
            // Only the four listed languages are mapped; every other UI language gets English.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "de": return ProvisioningLanguage.German;
                case "fr": return ProvisioningLanguage.French;
                case "it": return ProvisioningLanguage.Italian;
                case "nl": return ProvisioningLanguage.Dutch;
                default: return ProvisioningLanguage.English;
            }
        }

        private static RegionInfo RegionOf(CultureInfo culture)
        {
            try
            {
                // Neutral and invariant cultures have no region, so they use "US", as does any
                // culture whose name RegionInfo rejects.
                return culture.IsNeutralCulture || culture.LCID == CultureInfo.InvariantCulture.LCID ? new RegionInfo("US") : new RegionInfo(culture.Name);
            }
            catch (ArgumentException)
            {
                return new RegionInfo("US");
            }
        }

        #endregion

        /// <summary>The device fetched its file: a pending action (re-provisioning) is done.</summary>
        private void OnDeviceProvisioned(UserLorveniaDevice device)
        {
            try
            {
                // The database is written only when there is a pending action, which is then reset
                // to the enum's default. A failure is only logged, since the file was already
                // built.
                if (device.ActionOnNextConnect != default(LorveniaDeviceAction))
                {
                    _lorveniaDataAdapter.UpdateLorveniaDeviceAction(device.UserID, device.HardwareId, default(LorveniaDeviceAction));
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(nameof(OnDeviceProvisioned), "{0}: {1}", device.HardwareId, ex.Message);
            }
        }
    }
}
