/*
 * Builds the provisioning files these desk phones download and recognizes the phones by user agent
 * and MAC address. An HTTP user agent is parsed into vendor, model, firmware and MAC.
 * GetDeviceContext combines that with the requested file name into a DeviceContext whose Builder
 * is a new instance carrying the request's logger. That builder's GetProvisioning reads a template
 * into a numbered line dictionary, lets SetParam replace or append "key = value" lines, and writes
 * the lines back in key order. The redirect service gets either a small redirect .cfg or a .cfg
 * plus an OpenVPN tar archive built in memory, and FormatCallJournal serializes calls as XML.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;

    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Exported through MEF as the provisioning file builder of Yealink desk phones. It also
    /// answers device type queries for the same vendor. Configuration files are Yealink's
    /// "key = value" lines: the template's lines are kept and the device's settings are set into
    /// them.
    /// </summary>
    [Export(typeof(IProvisioningFileBuilder))]
    public class YeaLinkVendor : IProvisioningFileBuilder, IDeviceTypeInfo
    {
        #region fields

        /// <summary>
        /// Passed as the expected vendor when SIP user agents are parsed, and set as VendorName on
        /// every redirect service result.
        /// </summary>
        private const string VendorName = "Yealink";
        /// <summary>
        /// Compared against a MAC only after CleanMac has removed separators and lowercased it, so
        /// the prefix is written as bare hex digits.
        /// </summary>
        private const string MacAddressPrefix = "001565";
        /// <summary>
        /// Used as the first line of a .cfg that has no template lines to start from.
        /// </summary>
        private const string ConfigVersionLine = "#!version:1.0.0.1";

        /// <summary>
        /// "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e": group 1 is the vendor, group 2 the
        /// model, group 3 the firmware version and group 4 the MAC address.
        /// </summary>
        private const string HttpUserAgentRegex = @"^\s*(Yealink)\s+(\S+)\s+([0-9.]+)\s+((?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2})";
        /// <summary>
        /// Like the HTTP pattern but without the MAC group, since only the first three groups are
        /// read from SIP user agents.
        /// </summary>
        private const string SipUserAgentRegex = @"^\s*(Yealink)\s+(\S+)\s+([0-9.]+)";

        /// <summary>
        /// UTF-8 without a byte order mark, used for the .cfg files and for the call journal XML
        /// alike.
        /// </summary>
        private static readonly Encoding FileEncoding = new UTF8Encoding(false);

        /// <summary>
        /// Its positions point at the SIP pattern's groups: 1 is the vendor, 2 the product name and
        /// 3 the firmware version.
        /// </summary>
        private readonly SipUserAgentRegExpression _sipUserAgentRegExpression = new SipUserAgentRegExpression { RegularExpression = SipUserAgentRegex, VendorPosition = 1, ProductNamePosition = 2, FirmwareVersionPosition = 3 };
        /// <summary>
        /// Consulted for model support, for mTLS support and for which models accept a custom
        /// parameter file.
        /// </summary>
        private readonly YealinkDevices _devices = new YealinkDevices();
        /// <summary>
        /// Null in the MEF instance; the class checks it for null before tracing, and otherwise
        /// only passes it on to the custom parameter parser.
        /// </summary>
        private readonly ILog _logger;

        #endregion

        #region constructors

        /// <summary>
        /// Used by MEF; this instance has no logger.
        /// </summary>
        public YeaLinkVendor()
        {
        }

        /// <summary>
        /// Called only from GetDeviceContext, so that the builder handed out per request traces
        /// through that request's logger.
        /// </summary>
        private YeaLinkVendor(ILog logger)
        {
            _logger = logger;
        }

        #endregion

        #region user agents and device context

        /// <summary>
        /// Returns null, not an empty string, when the user agent is not one of these phones or the
        /// model is unsupported.
        /// </summary>
        public string GetMacAddressFromHttpUserAgentString(ILog logger, string userAgent)
        {
            return GetYealinkUserAgentData(userAgent)?.MacAddress;
        }

        /// <summary>
        /// Null for another vendor's user agent and for a model that is not in the device list.
        /// The MAC address is returned lowercase with colons.
        /// </summary>
        public UserAgentData GetYealinkUserAgentData(string userAgent)
        {
            // Null or empty input returns null before the regex runs.
            if (string.IsNullOrEmpty(userAgent))
            {
                return null;
            }

            // IgnoreCase lets a lowercase vendor word or uppercase hex MAC match, while group 1
            // keeps the casing as sent.
            var match = Regex.Match(userAgent, HttpUserAgentRegex, RegexOptions.IgnoreCase);
            // A well-formed user agent of a model missing from the device list counts as no match
            // at all.
            if (!match.Success || !_devices.IsPhoneTypeSupported(match.Groups[2].Value))
            {
                return null;
            }

            // The MAC is lowercased here, but its colons are kept; callers needing bare hex strip
            // them.
            return new UserAgentData(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value.ToLowerInvariant());
        }

        /// <summary>
        /// Returns null for a foreign or unsupported user agent and for a file name that
        /// ContextSettings does not know.
        /// </summary>
        public DeviceContext GetDeviceContext(ILog logger, string userAgent, string filename, string ext, IDictionary<string, string> parameters)
        {
            // The HTTP pattern demands a trailing MAC, so a user agent without one yields no
            // context.
            var userAgentData = GetYealinkUserAgentData(userAgent);
            if (userAgentData == null)
            {
                return null;
            }

            // The boot file is requested as "<mac>.boot" with the MAC's bare hex digits.
            var contextSettings = ContextSettings.GetContextSettings(userAgentData.MacAddress.Replace(":", ""), filename, ext, parameters);
            // The request is unknown here, so it is traced at Info and null goes back to the
            // caller.
            if (contextSettings == null)
            {
                // This traces through the logger parameter; the instance's own _logger is not used
                // here.
                logger.Trace(TraceLevel.Info, "GetDeviceContext", "Unknown Yealink request from " + userAgent + " for file " + filename + "." + ext);
                return null;
            }

            // A desk phone has no linked devices.
            return new DeviceContext
            {
                Builder = new YeaLinkVendor(logger),
                Scope = contextSettings.Scope,
                DataScope = contextSettings.DataScope,
                LinkedDeviceId = string.Empty,
                LinkedDeviceClasses = new List<DeviceClass>(),
                LinkedDeviceScope = DataScope.Unknown,
                WebContentType = contextSettings.ContentType,
                Vendor = userAgentData.Vendor,
                MacAddress = userAgentData.MacAddress,
                DeviceTypeId = userAgentData.PhoneType,
                FirmwareVersion = userAgentData.Version,
                TemplateFileName = contextSettings.FileName,
                UpdateDevice = contextSettings.UpdateDevice,
                Parameters = contextSettings.Parameters,
                Supports_mTls = _devices.Get(userAgentData.PhoneType).Supports_mTls
            };
        }

        /// <summary>
        /// Desk phones have no linked devices.
        /// </summary>
        public DeviceContext GetLinkedDeviceContext(DeviceContext parentDeviceContext, string ipei, string macAddress, string deviceTypeId, string firmwareVersion)
        {
            // Always null for this vendor.
            return null;
        }

        /// <summary>
        /// Unlike the HTTP variant, this one returns an empty string when there is no match, and
        /// the same MAC-bearing pattern is required.
        /// </summary>
        public string GetMacAddressFromSipUserAgentString(string userAgent)
        {
            // A SIP user agent without a trailing MAC therefore yields an empty string.
            return GetYealinkUserAgentData(userAgent)?.MacAddress ?? string.Empty;
        }

        public bool TryParseSipUserAgentString(string userAgent, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId)
        {
            // Matching and the vendor check are left to SipUserAgentRegExpression, which is set up
            // with the SIP pattern's group positions.
            return _sipUserAgentRegExpression.TryParseSipUserAgentStringAndCheckVendor(userAgent, VendorName, out sipUserAgentRegExpression, out deviceTypeId);
        }

        /// <summary>
        /// Separators are removed first, so "00:15:65:..", "00-15-65-.." and "001565.." all pass.
        /// All Yealink phones have an OpenVPN client.
        /// </summary>
        public bool IsVendorMacAddress(string macAddress, out bool supportsOpenVpn)
        {
            // The out value and the return value are the same, so every recognized MAC also
            // reports OpenVPN support. Example: "00:15:65:C0:DB:6E" cleans to "001565c0db6e",
            // which starts with the prefix.
            supportsOpenVpn = CleanMac(macAddress).StartsWith(MacAddressPrefix, StringComparison.OrdinalIgnoreCase);
            return supportsOpenVpn;
        }

        public ICollection<VendorDeviceInfo> GetSupportedDeviceInfos()
        {
            // The same list from the device table backs both the supported-device list and the
            // custom-parameter filter below.
            return _devices.GetAllVendorDeviceInfos();
        }

        public IDeviceTypeInfo GetDeviceTypeInfo()
        {
            return this;
        }

        public IEnumerable<string> GetCustomParamterSupportingDeviceIds()
        {
            // Materialized with ToList, so callers get a fixed snapshot of the model ids flagged
            // SupportCustomFile.
            return _devices.GetAllVendorDeviceInfos().Where(x => x.SupportCustomFile).Select(x => x.DeviceTypeId).ToList();
        }

        public ProvisioningError GetVendorSpecificError(VelvodexProvisioningError velvodexProvisioningError)
        {
            // Every vendor-neutral error, whatever its value, becomes HTTP 500 with the same text.
            return new ProvisioningError(HttpStatusCode.InternalServerError, "Unexpected error!");
        }

        #endregion

        #region configuration files

        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext)
        {
            // With no custom parameter file, only the template and the device's settings shape the
            // result.
            return GetProvisioning(defaultConfigFile, config, deviceContext, null);
        }

        /// <summary>
        /// common.cfg and mac.cfg are built from the template and the device's settings; the
        /// administrator's custom parameters apply to both. Blocks in default mode are set first,
        /// so the device's settings replace them, blocks in overwrite mode last. Every other file
        /// is served as the vendor package holds it.
        /// </summary>
        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext, StreamReader customParameterFile)
        {
            // The MEF instance has no logger, so only the per-request builder traces here.
            _logger?.Trace(TraceLevel.Verbose, "GetProvisioning", "() " + deviceContext.TemplateFileName);

            var result = new MemoryStream();
            // The template name decides the branch, so both .cfg builds depend on ContextSettings
            // naming the template as CommonFilename or MacFilename.
            var isCommon = deviceContext.TemplateFileName == ContextSettings.CommonFilename;
            if (isCommon || deviceContext.TemplateFileName == ContextSettings.MacFilename)
            {
                // Every template line is kept, comments and blank lines included, so untouched
                // keys stay as the vendor package ships them.
                var configList = RetrieveConfigLines(defaultConfigFile);
                var customParameters = customParameterFile == null
                    ? new List<CustomParameterConfigInformation>()
                    : new YeaLinkCustomParamaterParser(_logger).ParseConfigfile(customParameterFile, deviceContext);

                // A default-mode value is set first, so a device setting with the same key
                // replaces that line. A default-mode key the device code never sets survives.
                ApplyCustomParameters(configList, customParameters, BoundaryMode.Default);
                if (isCommon)
                {
                    ConfigureCommon(configList, config, deviceContext);
                }
                else
                {
                    ConfigureDevice(configList, config);
                }
                // Overwrite-mode values run after the device settings, so for a key both set, the
                // custom value is what the phone reads.
                ApplyCustomParameters(configList, customParameters, BoundaryMode.Overwrite);

                WriteConfigLines(result, configList);
            }
            else
            {
                // The bytes go through unchanged from the reader's base stream, without decoding.
                defaultConfigFile.BaseStream.CopyTo(result);
            }

            // Logging copies the stream and leaves its position at the end.
            LogProvisioningFile(result, deviceContext);
            // Rewound last so the caller reads from the start whether or not a logger copied the
            // stream.
            result.Position = 0;
            return result;
        }

        private static void ConfigureCommon(Dictionary<int, string> configList, DeviceConfiguration config, DeviceContext deviceContext)
        {
            // Written on every build, so the phone's next provisioning round goes to the URL of
            // this configuration.
            SetParam(configList, "static.auto_provision.server.url", config.AutoProvisioning.ProvisioningUrl);

            // With no firmware entry for this model, the template's firmware URL line is left as
            // it is.
            var firmware = config.FirmwareConfigurations.FirstOrDefault(x => x.DeviceTypeId == deviceContext.DeviceTypeId);
            if (firmware != null)
            {
                SetParam(configList, "static.firmware.url", firmware.DeviceFirmwareDownloadUrl);
            }

            SetParam(configList, "lang.gui", config.LanguageAndCultureConfiguration.Language.ToString());
            SetParam(configList, "lang.wui", config.LanguageAndCultureConfiguration.Language.ToString());
            // The web login value is the fixed account name "admin" joined to the configured
            // password with a colon.
            SetParam(configList, "static.security.user_password", "admin:" + config.LocalWebAccessPassword);

            var ldap = config.LdapConfiguration;
            // With no LDAP server address, every ldap line keeps its template value.
            if (ldap != null && !string.IsNullOrEmpty(ldap.LdapServerAddress))
            {
                SetParam(configList, "ldap.enable", "1");
                SetParam(configList, "ldap.host", ldap.LdapServerAddress);
                SetParam(configList, "ldap.port", ldap.LdapPort.ToString());
                // LDAPS on port 636, plain LDAP on any other port.
                SetParam(configList, "ldap.tls_mode", ldap.LdapPort == 636 ? "2" : "0");
                // A null base DN, user or password becomes an empty value, so the line still
                // replaces any template value.
                SetParam(configList, "ldap.base", ldap.LdapBaseDn ?? string.Empty);
                SetParam(configList, "ldap.user", ldap.LdapUsername ?? string.Empty);
                SetParam(configList, "ldap.password", ldap.LdapPassword ?? string.Empty);
                // The percent sign is the placeholder the phone fills with the typed search text.
                SetParam(configList, "ldap.name_filter", "(|(displayName=%)(ipPhone=%)(telephoneNumber=%))");
                SetParam(configList, "ldap.number_filter", "(|(ipPhone=%)(telephoneNumber=%))");
                SetParam(configList, "ldap.name_attr", "displayName");
                SetParam(configList, "ldap.numb_attr", "ipPhone telephoneNumber");
            }
        }

        /// <summary>
        /// Account 1 carries the device's SIP registration; a device that is not logged in shows
        /// the unassigned label. Keys of the phone itself are line keys, keys of module n are
        /// expansion module keys.
        /// </summary>
        private static void ConfigureDevice(Dictionary<int, string> configList, DeviceConfiguration config)
        {
            // A logged-in user's display name labels the account; otherwise the unassigned label
            // from the configuration is used.
            var label = config.UserConfiguration.LoggedIn ? config.UserConfiguration.DisplayName : config.LabelConfiguration.LabelUnassigned;
            // Credentials count only with a non-empty SIP password; without one, the account is
            // disabled.
            var hasCredentials = config.SipCredentials != null && !string.IsNullOrEmpty(config.SipCredentials.SipPassword);

            SetParam(configList, "account.1.enable", hasCredentials ? "1" : "0");
            SetParam(configList, "account.1.label", label);
            SetParam(configList, "account.1.display_name", label);
            // Without credentials, the template's user name, auth name and password lines are not
            // touched.
            if (hasCredentials)
            {
                SetParam(configList, "account.1.user_name", config.SipCredentials.SipUserId);
                SetParam(configList, "account.1.auth_name", config.SipCredentials.SipUserId);
                SetParam(configList, "account.1.password", config.SipCredentials.SipPassword);
            }
            SetParam(configList, "account.1.sip_server.1.address", config.GlobalConfiguration.ServerAddress);
            // The transport name becomes the phone's numeric code, for example "TLS" becomes "2".
            SetParam(configList, "account.1.sip_server.1.transport_type", ConvertSipTransportMode(config.GlobalConfiguration.TransportMode));

            // Keys are sorted by module and then index, so keys new to the template are appended
            // in a stable order.
            foreach (var key in config.KeyConfigurations.OrderBy(x => x.KeyModule).ThenBy(x => x.KeyIndex))
            {
                // Example: module 0, index 3 gives "linekey.3"; module 2, index 5 gives
                // "expansion_module.2.key.5".
                var prefix = key.KeyModule == 0 ? "linekey." + key.KeyIndex : "expansion_module." + key.KeyModule + ".key." + key.KeyIndex;
                // The converted key type is written as its enum's integer value.
                SetParam(configList, prefix + ".type", ((int)YeaLinkLineKeyConverter.ConvertVelvodexLineKeyToYeaLinkLineKey(key.Function, key.IsInternalNumber)).ToString());
                SetParam(configList, prefix + ".value", key.Number ?? string.Empty);
                SetParam(configList, prefix + ".label", key.Label ?? string.Empty);
                // Every key is bound to account 1, the only account this method configures.
                SetParam(configList, prefix + ".line", "1");
            }
        }

        private static void ApplyCustomParameters(Dictionary<int, string> configList, IEnumerable<CustomParameterConfigInformation> customParameters, BoundaryMode mode)
        {
            // Parameter sets of the chosen mode are flattened in list order; for a repeated key,
            // SetParam leaves the last value.
            foreach (var parameter in customParameters.Where(x => x.boundaryMode == mode).SelectMany(x => x.parameter))
            {
                SetParam(configList, parameter.Key, parameter.Value);
            }
        }

        private static string ConvertSipTransportMode(string transportMode)
        {
            // Matching ignores case, and null counts as empty. Example: "TCP" gives "1", while
            // "udp", null or an unknown name gives "0".
            switch ((transportMode ?? string.Empty).ToLower())
            {
                case "tcp": return "1";
                case "tls": return "2";
                default: return "0";
            }
        }

        #endregion

        #region redirect and OpenVPN files

        /// <summary>
        /// "&lt;mac&gt;.cfg" that points the phone at the provisioning URL.
        /// </summary>
        public VelvodexRpsDeviceProvisioning GetRedirectDeviceProvisioning(RedirectDeviceConfig redirectDeviceConfig)
        {
            // The version line sits at key 0, so the URL appended by SetParam lands at key 1 and
            // is written after it.
            var configList = new Dictionary<int, string> { { 0, ConfigVersionLine } };
            SetParam(configList, "static.auto_provision.server.url", redirectDeviceConfig.ProvisioningUrl);

            return new VelvodexRpsDeviceProvisioning
            {
                VendorName = VendorName,
                FileList = new List<ProvisioningFile> { CreateConfigFile(CleanMac(redirectDeviceConfig.MacAddress), configList) }
            };
        }

        /// <summary>
        /// Two files for the redirect service: "&lt;mac&gt;.cfg" (the template with the VPN switched
        /// on, the provisioning URL and the archive's URL at the service) and the archive
        /// "&lt;mac&gt;_openvpn.tar" with the OpenVPN client configuration, the CA chain and the
        /// device's certificate and key, in the layout the phone's OpenVPN client reads.
        /// </summary>
        public VelvodexRpsDeviceProvisioning GetOpenVpnDeviceProvisioning(StreamReader defaultConfigFile, OpenVpnDeviceConfig openVpnDeviceConfig)
        {
            var mac = CleanMac(openVpnDeviceConfig.MacAddress);
            var archiveName = mac + "_openvpn";

            var configList = RetrieveConfigLines(defaultConfigFile);
            // An empty template still yields a file that starts with the version line.
            if (configList.Count == 0)
            {
                configList.Add(0, ConfigVersionLine);
            }
            SetParam(configList, "static.auto_provision.server.url", openVpnDeviceConfig.ProvisioningUrl);
            SetParam(configList, "static.network.vpn_enable", "1");
            // A trailing slash on the service address is trimmed before joining. Example: "rps/"
            // and MAC "001565aabbcc" give "rps/001565aabbcc_openvpn.tar".
            SetParam(configList, "static.openvpn.url", openVpnDeviceConfig.VelvodexRps.TrimEnd('/') + "/" + archiveName + ".tar");

            // Protocol defaults to udp when unset and is lowercased. The final empty element gives
            // the file a closing newline.
            var clientConfig = string.Join("\n",
                "client",
                "dev tun",
                "proto " + (openVpnDeviceConfig.Protocol ?? "udp").ToLower(),
                "remote " + openVpnDeviceConfig.PublicHost + " " + openVpnDeviceConfig.PublicPort,
                "resolv-retry infinite",
                "nobind",
                "persist-key",
                "persist-tun",
                "ca /config/openvpn/keys/ca.crt",
                "cert /config/openvpn/keys/client.crt",
                "key /config/openvpn/keys/client.key",
                "");

            // Entry names are the paths inside the archive, and a null certificate or key becomes
            // an empty file.
            var archive = CreateTarArchive(new Dictionary<string, string>
            {
                { "vpn.cnf", clientConfig },
                { "keys/ca.crt", openVpnDeviceConfig.CertificateChain },
                { "keys/client.crt", openVpnDeviceConfig.Certificate },
                { "keys/client.key", openVpnDeviceConfig.PrivateKey }
            });

            return new VelvodexRpsDeviceProvisioning
            {
                VendorName = VendorName,
                FileList = new List<ProvisioningFile>
                {
                    CreateConfigFile(mac, configList),
                    new ProvisioningFile { Name = archiveName, Extension = "tar", Data = archive }
                }
            };
        }

        private static ProvisioningFile CreateConfigFile(string name, Dictionary<int, string> configList)
        {
            // ToArray runs inside the using block, before the stream is disposed.
            using (var stream = new MemoryStream())
            {
                WriteConfigLines(stream, configList);
                return new ProvisioningFile { Name = name, Extension = "cfg", Data = stream.ToArray() };
            }
        }

        /// <summary>
        /// A POSIX (ustar) archive of text files.
        /// </summary>
        private static byte[] CreateTarArchive(IDictionary<string, string> files)
        {
            // The modification time is the current Unix time in octal, padded to the 11 digits of
            // the ustar mtime field, and is shared by all entries.
            var modified = Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0');
            using (var archive = new MemoryStream())
            {
                foreach (var file in files)
                {
                    var data = Encoding.ASCII.GetBytes(file.Value ?? string.Empty);
                    var header = new byte[512];
                    // The entry name fills the start of the 512-byte header, the ustar name field.
                    Encoding.ASCII.GetBytes(file.Key, 0, file.Key.Length, header, 0);
                    // The fields at offset 100 are mode 0644 and owner and group ids 0, each 7
                    // octal digits plus a NUL.
                    Encoding.ASCII.GetBytes("0000644\00000000\00000000\0", 0, 24, header, 100);
                    // The size field at 124 is the length in octal. Example: 1300 bytes gives
                    // "00000002424".
                    Encoding.ASCII.GetBytes(Convert.ToString(data.Length, 8).PadLeft(11, '0'), 0, 11, header, 124);
                    Encoding.ASCII.GetBytes(modified, 0, 11, header, 136);
                    // Type flag '0' marks a regular file.
                    header[156] = (byte)'0';
                    // The ustar magic "ustar" plus NUL, followed by version "00", at offset 257.
                    Encoding.ASCII.GetBytes("ustar\000", 0, 8, header, 257);

                    // The checksum is the byte sum of the header with its own field read as spaces.
                    Encoding.ASCII.GetBytes("        ", 0, 8, header, 148);
                    // The sum is written as six octal digits and a NUL; the eighth byte of the
                    // field keeps its space.
                    Encoding.ASCII.GetBytes(Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0", 0, 7, header, 148);

                    archive.Write(header, 0, header.Length);
                    archive.Write(data, 0, data.Length);
                    // Data is padded to a 512-byte boundary. Example: 1300 bytes gets 236 zero
                    // bytes; 1024 bytes gets none.
                    archive.Write(new byte[(512 - data.Length % 512) % 512], 0, (512 - data.Length % 512) % 512);
                }

                // Two zero blocks end the archive, as tar readers expect.
                archive.Write(new byte[1024], 0, 1024);
                return archive.ToArray();
            }
        }

        #endregion

        #region call journal

        /// <summary>
        /// Outgoing calls are placed calls; incoming ones are missed or received by their state.
        /// </summary>
        public Stream FormatCallJournal(ICollection<Call> calls)
        {
            // Each call goes into exactly one of the three lists.
            var callLogs = new CallLogs();
            foreach (var call in calls)
            {
                if (call.Direction == CallDirection.Outgoing)
                {
                    callLogs.AddPlaced(call);
                }
                else if (call.State == CallState.Missed)
                {
                    callLogs.AddMissed(call);
                }
                else
                {
                    callLogs.AddRecevied(call);
                }
            }

            var result = new MemoryStream();
            // CloseOutput is false, so disposing the XmlWriter leaves the MemoryStream open for
            // the caller.
            using (var writer = XmlWriter.Create(result, new XmlWriterSettings { Encoding = FileEncoding, CloseOutput = false }))
            {
                new XmlSerializer(typeof(CallLogs)).Serialize(writer, callLogs);
            }
            return result;
        }

        #endregion

        #region utils

        /// <summary>
        /// The copy goes to the logger, which takes ownership of it.
        /// </summary>
        private void LogProvisioningFile(MemoryStream memStream, DeviceContext deviceContext)
        {
            // Without a logger, nothing is copied and the stream's position is not touched.
            if (_logger != null)
            {
                var copyStream = new MemoryStream();
                // Rewound first, because the caller has just written to the stream and its
                // position is at the end.
                memStream.Position = 0;
                memStream.CopyTo(copyStream);
                _logger.Trace(copyStream, deviceContext);
            }
        }

        /// <summary>
        /// Lines are keyed 0..n-1 in file order, so SetParam can add new lines at key Count.
        /// </summary>
        private static Dictionary<int, string> RetrieveConfigLines(StreamReader configFile)
        {
            var configLines = new Dictionary<int, string>();
            string line;
            while ((line = configFile.ReadLine()) != null)
            {
                // Keys are assigned from Count as lines are added. An empty reader gives an empty
                // dictionary.
                configLines.Add(configLines.Count, line);
            }

            return configLines;
        }

        private static void WriteConfigLines(Stream stream, Dictionary<int, string> configList)
        {
            // The writer is flushed but not disposed, since disposing it would also close the
            // stream the caller still uses.
            var writer = new StreamWriter(stream, FileEncoding);
            foreach (var keyVal in configList.OrderBy(x => x.Key))
            {
                // Lines end with "\n" on any platform, and are written in key order rather than
                // the dictionary's enumeration order.
                writer.Write(keyVal.Value + "\n");
            }
            writer.Flush();
        }

        /// <summary>
        /// Replaces the first "name = ..." line, or adds one at the end.
        /// </summary>
        private static void SetParam(Dictionary<int, string> configList, string name, string value)
        {
            // Lines are always written as "name = value" with single spaces, whatever spacing the
            // template used.
            var newEntry = name + " = " + value;
            // Only text before the first '=' is compared, trimmed and ignoring case, so a
            // commented-out line such as "#lang.gui = 0" does not match "lang.gui".
            var kvp = configList.FirstOrDefault(x => x.Value.Contains("=") && x.Value.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            // A default KeyValuePair has a null Value, which marks that no line matched.
            if (kvp.Value != null)
            {
                configList[kvp.Key] = newEntry;
                return;
            }

            // Appending at Count relies on keys running 0..n-1. Example: with 12 lines, the new
            // line gets key 12 and is written last.
            configList.Add(configList.Count, newEntry);
        }

        private static string CleanMac(string macAddress)
        {
            // Example: "00-15-65-AA:BB:CC" becomes "001565aabbcc".
            return macAddress.Replace(":", "").Replace("-", "").ToLowerInvariant();
        }

        #endregion
    }
}
