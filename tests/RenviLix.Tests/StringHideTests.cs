/*
 * Checks the masking of a user's PIN. For a caller without secure value rights, the hide call
 * reports false and replaces each PIN with a hidden marker. The revert call puts the stored PIN
 * back into entries still holding the marker and keeps a PIN the caller changed. An
 * administrator's entries come back untouched, with true.
 */
using RenviLix.Security;
using RenviLix.Transport.Users;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class StringHideTests
    {
        private static readonly byte[] StoredPin = { 1, 2, 3, 4, 5, 6, 7, 8 };

        [Fact]
        public void PinIsMaskedForCallersWithoutSecureValueRightsAndRestoredOnWrite()
        {
            int userId = Database.CreateUser("masked", "Masked-2024!");
            Database.Execute("UPDATE Users SET RIPIN = @p0 WHERE UserID = @p1", StoredPin, userId);
            Database.SignIn("masked", "Masked-2024!");
            // Each entry gets its own copy, so masking in place never alters StoredPin, which the
            // assertions compare against.
            var unchanged = new TUserEnum.TUserEntry { m_UserID = userId, m_RIPIN = (byte[])StoredPin.Clone() };
            var changed = new TUserEnum.TUserEntry { m_UserID = userId, m_RIPIN = (byte[])StoredPin.Clone() };

            Assert.False(StringHide.HideSecureRelevantValues(new[] { unchanged, changed }));
            Assert.True(StringHide.IsHiddenStringDES(unchanged.m_RIPIN));
            changed.m_RIPIN = new byte[] { 9, 9 };
            StringHide.RevertSecureRelevantValues(new[] { unchanged, changed });

            Assert.Equal(StoredPin, unchanged.m_RIPIN);
            Assert.Equal(new byte[] { 9, 9 }, changed.m_RIPIN);
        }

        [Fact]
        public void PinStaysVisibleForCallersWithSecureValueRights()
        {
            Database.SignIn("admin", "admin");
            var entry = new TUserEnum.TUserEntry { m_UserID = 1, m_RIPIN = (byte[])StoredPin.Clone() };

            Assert.True(StringHide.HideSecureRelevantValues(entry));
            Assert.Equal(StoredPin, entry.m_RIPIN);
        }
    }
}
