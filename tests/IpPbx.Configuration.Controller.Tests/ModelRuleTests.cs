using System;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model.DataAnotations;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class ModelRuleTests
    {
        [Fact]
        public void OnlyALineKeyWithContentOrAFlagCountsAsConfigured()
        {
            // The default key that the configurator fills gaps with.
            Assert.False(new LineKey { Index = 2, WrapUpTimeout = 120 }.IsLineKeyEntryConfigured());
            Assert.True(new LineKey { Index = 2, Label = "Sales" }.IsLineKeyEntryConfigured());
            Assert.True(new LineKey { Index = 2, ExtensionsIncoming = "200" }.IsLineKeyEntryConfigured());
            Assert.True(new LineKey { Index = 2, Disabled = true }.IsLineKeyEntryConfigured());
        }

        [Fact]
        public void ClientDataKeysResolveOnlyByTheirExactName()
        {
            var known = new KeyValuePairInfo { Key = "SkinName" };
            known.HandlePredefinedKey();
            Assert.Equal(KeyValuePairInfo.PredefinedClientDataKey.SkinName, known.PredefinedKey);

            foreach (var key in new[] { "skinname", "5", "MyOwnKey", null })
            {
                var other = new KeyValuePairInfo { Key = key };
                other.HandlePredefinedKey();
                Assert.Equal(KeyValuePairInfo.PredefinedClientDataKey.None, other.PredefinedKey);
            }
        }

        [Fact]
        public void HardwareIdsNameAMacAddressOrAnIpei()
        {
            Assert.True(MacAddressAttribute.TryGetMacAddressFromHardwareId("MAC00-04-13-2a-bb-cc", out var mac));
            Assert.Equal("00:04:13:2A:BB:CC", mac);
            Assert.False(MacAddressAttribute.TryGetMacAddressFromHardwareId("IPEI0328D3C918", out _));
            Assert.True(IpeiAttribute.TryGetIpeiFromHardwareId("IPEI0328d3c918", out var ipei));
            Assert.Equal("0328D3C918", ipei);

            Assert.Equal("00:04:13:2A:BB:CC", MacAddressAttribute.NormalizeMac("0004132abbcc", out var format));
            Assert.Equal(DeviceAddressFormat.Plain, format);
            Assert.Equal("00:04:13", MacAddressAttribute.NormalizeMac("00:04:13", out format));
            Assert.Equal(DeviceAddressFormat.Invalid, format);
        }

        private class Stored
        {
            [DateTimeKind(DateTimeKind.Utc)]
            public DateTime Created { get; set; }

            [DateTimeKind(DateTimeKind.Utc)]
            public DateTime? Imported { get; set; }

            public DateTime Updated { get; set; }
        }

        [Fact]
        public void MaterializedDatesGetTheKindTheirPropertyIsMarkedWith()
        {
            var entity = new Stored { Created = new DateTime(2024, 1, 1), Imported = new DateTime(2024, 1, 2), Updated = new DateTime(2024, 1, 3) };
            DateTimeKindAttribute.Apply(entity);
            Assert.Equal(DateTimeKind.Utc, entity.Created.Kind);
            Assert.Equal(DateTimeKind.Utc, entity.Imported.Value.Kind);
            Assert.Equal(DateTimeKind.Unspecified, entity.Updated.Kind);
        }
    }
}
