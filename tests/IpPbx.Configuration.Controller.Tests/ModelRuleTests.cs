/*
 * Checks three model rules: when a line key counts as configured, how client data keys map to
 * predefined ones, and how DateTimeKindAttribute stamps the kind onto loaded dates.
 */
using System;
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
            // A label, an incoming extension or the disabled flag each make the key count as
            // configured.
            Assert.True(new LineKey { Index = 2, Label = "Sales" }.IsLineKeyEntryConfigured());
            Assert.True(new LineKey { Index = 2, ExtensionsIncoming = "200" }.IsLineKeyEntryConfigured());
            Assert.True(new LineKey { Index = 2, Disabled = true }.IsLineKeyEntryConfigured());
        }

        [Fact]
        public void ClientDataKeysResolveOnlyByTheirExactName()
        {
            // HandlePredefinedKey sets PredefinedKey from Key.
            var known = new KeyValuePairInfo { Key = "SkinName" };
            known.HandlePredefinedKey();
            Assert.Equal(KeyValuePairInfo.PredefinedClientDataKey.SkinName, known.PredefinedKey);

            // The lower-case name, a number that could pass as an enum value, an unknown name and
            // null all map to None.
            foreach (var key in new[] { "skinname", "5", "MyOwnKey", null })
            {
                var other = new KeyValuePairInfo { Key = key };
                other.HandlePredefinedKey();
                Assert.Equal(KeyValuePairInfo.PredefinedClientDataKey.None, other.PredefinedKey);
            }
        }

        /// <summary>
        /// Two dates are marked Utc, one of them nullable, and one is left unmarked to show it is
        /// not touched.
        /// </summary>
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
            // The DateTime constructor gives kind Unspecified, so any Utc below comes from Apply.
            var entity = new Stored { Created = new DateTime(2024, 1, 1), Imported = new DateTime(2024, 1, 2), Updated = new DateTime(2024, 1, 3) };
            DateTimeKindAttribute.Apply(entity);
            Assert.Equal(DateTimeKind.Utc, entity.Created.Kind);
            // The nullable property is stamped through its value.
            Assert.Equal(DateTimeKind.Utc, entity.Imported.Value.Kind);
            // The unmarked property keeps Unspecified.
            Assert.Equal(DateTimeKind.Unspecified, entity.Updated.Kind);
        }
    }
}
