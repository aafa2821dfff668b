/*
 * Turns HTTP provisioning requests from Zenranix DECT base stations into per-device configuration
 * files. GetZenranixUserAgentData splits a user agent into vendor, type, firmware and MAC.
 * GetDeviceContext combines those with ContextSettings into a DeviceContext whose Builder is a
 * logger-carrying instance of this class. GetProvisioning then reads the template into an
 * index-keyed line dictionary and picks the multicell or base-station path by template file name.
 * It rewrites or appends "%NAME%:value" lines through SetParam and AppendParam and writes the
 * lines back in key order, with handsets emitted as repeated IPEI_START/IPEI_END blocks of growing
 * size. Redirect files, error mapping and device-type lookups are answered by smaller standalone
 * methods.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using IpPbx.LORVENIA.Provisioning.Model;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    /// <summary>
    /// MEF exports this as IProvisioningFileBuilder, and GetDeviceTypeInfo hands out the same
    /// instance as its IDeviceTypeInfo.
    /// </summary>
    [Export(typeof (IProvisioningFileBuilder))]
    public class ZenranixVendor : IProvisioningFileBuilder, IDeviceTypeInfo
    {
        #region fields

        /// <summary>
        /// Null in the exported instance built by the parameterless constructor, so every _logger?.
        /// call there does nothing; only instances created in BuildDeviceContext carry a logger.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// Filled lazily from ZenranixDevices.GetAll on first use by GetSupportedDeviceInfos or
        /// FindSupportedDeviceInfo, then reused for this instance.
        /// </summary>
        private List<VendorDeviceInfo> _supportedDevices;
        /// <summary>
        /// Whitelist for parsed user agents: GetZenranixUserAgentData accepts a type when any entry
        /// starts with it, ignoring case, so a parsed "BS 600" would also pass.
        /// </summary>
        private readonly List<string> _supportedDeviceTypes = new List<string>()
        {
            "HS 670",
            "HS 650",
            "HS 630",
            "HS 510",
            "HS 565",
            "BS 600 L",
            "BS 600 S"
        };

        /// <summary>
        /// Used only for SIP user agents; it reuses the first HTTP pattern, with group 1 as vendor,
        /// 2 as product and 3 as firmware.
        /// </summary>
        private readonly SipUserAgentRegExpression _sipUserAgentRegExpression = new SipUserAgentRegExpression() { RegularExpression = HttpUserAgentRegex, FirmwareVersionPosition = 3, ProductNamePosition = 2, VendorPosition = 1 }; 

        /// <summary>
        /// Groups are 1 vendor, 2 device type (everything up to the slash), 3 dotted firmware and 4
        /// MAC as contiguous hex; leading spaces are allowed, and GetZenranixUserAgentData matches
        /// it ignoring case.
        /// </summary>
        private const string HttpUserAgentRegex = "^[ ]*(Zenranix) DECT ([^\\/]+)\\/([0-9.]+) MAC([0-9a-fA-F]+)";
        /// <summary>
        /// Bracketed form that matches only the type "600 L"; its MAC is six dash-separated hex
        /// pairs, which GetZenranixUserAgentData turns into colon separators, and the HW field must
        /// be exactly 5.
        /// </summary>
        private const string HttpUserAgentRegex_2 = "\\(Device=(Zenranix) DECT (600 L)\\/([^\\)]+)\\)\\(IP=[0-9.]+\\)\\(MAC=([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})\\)\\(HW=5\\)";

        /// <summary>
        /// True only when credentials exist and the password is non-empty; the user id is not
        /// checked. ConfigureHandsets uses it to split handsets so that each handset group either
        /// all has or all lacks credentials.
        /// </summary>
        private readonly Func<DeviceConfiguration, bool> _HasCredential = deviceConfig => deviceConfig.SipCredentials != null && !string.IsNullOrEmpty(deviceConfig.SipCredentials.SipPassword);
        #endregion

        #region constructors
        /// <summary>
        /// Used for the MEF export and leaves _logger null.
        /// </summary>
        public ZenranixVendor()
        {
        }

        /// <summary>
        /// Used by BuildDeviceContext so the per-request builder logs through the request's logger.
        /// </summary>
        private ZenranixVendor(ILog logger)
        {
            _logger = logger;
        }
        #endregion

        #region common for all: top level functions

        /// <summary>
        /// Returns null when the user agent is empty, matches neither pattern, or names an
        /// unsupported vendor or type. The MAC comes back as captured, and is colon-separated only
        /// for the bracketed form.
        /// </summary>
        public string GetMacAddressFromHttpUserAgentString(ILog logger, string userAgent)
        {
            return GetZenranixUserAgentData(userAgent)?.MacAddress;
        }

        /// <summary>
        /// Strips dashes and colons before a case-insensitive prefix test, so separated and plain
        /// MACs are treated alike; supportsOpenVpn is always false.
        /// </summary>
        public bool IsVendorMacAddress(string macAddress, out bool supportsOpenVpn)
        {
            supportsOpenVpn = false;
            macAddress = macAddress.Replace("-", "").Replace(":", "");
            if (macAddress.StartsWith("00087B", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the user agent, looks up ContextSettings by lowercased MAC, type, file, extension
        /// and parameters, then builds a DeviceContext. It returns null when the device is not a
        /// supported Zenranix device or when no settings exist, logging the second case at Info
        /// level.
        /// </summary>
        public DeviceContext GetDeviceContext(ILog logger, string userAgent, string filename,
           string ext,
           IDictionary<string, string> parameters)
        {
            logger.Trace(TraceLevel.Verbose, "GetDeviceContext",
                string.Format("() {0} for file {1}.{2} param-count={3}", userAgent, filename, ext, parameters.Count));

            var userAgentData = GetZenranixUserAgentData(userAgent);
            if (userAgentData == null)
            {
                return null;
            }
            logger.Trace(TraceLevel.Verbose, "GetDeviceContext", "() " + userAgentData.MacAddress);
            var contextSettings = ContextSettings.GetContextSettings(userAgentData.MacAddress.ToLower(), userAgentData.PhoneType, filename,
                ext, parameters);
            logger.Trace(TraceLevel.Verbose, "GetDeviceContext", string.Format("() {0}", contextSettings==null));

            if (contextSettings != null)
            {
                return BuildDeviceContext(logger, contextSettings, userAgentData);
            }

            logger.Trace(TraceLevel.Info, "GetDeviceContext",
                "Unknown Zenranix request from " + userAgent + " for file " + filename + "." + ext);
            return null;

        }

        /// <summary>
        /// A null parent gives null. Colons are removed from a non-blank MAC while dashes are kept,
        /// and a null or whitespace MAC is passed on as is.
        /// </summary>
        public DeviceContext GetLinkedDeviceContext(DeviceContext parentDeviceContext, string ipei, string macAddress, string deviceTypeId, string firmwareVersion)
        {
            if (parentDeviceContext == null)
            {
                return null;
            }

            var cleanMacAddress = string.IsNullOrWhiteSpace(macAddress) ? macAddress : macAddress.Replace(":", "");
            return BuildLinkedDeviceContext(parentDeviceContext, ipei, cleanMacAddress, deviceTypeId, firmwareVersion);
        }

        public UserAgentData GetZenranixUserAgentData(string userAgent)
        {
            if (string.IsNullOrEmpty(userAgent))
            {
                return null;
            }

            // The first pattern covers user agents of the form "Zenranix DECT <type>/<version>
            // MAC<hex>". If that pattern does not give the groups, the second, bracketed form is
            // tried.
            var match = Regex.Match(userAgent, HttpUserAgentRegex, RegexOptions.IgnoreCase);

            if (match.Groups.Count != 5)
            {
                // проверка на строку из БС 600 L
                match = Regex.Match(userAgent, HttpUserAgentRegex_2, RegexOptions.IgnoreCase);
                if (match.Groups.Count != 5)
                    return null;
            }

            // Types without a BS or HS prefix get "BS " added, so the bracketed form's "600 L"
            // becomes "BS 600 L" and passes the whitelist.
            var phoneType = match.Groups[2].Value;
            if (!phoneType.StartsWith("BS") && !phoneType.StartsWith("HS"))
                phoneType = "BS " + phoneType;

            var endpoint = new UserAgentData (match.Groups[1].Value, phoneType, match.Groups[3].Value, match.Groups[4].Value.Replace("-", ":"));

            // The pattern was matched ignoring case, so the vendor group can differ in case; this
            // test and the whitelist check below both ignore case too.
            if (!endpoint.Vendor.Equals("Zenranix", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            if (!_supportedDeviceTypes.Any(x => x.StartsWith(endpoint.PhoneType, StringComparison.InvariantCultureIgnoreCase)))
            {
                return null;
            }

            return endpoint;
        }

        /// <summary>
        /// Copies the per-request settings and the parsed user-agent fields into a new context
        /// whose Builder is a new instance carrying the logger. Supports_mTls is read straight from
        /// the FindSupportedDeviceInfo result, so the phone type must have an entry in the
        /// supported device list.
        /// </summary>
        public DeviceContext BuildDeviceContext(ILog logger, ContextSettings contextSettings, UserAgentData userAgentData)
        {
            return new DeviceContext
            {
                Builder = new ZenranixVendor(logger),
                Scope = contextSettings.Scope,
                DataScope = contextSettings.DataScope,
                LinkedDeviceId = contextSettings.LinkedDeviceId,
                LinkedDeviceClasses = contextSettings.LinkedDeviceClasses,
                LinkedDeviceScope = contextSettings.LinkedDeviceScope,
                KeepCredentials = contextSettings.KeepCredentials,
                SkipCreatingNewCredentialsIfDualCell = contextSettings.SkipCreatingNewCredentialsIfDualCell,
                SkipCreatingNewCredentialsIfNotMaster = contextSettings.SkipCreatingNewCredentialsIfNotMaster, 
                NoContentForSlaveBases = contextSettings.NoContentForSlaveBases,
                WebContentType = contextSettings.ContentType,
                Vendor = userAgentData.Vendor,
                MacAddress = userAgentData.MacAddress,
                DeviceTypeId = userAgentData.PhoneType,
                FirmwareVersion = userAgentData.Version,
                TemplateFileName = contextSettings.FileName,
                UpdateDevice = contextSettings.UpdateDevice,
                Parameters = contextSettings.Parameters,
                ProvisioningError = contextSettings.ProvisioningError,
                Supports_mTls = FindSupportedDeviceInfo(userAgentData.PhoneType).Supports_mTls
            };
        }

        /// <summary>
        /// Derives the context of a device linked to a master. Builder, scope, content type,
        /// vendor, template, parameters and credential flags come from the master, and the master's
        /// LinkedDeviceScope becomes this DataScope. The linked device gets an empty class list and
        /// a local linked scope of its own.
        /// </summary>
        public DeviceContext BuildLinkedDeviceContext(DeviceContext masterDeviceContext, string ipei, string macAddress, string deviceTypeId, string firmwareVersion)
        {
            return new DeviceContext
            {
                Builder = masterDeviceContext.Builder,
                Scope = masterDeviceContext.Scope,
                DataScope = masterDeviceContext.LinkedDeviceScope,
                LinkedDeviceClasses = new List<DeviceClass>(),
                LinkedDeviceScope = DataScope.Local,
                WebContentType = masterDeviceContext.WebContentType,
                Vendor = masterDeviceContext.Vendor,
                MacAddress = macAddress,
                Ipei = ipei,
                DeviceTypeId = deviceTypeId,
                FirmwareVersion = firmwareVersion,
                TemplateFileName = masterDeviceContext.TemplateFileName,
                UpdateDevice = masterDeviceContext.UpdateDevice,
                KeepCredentials = masterDeviceContext.KeepCredentials,
                SkipCreatingNewCredentialsIfDualCell = masterDeviceContext.SkipCreatingNewCredentialsIfDualCell,
                SkipCreatingNewCredentialsIfNotMaster = masterDeviceContext.SkipCreatingNewCredentialsIfNotMaster,
                NoContentForSlaveBases = masterDeviceContext.NoContentForSlaveBases,
                Parameters = masterDeviceContext.Parameters,
            };
        }
        #endregion

        #region common for all: logging
        /// <summary>
        /// Hands the logger a separate copy of the generated file. After copying, memStream's
        /// position is at its end, just as it already was after writing, so callers of
        /// GetProvisioning must rewind before reading.
        /// </summary>
        private void LogProvisioningFile(MemoryStream memStream, DeviceContext deviceContext)
        {
            if (_logger != null)
            {
                var copyStream = new MemoryStream();
                memStream.Position = 0;
                memStream.CopyTo(copyStream);
                _logger.Trace(copyStream, deviceContext);
            }
        }
        #endregion

        #region common for all: reading the template file and writing the individual config file
        /// <summary>
        /// Keys run from 0 to n-1 in file order. SetParam and AppendParam rely on this by using
        /// Count as the next free key, and GetProvisioning writes lines back ordered by key.
        /// </summary>
        private Dictionary<int, string> RetrieveConfigLines(StreamReader configFile)
        {
            var configLines = new Dictionary<int, string>();
            string line;
            var index = 0;

            while ((line = configFile.ReadLine()) != null)
            {
                configLines.Add(index++, line);
            }

            return configLines;
        }

        /// <summary>
        /// The template name, compared exactly and case-sensitively, picks the path.
        /// multicell_zenranix.cfg gets the full common configuration plus the primary MAC,
        /// mac_zenranix.cfg gets the base-station settings, and any other name returns null without
        /// writing anything.
        /// </summary>
        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext)
        {
            _logger?.Trace(TraceLevel.Verbose, "GetProvisioning", "()");

            var configList = RetrieveConfigLines(defaultConfigFile);

            if (deviceContext.TemplateFileName.Equals("multicell_zenranix.cfg"))
            {
                ConfigureMultiCell(configList, config, deviceContext); 
            }
            else if (deviceContext.TemplateFileName.Equals("mac_zenranix.cfg"))
            {
                ConfigureBaseStation(configList, config, deviceContext);
            }
            else
            {
                return null;
            }

            var result = new MemoryStream();
            // Encoding.UTF8 makes the writer emit a byte order mark before the first line.
            var resultWriter = new StreamWriter(result, Encoding.UTF8);

            // Ordering by key restores template order, with appended lines (new parameters and
            // IPEI blocks) following in the order they were added.
            foreach (var keyVal in configList.OrderBy(x => x.Key).ToList())
            {
                resultWriter.WriteLine((string)keyVal.Value);
            }
            resultWriter.Flush();

            LogProvisioningFile(result, deviceContext);   // bei Bedarf.
            return result;
        }

        /// <summary>
        /// No device type supports custom parameter files (GetCustomParamterSupportingDeviceIds is
        /// empty), so the file is not read.
        /// </summary>
        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext, StreamReader customParameterFile)
        {
            return GetProvisioning(defaultConfigFile, config, deviceContext);
        }

        /// <summary>
        /// Zenranix devices have no OpenVPN client (IsVendorMacAddress reports supportsOpenVpn
        /// false), so there is no file to build.
        /// </summary>
        public VelvodexRpsDeviceProvisioning GetOpenVpnDeviceProvisioning(StreamReader defaultConfigFile, OpenVpnDeviceConfig openVpnDeviceConfig)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a one-line redirect file named by the MAC without colons or dashes, e.g.
        /// "AA:BB:CC:DD:EE:FF" gives "AABBCCDDEEFF.cfg". The explicit "\n" plus AppendLine adds a
        /// second line break, and ASCII encoding turns any non-ASCII URL character into '?'.
        /// </summary>
        private ProvisioningFile CreateConfigFile(RedirectDeviceConfig redirectDeviceConfig)
        {
            var fw = new ProvisioningFile() { 
                Name = redirectDeviceConfig.MacAddress.Replace(":", "").Replace("-", ""),
                Extension = "cfg"
            };
            var redirectSettings = new StringBuilder("", 128);

            redirectSettings.AppendLine("%NETWORK_CONFIGURATION_SERVER%:\"" + redirectDeviceConfig.ProvisioningUrl + "\"\n");
            fw.Data = Encoding.ASCII.GetBytes(redirectSettings.ToString());
            return fw;
        }

        /// <summary>
        /// Redirect package holding exactly one file from CreateConfigFile.
        /// </summary>
        public VelvodexRpsDeviceProvisioning GetRedirectDeviceProvisioning(RedirectDeviceConfig redirectDeviceConfig)
        {
            return new VelvodexRpsDeviceProvisioning
            {
                VendorName = "Zenranix",
                FileList = new List<ProvisioningFile> {CreateConfigFile(redirectDeviceConfig)}
            };
        }

        /// <summary>
        /// Returns an empty list, so no device type gets custom parameter handling.
        /// </summary>
        public IEnumerable<string> GetCustomParamterSupportingDeviceIds()
        {
            return new List<string>();
        }

        /// <summary>
        /// Both linked-device errors map to 412 Precondition Failed, and every other value maps to
        /// 500.
        /// </summary>
        public ProvisioningError GetVendorSpecificError(VelvodexProvisioningError velvodexProvisioningError)
        {
            switch (velvodexProvisioningError)
            {
                case VelvodexProvisioningError.LinkedDeviceNotFound:
                    return new ProvisioningError(HttpStatusCode.PreconditionFailed, "Linked device not found!");
                case VelvodexProvisioningError.DectSystemIdNotFound:
                    return new ProvisioningError(HttpStatusCode.PreconditionFailed, "Linked device not found in dect system!");
                default:
                    return new ProvisioningError(HttpStatusCode.InternalServerError, "Unexpected error!");
            }
        }

        /// <summary>
        /// Lazy load, shared with FindSupportedDeviceInfo through _supportedDevices.
        /// </summary>
        public ICollection<VendorDeviceInfo> GetSupportedDeviceInfos()
        {
            if (_supportedDevices == null)
            {
                _supportedDevices = ZenranixDevices.GetAll();
            }

            return _supportedDevices;
        }

        /// <summary>
        /// Exact, case-sensitive match on DeviceTypeId; returns null when no entry has the type.
        /// </summary>
        public VendorDeviceInfo FindSupportedDeviceInfo(string typeId)
        {
            if (_supportedDevices == null)
            {
                _supportedDevices = ZenranixDevices.GetAll();
            }
            return _supportedDevices.Find(x => x.DeviceTypeId == typeId);
        }

        /// <summary>
        /// The class implements IDeviceTypeInfo itself, so it returns this instance.
        /// </summary>
        public IDeviceTypeInfo GetDeviceTypeInfo()
        {
            return this;
        }

        /// <summary>
        /// Returns a new empty stream whatever calls are passed.
        /// </summary>
        public Stream FormatCallJournal(ICollection<Call> calls)
        {
            return new MemoryStream();
        }
        /// <summary>
        /// Accepts colon, dash or no separators and returns the lowercase colon form, e.g.
        /// "AA-BB-CC-DD-EE-FF" gives "aa:bb:cc:dd:ee:ff". Anything that is not twelve hex digits
        /// after stripping gives an empty string.
        /// </summary>
        public static string NormalizeMacAddress(string macAddress)
        {
            var raw = macAddress.Replace(":", "").Replace("-", "");
            if (raw.Length != 12 ||
                !raw.All(c => "0123456789abcdefABCDEF".Contains(c)))
            {
                return string.Empty;
            }
            return string.Join(":", Enumerable.Range(0, 6).Select(i => raw.Substring(i * 2, 2))).ToLowerInvariant();
        }

        /// <summary>
        /// Reuses the HTTP user agent parsing, so only strings matching those patterns yield a MAC.
        /// Blank, unmatched or malformed input returns an empty string rather than null.
        /// </summary>
        public string GetMacAddressFromSipUserAgentString(string userAgent)
        {
            _logger?.Trace(TraceLevel.Verbose, "GetMacAddressFromSipUserAgentString", "() " + userAgent);
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                return string.Empty;
            }
            
            var userAgentData = GetZenranixUserAgentData(userAgent);
            if (userAgentData?.MacAddress == null)
            {
                return string.Empty;
            }

            
            var normalizedMac = NormalizeMacAddress(userAgentData.MacAddress);
            _logger?.Trace(TraceLevel.Verbose, "GetMacAddressFromSipUserAgentString", "() " + normalizedMac);
            return normalizedMac;
        }

        /// <summary>
        /// Delegates to the shared parser with the vendor name "Zenranix"; both out values come
        /// from that call.
        /// </summary>
        public bool TryParseSipUserAgentString(string userAgent, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId)
        {
            return _sipUserAgentRegExpression.TryParseSipUserAgentStringAndCheckVendor(userAgent, "Zenranix",
                out sipUserAgentRegExpression, out deviceTypeId);
        }

        #endregion

        #region Zenranix configuration

        /// <summary>
        /// Builds a firmware set covering every supported device type, then writes server and path
        /// from its URL plus the version and branch for this context's type. With
        /// bRestictedToThisDevice true, as in the firmware-only path of ConfigureBaseStation, the
        /// handset PP_FWU_ lists are left out.
        /// </summary>
        private void ConfigureFirmware(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext, bool bRestictedToThisDevice = false)
        {
            var allDevices = GetSupportedDeviceInfos().Select(x => x.DeviceTypeId).ToList();
            var zenranixFirmware = CreateZenranixFirmwareSet(devConfig.FirmwareConfigurations, allDevices);
            var firmwareUrl = zenranixFirmware.GetUrl();

            _logger?.Trace(TraceLevel.Verbose, "GetDeviceContext", "() firmware url=" + firmwareUrl);

            SetParam(configList, "NETWORK_FWU_SERVER", StringParam(ZenranixFirmwareSet.GetBaseFromUrl(firmwareUrl)));
            SetParam(configList, "FWU_TFTP_SERVER_PATH", StringParam(ZenranixFirmwareSet.GetPathFromUrl(firmwareUrl)));

            SetParam(configList, "FP_FWU_SW_VERSION", zenranixFirmware.GetBaseVersion(devContext.DeviceTypeId));
            SetParam(configList, "FP_FWU_BRANCH_VERSION", zenranixFirmware.GetBaseBranch(devContext.DeviceTypeId));

            if (!bRestictedToThisDevice)
            {
                var devList = ListParam(zenranixFirmware.GetDevices());
                _logger?.Trace(TraceLevel.Verbose, "GetDeviceContext", "() firmware devices="+devList);

                SetParam(configList, "PP_FWU_DEVICE_IDS", ListParam(zenranixFirmware.GetDevices()));
                SetParam(configList, "PP_FWU_SW_VERSIONS", ListParam(zenranixFirmware.GetHandsetVersions()));
                SetParam(configList, "PP_FWU_BRANCH_VERSIONS", ListParam(zenranixFirmware.GetHandsetBranches()));
            }
        }

        /// <summary>
        /// Writes a fixed LDAP phonebook setup. TLS is switched on only when the port is exactly
        /// 636, null server, base DN, user or password become empty quoted strings, and the port is
        /// written quoted, e.g. 389 as "389".
        /// </summary>
        private void ConfigureLdap(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            SetParam(configList, "PHONEBOOK_SERVER_LOCATION", "0x01");

            SetParam(configList, "LDAP_SERVER_ENABLED", "0x01");
            SetParam(configList, "LDAP_SERVER", StringParam(devConfig.LdapConfiguration.LdapServerAddress??""));
            SetParam(configList, "LDAP_PORT", StringParam(string.Format("{0}",devConfig.LdapConfiguration.LdapPort)));
            SetParam(configList, "LDAP_TLS", devConfig.LdapConfiguration.LdapPort == 636 ? "0x01" : "0x00");
            SetParam(configList, "LDAP_SBASE", StringParam(devConfig.LdapConfiguration.LdapBaseDn??""));
            SetParam(configList, "LDAP_BIND", StringParam(devConfig.LdapConfiguration.LdapUsername ?? ""));
            SetParam(configList, "LDAP_PASSWORD", StringParam(devConfig.LdapConfiguration.LdapPassword ?? ""));
            SetParam(configList, "LDAP_FILTER", StringParam("(|(displayName=%*)(ipPhone=%*)(telephoneNumber=%*))"));
            SetParam(configList, "LDAP_HANDSET_WORK_NUMBER", StringParam("ipPhone"));
            SetParam(configList, "LDAP_HANDSET_MOBILE_NUMBER", StringParam("telephoneNumber"));
            SetParam(configList, "LDAP_SORT_ATTRIBUTE", "0x03");
            SetParam(configList, "LDAP_NAME_ATTRIBUTES", "0x02");
        }

        /// <summary>
        /// Points the base at the provisioning URL and names the two template files that
        /// GetProvisioning accepts, so later downloads come back with those names.
        /// </summary>
        private void ConfigureConfigurationDownloadCtrl(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            SetParam(configList, "CONFIGURATION_DOWNLOAD_CTRL", "0x03");
            SetParam(configList, "NETWORK_CONFIGURATION_SERVER", StringParam(devConfig.AutoProvisioning.ProvisioningUrl));
            SetParam(configList, "FILENAME_BASE_SPECIFIC", StringParam("mac_zenranix.cfg"));
            SetParam(configList, "FILENAME_MULTICELL_SPECIFIC", StringParam("multicell_zenranix.cfg"));
        }

        /// <summary>
        /// Turns off the password rules and sets the web UI password; this section is also kept in
        /// the firmware-only file.
        /// </summary>
        private void ConfigureConfigureLocalWebUIPassword(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            SetParam(configList, "PASSWORD_REQUIREMENTS_ENABLED", "0");
            SetParam(configList, "LOCAL_HTTP_SERVER_AUTH_PASS", StringParam(devConfig.LocalWebAccessPassword));
        }

        /// <summary>
        /// Language and region map separately, and time zone and daylight saving are then taken
        /// from the country or region.
        /// </summary>
        private void ConfigureLanguageAndTime(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            SetParam(configList, "LANGUAGE_ID", ConvertLanguageToRtxLanguage(devConfig.LanguageAndCultureConfiguration.Language));
            SetParam(configList, "COUNTRY_VARIANT_ID", ConvertRegionToCountryVariant(devConfig.LanguageAndCultureConfiguration.Region));

            _logger?.Trace(TraceLevel.Verbose, "GetDeviceContext", "() language =" + devConfig.LanguageAndCultureConfiguration.Language.ToString() + " region=" + devConfig.LanguageAndCultureConfiguration.Region.ThreeLetterISORegionName);
            SetParam(configList, "TIMEZONE_BY_COUNTRY_REGION", "0x01");
            SetParam(configList, "DST_BY_COUNTRY_REGION", "0x01");

        }

        /// <summary>
        /// Server settings are ten-slot lists from SetServerParam: the first slot holds this
        /// system's value and the other nine the default, e.g. rereg time "120,600,600,...". The
        /// alias requires DeviceInfo.DectSystemId to have a value.
        /// </summary>
        private void ConfigureHandsetsAndSipAccounts(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            SetServerParam(configList, "SRV_SIP_SERVER_ALIAS", StringParam("Velvodex_" + devConfig.DeviceInfo.DectSystemId.Value), StringParam(""));
            SetServerParam(configList, "SRV_SIP_UA_DATA_DOMAIN", StringParam(devConfig.GlobalConfiguration.ServerAddress??""), StringParam(""));

            SetServerParam(configList, "SRV_SIP_ENABLE_SESSION_TIMERS", "0x01", "0x00");
            SetServerParam(configList, "SRV_SIP_SESSION_TIMER_VALUE", "90", "1800");
            SetServerParam(configList, "SRV_SIP_UA_DATA_SERVER_NO_NAT_ADAPTION", "0x01", "0x00");
            SetServerParam(configList, "SRV_SIP_UA_DATA_REREG_TIME", "120", "600");
            SetServerParam(configList, "SRV_DTMF_SIGNALLING", "0x01", "0x02");
            SetServerParam(configList, "SRV_SIP_SHOW_EXT_NAME_IN_HS", "0x00", "0x01");
            // TCP gives 0x02, TLS 0x04 and anything else 0x01, and the nine remaining slots are
            // 0x01.
            var transportMode = ConvertSIPTransportMode(devConfig.GlobalConfiguration.TransportMode);
            SetServerParam(configList, "SRV_SIP_TRANSPORT", transportMode??"", "0x01");

            ConfigureHandsets(configList, devConfig, devContext);
        }

        /// <summary>
        /// Writes the base's own SIP account and then every enrolled handset.
        /// </summary>
        private void ConfigureHandsets(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            // Selects linked configurations whose Mac equals the configured master base MAC,
            // compared as raw strings. If none are found, this device is the master and its own
            // credentials are used; otherwise the first match supplies them.
            var handsets = devConfig.LinkedDeviceConfigurations.Where(deviceConfig => deviceConfig.DeviceInfo.Mac == devConfig.AutoProvisioning.MasterBaseMacAddress);
            var isMaster = handsets.Count() == 0;
            _logger?.Trace(TraceLevel.Verbose, "GetDeviceContext", "() isMaster="+isMaster+" master="+devConfig.AutoProvisioning.MasterBaseMacAddress);


            var handsetWithCred = isMaster ? devConfig : handsets.First();

            // Lines missing from the template are appended in call order, so in that case the
            // account lines land between the START and END markers; lines already present are
            // replaced where they stand.
            SetParam(configList, "FP_SIP_EXTENSION_START", "0x01");
            if (_HasCredential(handsetWithCred))
            {
                SetParam(configList, "SUBSCR_SIP_UA_DATA_SIP_NAME", StringParam(handsetWithCred.SipCredentials.SipUserId));
                SetParam(configList, "SUBSCR_SIP_UA_DATA_AUTH_NAME", StringParam(handsetWithCred.SipCredentials.SipUserId));
                SetParam(configList, "SUBSCR_SIP_UA_DATA_AUTH_PASS", StringParam(handsetWithCred.SipCredentials.SipPassword));
            }
            SetParam(configList, "FP_SIP_EXTENSION_END", "0x01");

            // disable group calls on D600S bases
            if (Is_D600S_Base(devContext))
            {
                SetParam(configList, "ALLOW_CALL_GROUPS", "0x00");
            }


            SetParam(configList, "AUTO_DECT_REGISTER", "0x01");

            // Enrolled means having a non-null Ipei.
            var enrolledHandsets = devConfig.LinkedDeviceConfigurations.Where(deviceConfig => deviceConfig.DeviceInfo.Ipei != null);
            _logger?.Trace(TraceLevel.Verbose, "GetDeviceContext", string.Format("() #handsets={0}", enrolledHandsets.Count()));

            // Handsets without credentials are written first, then those with them. Splitting
            // keeps every group uniform, which ConfigureHandsetGroup relies on when reading
            // SipCredentials. With no enrolled handset, a single empty IPEI_START/IPEI_END pair is
            // written.
            if (enrolledHandsets.Any())
            {
                var handsetsWithCred2 = enrolledHandsets.Where(_HasCredential);
                var handsetsWithoutCred2 = enrolledHandsets.Where(x => !_HasCredential(x));

                ConfigureRegroupedHandsets(configList, handsetsWithoutCred2);
                ConfigureRegroupedHandsets(configList, handsetsWithCred2);


            }
            else
            {
                ConfigureEmptyHandsetList(configList);
            }
        }

        private void ConfigureEmptyHandsetList(Dictionary<int, string> configList)
        {
            AppendParam(configList, "IPEI_START");
            AppendParam(configList, "IPEI_END");
        }

        /// <summary>
        /// Splits handsets into blocks of 1, 2, 4 and so on, putting everything left into the last
        /// block once the next size is not smaller than what remains. For 7 handsets that gives 1,
        /// then 2, then the final 4 (4 is not less than 4); for 5 it gives 1, 2, then 2.
        /// </summary>
        private void ConfigureRegroupedHandsets(Dictionary<int, string> configList, IEnumerable<DeviceConfiguration> handsets)
        {
            if (!handsets.Any())
            {
                return;
            }
            var groupSize = 1;
            while(groupSize < handsets.Count())
            {
                ConfigureHandsetGroup(configList, handsets.Take(groupSize));
                handsets = handsets.Skip(groupSize);
                groupSize *= 2;
            }

            ConfigureHandsetGroup(configList, handsets);
        }


        /// <summary>
        /// Handsets without a logged-in user show the unassigned label.
        /// </summary>
        private static string getDisplayName(DeviceConfiguration deviceConfig)
        {
            if (!deviceConfig.UserConfiguration.LoggedIn)
            {
                return deviceConfig.LabelConfiguration.LabelUnassigned;
            }

            return deviceConfig.UserConfiguration.DisplayName;
        }

        /// <summary>
        /// Pickup notification is on only for a logged-in handset that is not used as a system
        /// phone.
        /// </summary>
        private static bool getEnableCallNotification(DeviceConfiguration deviceConfig)
        {
            if (!deviceConfig.UserConfiguration.LoggedIn)
            {
                return false;
            }

            return !deviceConfig.SipConfiguration.UseAsSystemPhone;
        }

        private static bool isLoggedIn(DeviceConfiguration deviceConfig)
        {
            return deviceConfig.UserConfiguration.LoggedIn;
        }

        /// <summary>
        /// Appends one IPEI_START...IPEI_END block in which each value is a comma list with one
        /// entry per handset in group order, e.g. two handsets give display names "A","B" each in
        /// quotes.
        /// </summary>
        private void ConfigureHandsetGroup(Dictionary<int, string> configList, IEnumerable<DeviceConfiguration> group)
        {
            // IPEIs shorter than 13 characters become empty entries, see DecIpeiToHex.
            var groupIpeis = group.Select(deviceConfig => DecIpeiToHex(deviceConfig.DeviceInfo.Ipei));
            AppendParam(configList, "IPEI_START", ListParam(groupIpeis));


            var displayNames = ListParam(group.Select(deviceConfig => StringParam(getDisplayName(deviceConfig))));
            AppendParam(configList, "SUBSCR_UA_DATA_DISP_NAME", displayNames);
            AppendParam(configList, "SUBSCR_SIP_LINE_NAME", displayNames);

            // ConfigureHandsets passes groups that either all have or all lack credentials, so
            // whenever any member has them, every member's SipCredentials is set.
            var loggedInHandsetsWithCrendentials = group.Where(_HasCredential);
            if (loggedInHandsetsWithCrendentials.Any())
            {
                var userIds = ListParam(group.Select(deviceConfig => StringParam(deviceConfig.SipCredentials.SipUserId)));
                AppendParam(configList, "SUBSCR_SIP_UA_DATA_SIP_NAME", userIds);
                AppendParam(configList, "SUBSCR_SIP_UA_DATA_AUTH_NAME", userIds);
                var passwords = ListParam(group.Select(deviceConfig => StringParam(deviceConfig.SipCredentials.SipPassword)));
                AppendParam(configList, "SUBSCR_SIP_UA_DATA_AUTH_PASS", passwords);
            }

            // The mailbox name is the SIP user id for logged-in handsets with credentials and
            // empty otherwise; the voice mail number is the same quoted "##10" for each handset.
            var voiceMailBoxNames = ListParam(group.Select(deviceConfig => StringParam(isLoggedIn(deviceConfig) && deviceConfig.SipCredentials != null ? deviceConfig.SipCredentials.SipUserId : "")));
            AppendParam(configList, "SUBSCR_SIP_UA_DATA_VOICE_MAILBOX_NAME", voiceMailBoxNames);
            AppendParam(configList, "SUBSCR_SIP_UA_DATA_VOICE_MAIL_NUMBER", RepeatedListParam(StringParam("##10"), group.Count())); 
            // 0x01 marks a logged-in handset and 0x00 one without a user.
            var handsetStatus = ListParam(group.Select(deviceConfig => isLoggedIn(deviceConfig) ? "0x01" : "0x00"));
            AppendParam(configList, "SUBSCR_SIP_UA_DATA_BW_PACK_ENABLED", handsetStatus);
            var callNotifications = ListParam(group.Select(deviceConfig => getEnableCallNotification(deviceConfig) ? "0x01" : "0x00"));
            AppendParam(configList, "SUBSCR_CALL_NOTIFICATION_CALL_PICKUP", callNotifications);

            AppendParam(configList, "IPEI_END"); // dieser Block wird wiederholt !!!!        
        }


        /// <summary>
        /// Section order matters only for lines the template lacks, which are appended in call
        /// order, and for the IPEI blocks, which the handset step always adds last.
        /// </summary>
        private void ConfigureCommon(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            ConfigureConfigurationDownloadCtrl(configList, devConfig, devContext);
            ConfigureConfigureLocalWebUIPassword(configList, devConfig, devContext);
            ConfigureLanguageAndTime(configList, devConfig, devContext);
            ConfigureFirmware(configList, devConfig, devContext, false);
            ConfigureLdap(configList, devConfig, devContext);
            ConfigureHandsetsAndSipAccounts(configList, devConfig, devContext);
        }

        /// <summary>
        /// The base is primary when no master MAC is configured or when the colon-free uppercased
        /// master MAC equals this context's MAC as stored. Only the primary writes
        /// NETWORK_DATA_CONFIG_PRIMARY_MAC, and every base then receives the full common
        /// configuration.
        /// </summary>
        private void ConfigureMultiCell(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            var bPrimary = string.IsNullOrEmpty(devConfig.AutoProvisioning.MasterBaseMacAddress) || cleanMac(devConfig.AutoProvisioning.MasterBaseMacAddress) == devContext.MacAddress;
            _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", "() master base: " + devConfig.AutoProvisioning.MasterBaseMacAddress + " this base: "+devContext.MacAddress+" "+ TraceIf(bPrimary,"isMaster"));

            if (bPrimary)
            {
                var masterMac = string.IsNullOrEmpty(devConfig.AutoProvisioning.MasterBaseMacAddress) ? devContext.MacAddress : devConfig.AutoProvisioning.MasterBaseMacAddress;
                // For example "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF" and then
                // "0xaa,0xbb,0xcc,0xdd,0xee,0xff".
                var cleanedMac = masterMac.Replace(":", "").ToUpper();
                SetParam(configList, "NETWORK_DATA_CONFIG_PRIMARY_MAC", CommaSeparatedMac(cleanedMac));
            }

            ConfigureCommon(configList, devConfig, devContext);
        }

        /// <summary>
        /// Classifies the base. BS 600 S is single-cell when it has no linked base MACs and
        /// dual-cell otherwise, and every other type is multi-cell. Only single-cell bases get the
        /// common configuration in this file; the others get it from the multicell template.
        /// </summary>
        private void ConfigureBaseStation(Dictionary<int, string> configList, DeviceConfiguration devConfig, DeviceContext devContext)
        {
            _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", "()");

            var bSingleCell = false;
            var bDualCell = false;
            var bMultiCell = false;
            var bPrimary = false;

            if (Is_D600S_Base(devContext))
            {
                // Counts this base plus each linked configuration that has a MAC; one linked base
                // gives 2, which makes it dual-cell.
                var numBases = 1 + devConfig.LinkedDeviceConfigurations.Count(deviceConfig => deviceConfig.DeviceInfo.Mac != null);
                _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", string.Format("() baseCount={0}", numBases));

                bSingleCell = numBases == 1;
                bDualCell = numBases > 1;
            }
            else
            { 
                bMultiCell = true; 
            }

            _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", "() master base: "+ devConfig.AutoProvisioning.MasterBaseMacAddress);

            bPrimary = string.IsNullOrEmpty(devConfig.AutoProvisioning.MasterBaseMacAddress) || cleanMac(devConfig.AutoProvisioning.MasterBaseMacAddress) == devContext.MacAddress;

            _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", "() " 
                + TraceIf(bSingleCell, "isSingleCell") + " " 
                + TraceIf(bDualCell, "isDualCell") + " " 
                + TraceIf(bMultiCell, "isMultiCell") + " " 
                + TraceIf(bPrimary, "isPrimary"));

            SetParam(configList, "LOCAL_HTTP_SERVER_TEMPLATE_TITLE", StringParam(devConfig.DeviceInfo.FriendlyName));

            // A secondary base in a dual or multi cell whose firmware does not match the target
            // gets a file with only the web password and its own firmware settings, so it updates
            // first. Clearing drops all template lines, including the title set above.
            if ((bDualCell || bMultiCell) && !bPrimary && !IsFirmwareUpToDate(devConfig, devContext))
            {
                _logger?.Trace(TraceLevel.Verbose, "ConfigureBaseStation", "() configure firmware only");
                configList.Clear();
                ConfigureConfigureLocalWebUIPassword(configList, devConfig, devContext);
                ConfigureFirmware(configList, devConfig, devContext, true);
                return;
            }

            if (bMultiCell)
            {
                // Keeps the chain id within 10000 to 18999 for non-negative system ids, e.g. id
                // 12345 gives 10000 + 3345 = 13345.
                var chainId = 10000 + (devConfig.DeviceInfo.DectSystemId % 9000);
                SetParam(configList, "NETWORK_SYNC_CHAIN_ID", chainId.ToString());
            }

            // Only the primary gets the download server and file names, the same values
            // ConfigureConfigurationDownloadCtrl writes.
            if (bPrimary)
            {
                SetParam(configList, "NETWORK_CONFIGURATION_SERVER", StringParam(devConfig.AutoProvisioning.ProvisioningUrl));
                SetParam(configList, "CONFIGURATION_DOWNLOAD_CTRL", "0x03");
                SetParam(configList, "FILENAME_BASE_SPECIFIC", StringParam("mac_zenranix.cfg"));
                SetParam(configList, "FILENAME_MULTICELL_SPECIFIC", StringParam("multicell_zenranix.cfg"));
            }
            // Sync is switched off only for a single-cell base.
            SetParam(configList, "NETWORK_SYNC_ENABLE", bSingleCell ? "0x00" : "0x01");


            if (bSingleCell)
            {
                ConfigureCommon(configList,  devConfig, devContext);
            }
        }

        private static bool IsFirmwareNotLorveniaCapable(DeviceConfiguration devConfig, DeviceContext devContext)
        {
            var parts = devContext.FirmwareVersion.Split('.');
            if (parts.Count() != 4) { return true;  }

            if (int.Parse(parts[0]) < 7) { return true; }
            if (int.Parse(parts[0]) == 7)
            {
                if (int.Parse(parts[1]) < 50) { return true; }
                if (int.Parse(parts[1]) == 50 && int.Parse(parts[2]) < 2) { return true;  }
            }
            return false;
        }

        /// <summary>
        /// Looks up the target version for this device type. With no target the firmware counts as
        /// up to date; otherwise both versions are compared after
        /// ZenranixFirmwareSet.NormalizeFirmware.
        /// </summary>
        private bool IsFirmwareUpToDate(DeviceConfiguration devConfig, DeviceContext devContext)
        {
            var o = devConfig.FirmwareConfigurations
                .Where(x => x.DeviceTypeId == devContext.DeviceTypeId)
                .Select(y => y.DeviceTargetFirmwareVersion)
                .FirstOrDefault();
            var n = devContext.FirmwareVersion;
            _logger?.Trace(TraceLevel.Verbose, "IsFirmwareUpToDate", "() shouldVersion:"+o+" actualVersion:"+n);
            return o == null || ZenranixFirmwareSet.NormalizeFirmware(o) == ZenranixFirmwareSet.NormalizeFirmware(n);
        }

        /// <summary>
        /// Adds one entry per device type in the given order, matching configurations by exact,
        /// case-sensitive type id. A type without a firmware configuration gets version "0" and an
        /// empty URL.
        /// </summary>
        private static ZenranixFirmwareSet CreateZenranixFirmwareSet(ICollection<FirmwareConfiguration> firmwareConfigurations, ICollection<string> allDeviceTypes)
        {
            var zenranixFirmware = new ZenranixFirmwareSet();
            foreach (var deviceType in allDeviceTypes)
            {
                var dt = deviceType;
                var firmwareConfiguration = firmwareConfigurations.FirstOrDefault(x => x.DeviceTypeId.Equals(deviceType));
                if (firmwareConfiguration == null)
                {
                    zenranixFirmware.FirmwareEntries.Add(new ZenranixFirmwareEntry(dt, "0", ""));
                }
                else
                {
                    zenranixFirmware.FirmwareEntries.Add(new ZenranixFirmwareEntry(dt,
                        firmwareConfiguration.DeviceTargetFirmwareVersion,
                        firmwareConfiguration.DeviceFirmwareDownloadUrl));
                }
            }
            return zenranixFirmware;
        }

        /// <summary>
        /// Any region outside the seven listed falls back to 0x00.
        /// </summary>
        private static string ConvertRegionToCountryVariant(RegionInfo region)
        {

            // 0x04	NL
            // 0x10	UK
            // 0x02	FR
            // 0x00 DE
            // 0x0f AT
            // 0x0c CH
            // 0x03 IT


            switch (region.ThreeLetterISORegionName)
            {
                case "NLD": return "0x04";
                case "GBR": return "0x10";
                case "FRA": return "0x02";
                case "DEU": return "0x00";
                case "AUT": return "0x0F";
                case "CHE": return "0x0C";
                case "ITA": return "0x03";
                default: return "0x00"; // DE
            }

        }

        /// <summary>
        /// Same code set as ConvertRegionToCountryVariant, but keyed by language; unlisted
        /// languages give 0x00.
        /// </summary>
        private static string ConvertLanguageToCountryVariant(ProvisioningLanguage language)
        {
            // 04	NL
            // 10	UK
            // 02	FR
            // 00 DE
            // 03 IT

            switch (language)
            {
                case ProvisioningLanguage.Dutch: return "0x04";
                case ProvisioningLanguage.English: return "0x10";
                case ProvisioningLanguage.French: return "0x02";
                case ProvisioningLanguage.German: return "0x00";
                case ProvisioningLanguage.Italian: return "0x03";
                default: return "0x00"; // DE
            }
        }

        /// <summary>
        /// Produces the code for LANGUAGE_ID, a different code set from the country variants:
        /// German is 0x05 here but 0x00 there.
        /// </summary>
        private static string ConvertLanguageToRtxLanguage(ProvisioningLanguage language)
        {
            switch (language)
            {
                case ProvisioningLanguage.Dutch: return "0x09";
                case ProvisioningLanguage.English: return "0x00";
                case ProvisioningLanguage.French: return "0x10";
                case ProvisioningLanguage.German: return "0x05";
                case ProvisioningLanguage.Italian: return "0x02";
                default: return "0x00"; // EN
            }
        }

        /// <summary>
        /// Compares after lowercasing, so "TLS" and "tls" both give 0x04.
        /// </summary>
        private static string ConvertSIPTransportMode(string ippbxTransportMode)
        {

            switch (ippbxTransportMode.ToLower())
            {
                case "tcp": return "0x02";
                case "tls": return "0x04";
                default: return "0x01"; //UDP
            }
        }

        /// <summary>
        /// Removes colons only and uppercases, so "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF" while
        /// dashes are kept.
        /// </summary>
        private static string cleanMac(string str)
        {
            return str.Replace(":", "").ToUpper();
        }
        /// <summary>
        /// Returns the name plus a space when true and an empty string otherwise.
        /// </summary>
        private static string TraceIf(bool value, string valueName)
        {
            return value ? valueName + " " : "";
        }

        /// <summary>
        /// Exact, case-sensitive type comparison.
        /// </summary>
        private static bool Is_D600S_Base(DeviceContext devContext)
        {
            return devContext.DeviceTypeId == "BS 600 S";
        }
        #endregion

        #region utils
        /// <summary>
        /// A null value gives two quotes with nothing between, since string concatenation treats
        /// null as empty.
        /// </summary>
        private static string StringParam(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Empty input gives "", a single value is returned as is, and more values are comma-joined
        /// without spaces.
        /// </summary>
        private static string ListParam(IEnumerable<string> values)
        {
            if (values.Count() == 0)
            {
                return "";
            }

            if (values.Count() == 1)
            {
                return values.First();
            }

            return string.Join(",", values);
        }

        /// <summary>
        /// For example ("0x00", 3) gives "0x00,0x00,0x00", and zero repetitions give an empty
        /// string.
        /// </summary>
        private static string RepeatedListParam(string value, int repetitions)
        {
            if (repetitions == 0)
            {
                return "";
            }

            if (repetitions == 1)
            {
                return value;
            }

            return string.Join(",", Enumerable.Repeat(value, repetitions).ToArray());
        }

        /// <summary>
        /// For example (5, 3) gives "5", "6", "7".
        /// </summary>
        private static List<string> CreateIndexList(int startValue, int count)
        {
            var result = new List<string>();
            for (var i = 0; i < count; i++)
            {
                result.Add((startValue + i).ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns count copies of value.
        /// </summary>
        private static List<string> CreateConstantList(string value, int count)
        {
            var result = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Replaces the first entry found that starts with "%name%", ignoring case, or else appends
        /// at the end. The closing percent keeps "%LDAP_SERVER%" from matching
        /// "%LDAP_SERVER_ENABLED%", and a null value writes the bare "%name%".
        /// </summary>
        private void SetParam(Dictionary<int, string> configList, string name, string value=null)
        {
            var newEntry = value == null ? string.Format("%{0}%", name):string.Format("%{0}%:{1}", name, value);

            var kvp = configList.FirstOrDefault(x => x.Value.StartsWith("%" + name + "%", StringComparison.OrdinalIgnoreCase));
            // The default pair from FirstOrDefault has a null Value, which marks no match.
            if (kvp.Value != null)
            {
                configList[kvp.Key] = newEntry;
                return;
            }

            // Count is the next free key only while keys stay contiguous from 0, as
            // RetrieveConfigLines and Clear leave them.
            var next = configList.Count;
            configList.Add(next, newEntry);
        }

        /// <summary>
        /// Always adds a new line even when the name already exists, which the repeated IPEI blocks
        /// depend on.
        /// </summary>
        private void AppendParam(Dictionary<int, string> configList, string name, string value=null)
        {
            var newEntry = value == null ? string.Format("%{0}%", name) : string.Format("%{0}%:{1}", name, value);
            var next = configList.Count;
            configList.Add(next, newEntry);
        }

        /// <summary>
        /// Writes value followed by nine copies of defaultValue, ten slots in all.
        /// </summary>
        private void SetServerParam(Dictionary<int, string> configList, string name, string value, string defaultValue)
        {
            var fillValue = RepeatedListParam(defaultValue, 9);
            SetParam(configList, name, value+","+fillValue);
        }


        /// <summary>
        /// Reads characters 0-4 as one number and 6-12 as another, skips the character at index 5,
        /// and writes "0" plus 4 and 5 hex digits. For example "1234500000255" gives 12345 as 3039
        /// and 255 as 000FF, so "03039000FF". Shorter input gives an empty string, and non-digits
        /// make int.Parse throw.
        /// </summary>
        private static string DecIpeiToHex(string decimalIpei)
        {
            if (decimalIpei.Length < 13)
            {
                return "";
            }
            var major = decimalIpei.Substring(0, 5);
            var minor = decimalIpei.Substring(6, 7);
            var m1 = int.Parse(major);
            var m2 = int.Parse(minor);
            var result = "0" + m1.ToString("X4") + m2.ToString("X5");
            return result;
        }

        /// <summary>
        /// Turns the first ten hex digits into five "0x"-prefixed lowercase bytes, e.g.
        /// "03039000FF" gives "0x03,0x03,0x90,0x00,0xff". Short or non-hex input returns an error
        /// text instead of a value.
        /// </summary>
        private static string CommaSeparatedHexIpei(string hexIpei)
        {
            if (hexIpei.Count() < 10)
            {
                return "error: hex ipei has not 10 digits";
            }

            if (!hexIpei.All(c => "0123456789abcdefABCDEF".Contains(c)))
            {
                return "error: hex ipei contains any non-hex digit";
            }

            var result = string.Empty;
            for (var i = 0; i < 5; i++)
            {
                result += string.IsNullOrEmpty(result) ? "0x" : ",0x";
                result += hexIpei.Substring(i * 2, 2).ToLower();
            }
            return result;
        }

        /// <summary>
        /// Works like CommaSeparatedHexIpei but for six bytes of a twelve-digit MAC; characters
        /// past the twelfth are checked for hex but not written.
        /// </summary>
        private static string CommaSeparatedMac(string mac)
        {
            if (mac.Count() < 12)
            {
                return "error: MAC has not 12 digits";
            }

            if (!mac.All(c => "0123456789abcdefABCDEF".Contains(c)))
            {
                return "error: MAC contains any non-hex digit";
            }

            string result=string.Empty;
            for (var i = 0; i < 6; i++)
            {
                result += string.IsNullOrEmpty(result) ? "0x" : ",0x";
                result += mac.Substring(i * 2, 2).ToLower();
            }


            return result;
        }
        #endregion
    }
}
