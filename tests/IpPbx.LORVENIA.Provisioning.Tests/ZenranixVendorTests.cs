/*
 * Checks ZenranixVendor for DECT base stations. From the user agent and the requested file it
 * builds a DeviceContext, whose Builder turns a template and a system-wide DeviceConfiguration
 * into %KEY%:value lines. The system configuration carries the handsets as linked configurations
 * and a firmware target for each base model. What a base receives depends on whether its MAC
 * equals MasterBaseMacAddress and whether its firmware already matches its target. Unknown models,
 * other vendors' user agents and unexpected file names yield no context.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.LORVENIA.Provisioning.Zenranix;
using Xunit;

namespace IpPbx.LORVENIA.Provisioning.Tests
{
    public class ZenranixVendorTests
    {
        private const string MasterBaseMac = "00:08:7B:12:34:56";
        private const string ProvisioningUrl = "https://pbx.example.test:9100/ippbx/client/v1.0/device/provision/";

        /// <summary>
        /// Each handset is identified by its IPEI and gets SIP credentials and a display name
        /// derived from its user id.
        /// </summary>
        private static DeviceConfiguration Handset(string ipei, string sipUserId)
        {
            return new DeviceConfiguration
            {
                DeviceInfo = new DeviceInfoConfiguration { Ipei = ipei },
                SipCredentials = new SipCredentialsConfiguration { SipUserId = sipUserId, SipPassword = "pw" + sipUserId },
                UserConfiguration = new UserConfiguration { LoggedIn = true, DisplayName = "User " + sipUserId },
                LabelConfiguration = new LabelConfiguration { LabelUnassigned = "free" },
                SipConfiguration = new SipConfiguration()
            };
        }

        /// <summary>
        /// The firmware list gives each base model a target version. A base reporting a different
        /// version in its user agent is sent that target first.
        /// </summary>
        private static DeviceConfiguration DectSystem(params DeviceConfiguration[] handsets)
        {
            return new DeviceConfiguration
            {
                DeviceInfo = new DeviceInfoConfiguration { DectSystemId = 7, FriendlyName = "Office" },
                GlobalConfiguration = new GlobalConfiguration { ServerAddress = "pbx.example.test", TransportMode = "tls" },
                AutoProvisioning = new AutoProvisioningConfiguration { MasterBaseMacAddress = MasterBaseMac, ProvisioningUrl = ProvisioningUrl },
                LdapConfiguration = new LdapConfiguration { LdapServerAddress = "dc.example.test", LdapPort = 636, LdapBaseDn = "dc=example,dc=test" },
                LocalWebAccessPassword = "12345678",
                LanguageAndCultureConfiguration = new LanguageAndCultureConfiguration { Language = ProvisioningLanguage.German, Region = new RegionInfo("DE") },
                LinkedDeviceConfigurations = handsets.ToList(),
                FirmwareConfigurations = new List<FirmwareConfiguration>
                {
                    new FirmwareConfiguration { DeviceTypeId = "BS 600 L", DeviceTargetFirmwareVersion = "8.10.100", DeviceFirmwareDownloadUrl = "https://fw.example.test/d600/8663/8663_v0810_b0100.fwu" },
                    new FirmwareConfiguration { DeviceTypeId = "BS 600 S", DeviceTargetFirmwareVersion = "8.00.100", DeviceFirmwareDownloadUrl = "https://fw.example.test/d600/9431/9431_v0800_b0100.fwu" }
                }
            };
        }

        private static DeviceContext Context(string userAgent, string filename, string ext)
        {
            return new ZenranixVendor().GetDeviceContext(new TestLog(), userAgent, filename, ext, new Dictionary<string, string>());
        }

        [Fact]
        public void SingleCellBaseGetsItsSystemWithHandsetsInDoublingGroups()
        {
            // The MAC in this user agent equals MasterBaseMac, so this is the primary base, and
            // its 8.00.100 firmware already matches the BS 600 S target.
            var context = Context("Zenranix DECT BS 600 S/8.00.100 MAC00087B123456", "00087b123456", "cfg");
            Assert.Equal("mac_zenranix.cfg", context.TemplateFileName);

            // Template lines whose key the builder knows are rewritten in place, and unknown keys
            // such as %KEEP_ME% are kept unchanged.
            var template = TestLog.Reader("%LANGUAGE_ID%:0x00\n%KEEP_ME%:1\n");
            var config = DectSystem(Handset("0001200000042", "1001"), Handset("0001200000043", "1002"), Handset("0001200000044", "1003"));
            var lines = TestLog.ReadLines(context.Builder.GetProvisioning(template, config, context));

            // German is written as 0x05, replacing the template's 0x00.
            Assert.Equal("%LANGUAGE_ID%:0x05", lines[0]);
            Assert.Equal("%KEEP_ME%:1", lines[1]);
            // The primary base of this system gets network sync turned off.
            Assert.Contains("%NETWORK_SYNC_ENABLE%:0x00", lines);
            Assert.Contains("%NETWORK_CONFIGURATION_SERVER%:\"" + ProvisioningUrl + "\"", lines);
            Assert.Contains("%LDAP_TLS%:0x01", lines);
            // The target version 8.00.100 is written as 800, and 8.10.100 as 810 in the next test.
            Assert.Contains("%FP_FWU_SW_VERSION%:800", lines);
            Assert.StartsWith("%SRV_SIP_TRANSPORT%:0x04,0x01", lines.Single(x => x.StartsWith("%SRV_SIP_TRANSPORT%")));
            // Three handsets: groups of 1 and 2, each a complete IPEI block.
            Assert.Equal(new[] { "%IPEI_START%:0000C0002A", "%IPEI_START%:0000C0002B,0000C0002C" }, lines.Where(x => x.StartsWith("%IPEI_START%")));
            // Within a group, the SIP names are listed in handset order and separated by commas.
            Assert.Contains("%SUBSCR_SIP_UA_DATA_SIP_NAME%:\"1002\",\"1003\"", lines);
            // Each group closes with its own %IPEI_END% line.
            Assert.Equal(2, lines.Count(x => x == "%IPEI_END%"));
        }

        [Fact]
        public void SlaveBaseOfMultiCellSystemGetsOnlyFirmwareUntilItIsCurrent()
        {
            // MAC 00087B654321 differs from MasterBaseMac, so this base is not the primary one.
            // Its 8.00.100 firmware is older than the BS 600 L target of 8.10.100. The file name
            // mac_zenranix is accepted in place of the bare MAC.
            var context = Context("Zenranix DECT BS 600 L/8.00.100 MAC00087B654321", "mac_zenranix", "cfg");

            // While its firmware is outdated, the base gets the firmware and its web password but
            // no sync or web page settings.
            var outdated = TestLog.ReadLines(context.Builder.GetProvisioning(TestLog.Reader(""), DectSystem(), context));
            Assert.Contains("%FP_FWU_SW_VERSION%:810", outdated);
            Assert.Contains("%LOCAL_HTTP_SERVER_AUTH_PASS%:\"12345678\"", outdated);
            Assert.DoesNotContain(outdated, x => x.StartsWith("%NETWORK_SYNC") || x.StartsWith("%LOCAL_HTTP_SERVER_TEMPLATE_TITLE%"));

            // Once the reported version equals the target, the full configuration for a
            // non-primary base follows.
            var current = Context("Zenranix DECT BS 600 L/8.10.100 MAC00087B654321", "mac_zenranix", "cfg");
            var lines = TestLog.ReadLines(current.Builder.GetProvisioning(TestLog.Reader(""), DectSystem(), current));
            Assert.Contains("%NETWORK_SYNC_CHAIN_ID%:10007", lines);
            Assert.Contains("%NETWORK_SYNC_ENABLE%:0x01", lines);
            // Only the primary base is told where the configuration server is.
            Assert.DoesNotContain(lines, x => x.StartsWith("%NETWORK_CONFIGURATION_SERVER%"));
        }

        [Fact]
        public void A600LBaseIsKnownByTheMacInItsBracketedUserAgent()
        {
            // This user agent form puts its fields in brackets. The MAC is dash-separated, and the
            // model "DECT 600 L" maps to the device type BS 600 L.
            var context = Context("(Device=Zenranix DECT 600 L/8.10.100)(IP=192.168.1.20)(MAC=00-08-7B-65-43-21)(HW=5)", "mac_zenranix", "cfg");

            Assert.Equal("BS 600 L", context.DeviceTypeId);
            // The MAC is compared in lower case, so only its bytes and separators are fixed, not
            // its letter case.
            Assert.Equal("00:08:7b:65:43:21", context.MacAddress.ToLowerInvariant());
        }

        [Fact]
        public void UnknownDevicesFilesAndVendorErrorsAreRefused()
        {
            // The model HS 999 is not supported, so the request is refused even though the vendor
            // prefix matches.
            Assert.Null(Context("Zenranix DECT HS 999/8.00.100 MAC00087B123456", "00087b123456", "cfg"));
            // A user agent from another vendor is refused even with the vendor's own file name.
            Assert.Null(Context("Yealink SIP-T54W 96.87.133.2 00:15:65:c0:db:6e", "mac_zenranix", "cfg"));
            // The file name "other" is neither the base's MAC nor mac_zenranix, so the request is
            // refused.
            Assert.Null(Context("Zenranix DECT BS 600 S/8.00.100 MAC00087B123456", "other", "cfg"));

            var error = new ZenranixVendor().GetVendorSpecificError(VelvodexProvisioningError.LinkedDeviceNotFound);
            // A missing linked device is answered with 412 Precondition Failed.
            Assert.Equal(HttpStatusCode.PreconditionFailed, error.HttpStatusCode);
        }
    }
}
