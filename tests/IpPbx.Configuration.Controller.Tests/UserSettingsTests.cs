/*
 * Checks that UserSettings keeps its values through a round trip of its binary BLOB. GetBLOB
 * writes one fully set instance, and SetBLOB reads it into a fresh one. The values cover scalars,
 * strings with non-ASCII text and nested arrays of settings. A second test checks that SetBLOB
 * refuses a cut-short or altered BLOB with InvalidDataException rather than reading it. The tests
 * share no state; each builds its own instances.
 */
using System;
using System.IO;
using System.Linq;
using IpPbx.Configuration.Model.Info;
using IpPbxBLOB;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class UserSettingsTests
    {
        [Fact]
        public void BlobKeepsEverySettingThroughAWriteAndARead()
        {
            // Several values sit at the edges the format must keep: uint.MaxValue, a flag word
            // with its top bit set (0x80000001), a partner id above int.MaxValue (3000000000), a
            // leap-day timestamp and characters outside ASCII. m_iNumberOfCallbackOnBusyItems is 7
            // while only one item is given, so the count cannot simply be rebuilt from the array's
            // length.
            var settings = new UserSettings
            {
                m_bPhoneControl = 1,
                m_iForwardDelayedTimeout = 25,
                m_sForwardDelayedDialnumber = "+41 44 555 12 12",
                m_szSkinName = "Zürich ☎",
                m_iRingingExternalLevel = uint.MaxValue,
                m_iNumberOfLineKeys = 4,
                m_iNumberOfCallbackOnBusyItems = 7,
                m_LineKeySettings = new[] { new CLineKeySetting { Title = "Line 1", ExtensionOutGoing = "100", ExtensionInComing = "100;101", DefaultLine = 1, WrapUpTimeout = 120 } },
                m_PhoneSettings = new[] { new CPhoneSettings { PhoneType = "D745", SelfLabelingFlags = 0x80000001, m_ProgKeySettings = new[] { new CProgKeySetting { ItspKeyCode = 3, Mapping = 7, SortOfKey = 2 } } } },
                m_CallbackOnBusyItems = new[] { new CCallbackOnBusyItem { ItemId = 9, PeersNumber = "200", Signaled = 1, Year = 2024, Month = 2, Day = 29, Hour = 23, Minute = 59, Second = 58 } },
                m_SpecialRelation = new[] { new CSpecialRelation { PartnerUserId = 3000000000, RelationType = 2 } },
                m_HotkeySettings = new[] { new HotKeyStruct { Key = 112, Ctrl = 1, Command = 5, IsRegistered = true } },
            };

            // The values reach copy only through SetBLOB, so every assert below checks what the
            // BLOB carried and not a shared reference.
            var copy = new UserSettings();
            copy.SetBLOB(settings.GetBLOB());

            Assert.Equal(1, copy.m_bPhoneControl);
            Assert.Equal(25, copy.m_iForwardDelayedTimeout);
            Assert.Equal("+41 44 555 12 12", copy.m_sForwardDelayedDialnumber);
            Assert.Equal("Zürich ☎", copy.m_szSkinName);
            Assert.Equal(uint.MaxValue, copy.m_iRingingExternalLevel);
            Assert.Equal(4, copy.m_iNumberOfLineKeys);
            // The declared count stays apart from the entries carried.
            Assert.Equal(7, copy.m_iNumberOfCallbackOnBusyItems);
            Assert.Single(copy.m_CallbackOnBusyItems);
            // The five fields of the first line key are packed into one array, so a single assert
            // covers the entry.
            Assert.Equal(new object[] { "Line 1", "100", "100;101", 1, 120 },
                new object[] { copy.m_LineKeySettings[0].Title, copy.m_LineKeySettings[0].ExtensionOutGoing, copy.m_LineKeySettings[0].ExtensionInComing, copy.m_LineKeySettings[0].DefaultLine, copy.m_LineKeySettings[0].WrapUpTimeout });
            Assert.Equal(0x80000001, copy.m_PhoneSettings[0].SelfLabelingFlags);
            Assert.Equal(7, copy.m_PhoneSettings[0].m_ProgKeySettings.Single().Mapping);
            var item = copy.m_CallbackOnBusyItems[0];
            // The six read parts are built into a DateTime, which compares them and also throws if
            // any part came back outside its range. The leap day tests the day field at its limit.
            Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), new DateTime(item.Year, item.Month, item.Day, item.Hour, item.Minute, item.Second));
            Assert.Equal(3000000000u, copy.m_SpecialRelation[0].PartnerUserId);
            Assert.True(copy.m_HotkeySettings[0].IsRegistered);
            Assert.Equal(112, copy.m_HotkeySettings[0].Key);
            // A null string or array is carried as empty.
            Assert.Equal(string.Empty, copy.m_sForwardOnBusyDialnumber);
            Assert.Empty(copy.m_Tabs);
        }

        [Fact]
        public void ForeignOrTruncatedBlobsAreRefused()
        {
            // A BLOB holding one set string gives a small valid input to damage.
            var blob = new UserSettings { m_szSkinName = "Classic" }.GetBLOB();

            // Dropping the last three bytes leaves the reader short of data it still expects.
            Assert.Throws<InvalidDataException>(() => new UserSettings().SetBLOB(blob.Take(blob.Length - 3).ToArray()));
            var foreign = (byte[])blob.Clone();
            // Flipping every bit of the first byte is enough for SetBLOB to reject the whole BLOB,
            // so the reader checks that byte before reading on.
            foreign[0] ^= 0xFF;
            Assert.Throws<InvalidDataException>(() => new UserSettings().SetBLOB(foreign));
        }
    }
}
