/*
 * Runs YeaLinkVendor against the templates in its shipped package and checks the text
 * configuration it writes for one phone model. A DeviceContext is first derived from the user
 * agent, the requested file name and the extension. Its Builder then fills the template named by
 * the context from a DeviceConfiguration, optionally merged with administrator parameters. Further
 * tests cover the call journal, which is written as XML and read back with XmlSerializer. The
 * OpenVPN files are checked by walking the tar archive header by header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.LORVENIA.Provisioning.Yealink;
using Xunit;

namespace IpPbx.LORVENIA.Provisioning.Tests
{
    public class YeaLinkVendorTests
    {
        private const string UserAgent = "Yealink SIP-T54W 96.87.133.2 00:15:65:c0:db:6e";

        /// <summary>The vendor package as shipped: templates are found through its manifest.</summary>
        private static StreamReader PackageTemplate(string templateFileName)
        {
            // Walks up from the test output folder to the folder holding Backend.sln, so the tests
            // must run from inside the source tree.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
            {
                dir = dir.Parent;
            }

            var package = Path.Combine(dir.FullName, "IpPbx.LORVENIA.Provisioning.Yealink", "package");
            // Requiring the template to be listed in content.xml fails a test when a template
            // exists on disk but is not part of the package.
            Assert.Contains(templateFileName, Content.DeserializeFromFile(Path.Combine(package, "content.xml")).Templates);
            return new StreamReader(Path.Combine(package, templateFileName));
        }

        private static DeviceContext Context(string filename, string ext)
        {
            // No extra request parameters are passed, so only the user agent, file name and
            // extension choose the context.
            return new YeaLinkVendor().GetDeviceContext(new TestLog(), UserAgent, filename, ext, new Dictionary<string, string>());
        }

        private static DeviceConfiguration Phone()
        {
            // Describes one logged-in user with TLS transport and German language. Its two keys
            // are given out of index order; the expected output still lists key 1 first.
            return new DeviceConfiguration
            {
                SipCredentials = new SipCredentialsConfiguration { SipUserId = "1001", SipPassword = "secret" },
                GlobalConfiguration = new GlobalConfiguration { ServerAddress = "pbx.example.test", TransportMode = "tls" },
                AutoProvisioning = new AutoProvisioningConfiguration { ProvisioningUrl = "https://pbx.example.test:9100/ippbx/client/v1.0/device/provision/" },
                LanguageAndCultureConfiguration = new LanguageAndCultureConfiguration { Language = ProvisioningLanguage.German },
                LocalWebAccessPassword = "12345678",
                UserConfiguration = new UserConfiguration { LoggedIn = true, DisplayName = "Anna" },
                LabelConfiguration = new LabelConfiguration { LabelUnassigned = "free" },
                KeyConfigurations = new List<KeyConfiguration>
                {
                    new KeyConfiguration { KeyIndex = 2, Function = DeviceKeyFunction.SubscriberKey, Number = "+4923112345", Label = "Office" },
                    new KeyConfiguration { KeyIndex = 1, Function = DeviceKeyFunction.BusyLamp, Number = "1002", Label = "Ben", IsInternalNumber = true }
                }
            };
        }

        [Fact]
        public void PhoneGetsItsAccountAndKeys()
        {
            // The file name "mac" holds no address, so the MAC and model asserted next come from
            // the user agent.
            var context = Context("mac", "cfg");
            Assert.Equal("00:15:65:c0:db:6e", context.MacAddress);
            Assert.Equal("SIP-T54W", context.DeviceTypeId);

            var lines = TestLog.ReadLines(context.Builder.GetProvisioning(PackageTemplate(context.TemplateFileName), Phone(), context));

            Assert.Equal("#!version:1.0.0.1", lines[0]);
            Assert.Contains("account.1.enable = 1", lines);
            Assert.Contains("account.1.label = Anna", lines);
            Assert.Contains("account.1.user_name = 1001", lines);
            Assert.Contains("account.1.password = secret", lines);
            Assert.Contains("account.1.sip_server.1.address = pbx.example.test", lines);
            // The value 2 is what the builder writes for TransportMode "tls".
            Assert.Contains("account.1.sip_server.1.transport_type = 2", lines);
            // Filtering to the two type values checks both their order and that no other key
            // received them. BusyLamp on key 1 gives 16, and SubscriberKey on key 2 gives 13.
            Assert.Equal(new[] { "linekey.1.type = 16", "linekey.2.type = 13" }, lines.Where(x => x.EndsWith(".type = 16") || x.EndsWith(".type = 13")));
            Assert.Contains("linekey.2.value = +4923112345", lines);
        }

        [Fact]
        public void CustomParametersYieldToTheDeviceUnlessTheyOverwrite()
        {
            var context = Context("common", "cfg");
            // The sections start at "##--boundary" lines. mode:default values give way to the
            // builder's own values, and mode:overwrite values replace them. models: or devices:
            // limits a section to matching phones.
            var custom = TestLog.Reader(string.Join("\n",
                "## administrator's parameters",
                "##--boundary mode:default",
                "lang.gui = French",
                "##--boundary mode:overwrite models:SIP-T54W",
                "static.security.user_password = admin:custom",
                "##--boundary mode:overwrite devices:00:15:65:00:00:01",
                "features.dnd.enable = 1"));

            var lines = TestLog.ReadLines(context.Builder.GetProvisioning(PackageTemplate(context.TemplateFileName), Phone(), context, custom));

            // The default-mode French loses to the German from the configuration.
            Assert.Contains("lang.gui = German", lines);
            // This overwrite section names this phone's model SIP-T54W, so its value wins over the
            // builder's own.
            Assert.Contains("static.security.user_password = admin:custom", lines);
            Assert.Contains("static.auto_provision.server.url = https://pbx.example.test:9100/ippbx/client/v1.0/device/provision/", lines);
            // The do-not-disturb line is absent because its section names a different MAC. No
            // ldap. lines appear because Phone() sets no LdapConfiguration.
            Assert.DoesNotContain(lines, x => x.StartsWith("features.dnd.enable") || x.StartsWith("ldap."));
        }

        [Fact]
        public void CallJournalSortsCallsIntoPlacedReceivedAndMissed()
        {
            // The file name CallJournal with no extension asks for the journal, which is served as
            // XML.
            var context = Context("CallJournal", string.Empty);
            Assert.Equal("application/xml", context.WebContentType);

            // An outgoing call counts as placed even when its state is Missed. Only the incoming
            // missed call is listed as missed, and the successful incoming call is listed as
            // received.
            var calls = new List<Call>
            {
                new Call { CallId = 1, Direction = CallDirection.Outgoing, State = CallState.Missed, CalledNumber = "200" },
                new Call { CallId = 2, Direction = CallDirection.Incoming, State = CallState.Missed, CallingNumber = "300" },
                new Call { CallId = 3, Direction = CallDirection.Incoming, State = CallState.Successful, CallingNumber = "400", CalledNumber = "100" }
            };
            var journal = context.Builder.FormatCallJournal(calls);
            // Rewound before deserialising, in case the stream is left at the end of what was
            // written.
            journal.Position = 0;
            var callLogs = (CallLogs)new XmlSerializer(typeof(CallLogs)).Deserialize(journal);

            Assert.Equal("200", callLogs.Placed.Single().PhoneNumber);
            Assert.Equal("300", callLogs.Missed.Single().PhoneNumber);
            // A received call is identified by the called extension in the x-ippbx-ext= form, not
            // by the caller's number.
            Assert.Equal("x-ippbx-ext=100", callLogs.Received.Single().UserId);
        }

        [Fact]
        public void OpenVpnFilesPointThePhoneAtItsArchive()
        {
            // The template is empty, so everything in the files comes from the
            // OpenVpnDeviceConfig.
            var files = new YeaLinkVendor().GetOpenVpnDeviceProvisioning(TestLog.Reader(""), new OpenVpnDeviceConfig
            {
                MacAddress = "00:15:65:C0:DB:6E",
                Protocol = "UDP",
                PublicHost = "vpn.example.test",
                PublicPort = 1194,
                CertificateChain = "CA",
                Certificate = "CERT",
                PrivateKey = "KEY",
                VelvodexRps = "https://rps.example.test/",
                ProvisioningUrl = "https://pbx.example.test:9100/ippbx/client/v1.0/device/provision/"
            }).FileList;

            // The upper-case, colon-separated MAC becomes the bare lower-case file name
            // 001565c0db6e.
            var cfg = Encoding.UTF8.GetString(files.Single(x => x.Extension == "cfg" && x.Name == "001565c0db6e").Data);
            // The archive URL is the VelvodexRps base followed by the bare MAC and _openvpn.tar.
            Assert.Contains("static.openvpn.url = https://rps.example.test/001565c0db6e_openvpn.tar\n", cfg);

            // ustar entries: name at 0, octal size at 124, data padded to 512-byte blocks.
            var tar = files.Single(x => x.Extension == "tar").Data;
            var entries = new Dictionary<string, string>();
            // A ustar archive ends with zero-filled blocks, so a header whose first name byte is 0
            // stops the walk.
            for (var offset = 0; tar[offset] != 0; )
            {
                var name = Encoding.ASCII.GetString(tar, offset, 100).TrimEnd('\0');
                // The size field holds 11 octal digits; a 4-byte entry reads as 00000000004.
                var size = Convert.ToInt32(Encoding.ASCII.GetString(tar, offset + 124, 11), 8);
                entries[name] = Encoding.ASCII.GetString(tar, offset + 512, size);
                // The next header follows the 512-byte header and the data rounded up to whole
                // blocks. A 4-byte entry moves the offset by 512 + 512 = 1024, and a 513-byte
                // entry by 512 + 1024.
                offset += 512 + (size + 511) / 512 * 512;
            }
            // Nothing is removed from the dictionary, so its keys keep insertion order, and this
            // also checks the entries' order in the archive.
            Assert.Equal(new[] { "vpn.cnf", "keys/ca.crt", "keys/client.crt", "keys/client.key" }, entries.Keys);
            Assert.Contains("remote vpn.example.test 1194\n", entries["vpn.cnf"]);
            // The Protocol "UDP" is written in lower case.
            Assert.Contains("proto udp\n", entries["vpn.cnf"]);
        }
    }
}
