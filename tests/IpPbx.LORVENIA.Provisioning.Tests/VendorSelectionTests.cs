/*
 * Loads the vendor plug-ins as the host does, by composing three assembly catalogs into an
 * [ImportMany] field, and checks how a request is routed to one of them. For a device context,
 * each plug-in is asked in turn and the first non-null answer wins. A device type goes to the
 * plug-in whose supported devices list it. A MAC address goes to the plug-in that owns its prefix,
 * which also reports whether the device uses OpenVPN.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using IpPbx.LORVENIA.Provisioning._Internal;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.LORVENIA.Provisioning.Yealink;
using IpPbx.LORVENIA.Provisioning.Zenranix;
using Xunit;

namespace IpPbx.LORVENIA.Provisioning.Tests
{
    /// <summary>
    /// The plug-ins as the host loads them (MEF catalogs, [ImportMany]) and asks them in turn.
    /// </summary>
    public class VendorSelectionTests
    {
        /// <summary>
        /// Set by ComposeParts in the constructor and null before that; xUnit builds a new instance
        /// per test, so every test sees a composed list.
        /// </summary>
        [ImportMany]
        private IEnumerable<IProvisioningFileBuilder> vendorImplementations = null;

        public VendorSelectionTests()
        {
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(_InternalVendor).Assembly),
                new AssemblyCatalog(typeof(ZenranixVendor).Assembly),
                new AssemblyCatalog(typeof(YeaLinkVendor).Assembly));
            // ComposeParts fills vendorImplementations with every exported
            // IProvisioningFileBuilder in the three assemblies, which is why the first test
            // expects exactly 3.
            new CompositionContainer(catalog).ComposeParts(this);
        }

        private DeviceContext ContextFor(string userAgent, string filename, string ext)
        {
            // A plug-in returns null for a request it does not recognise, so FirstOrDefault yields
            // the one plug-in that claims the request, or null when none does.
            return vendorImplementations.Select(x => x.GetDeviceContext(new TestLog(), userAgent, filename, ext, new Dictionary<string, string>())).FirstOrDefault(x => x != null);
        }

        private IProvisioningFileBuilder VendorOfDeviceType(string deviceTypeId)
        {
            return vendorImplementations.FirstOrDefault(x => x.GetDeviceTypeInfo().GetSupportedDeviceInfos().Any(d => d.DeviceTypeId == deviceTypeId));
        }

        [Fact]
        public void UserAgentPicksTheVendor()
        {
            Assert.Equal(3, vendorImplementations.Count());

            Assert.IsType<YeaLinkVendor>(ContextFor("Yealink SIP-T54W 96.87.133.2 00:15:65:c0:db:6e", "001565c0db6e", "boot").Builder);
            Assert.IsType<ZenranixVendor>(ContextFor("Zenranix DECT BS 600 S/8.00.100 MAC00087B123456", "00087b123456", "cfg").Builder);
            // A known vendor prefix with a model no plug-in supports still yields null; the vendor
            // alone is not enough for a context.
            Assert.Null(ContextFor("Yealink SIP-T99X 96.87.133.2 00:15:65:c0:db:6e", "001565c0db6e", "boot"));

            var yealink = vendorImplementations.OfType<YeaLinkVendor>().Single();
            Assert.True(yealink.GetDeviceTypeInfo().TryParseSipUserAgentString("Yealink SIP-T54W 96.87.133.2", out var expression, out var deviceTypeId));
            Assert.Equal("SIP-T54W", deviceTypeId);
            Assert.Equal(3, expression.FirmwareVersionPosition);
            Assert.False(vendorImplementations.OfType<ZenranixVendor>().Single().GetDeviceTypeInfo().TryParseSipUserAgentString("Yealink SIP-T54W 96.87.133.2", out _, out _));
        }

        [Fact]
        public void DeviceTypeAndMacAddressPickTheVendor()
        {
            Assert.IsType<_InternalVendor>(VendorOfDeviceType("L615"));
            Assert.IsType<YeaLinkVendor>(VendorOfDeviceType("SIP-T54W"));
            Assert.IsType<ZenranixVendor>(VendorOfDeviceType("BS 600 S"));

            // The out flag tells whether the owner provisions the device over OpenVPN. Where keeps
            // only plug-ins that both own the prefix and set the flag.
            var byMac = vendorImplementations.Where(x => x.GetDeviceTypeInfo().IsVendorMacAddress("00:15:65:c0:db:6e", out var openVpn) && openVpn).ToList();
            Assert.IsType<YeaLinkVendor>(byMac.Single());
            // The dashed, upper-case MAC form is accepted too, and its owner reports no OpenVPN.
            Assert.True(vendorImplementations.Single(x => x.GetDeviceTypeInfo().IsVendorMacAddress("00-08-7B-12-34-56", out var openVpn) && !openVpn) is ZenranixVendor);
        }
    }
}
