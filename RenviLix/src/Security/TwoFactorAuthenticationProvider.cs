/*
 * Implements a TOTP second factor: a 20-byte random secret is Base32-encoded, encrypted with the
 * default certificate and stored per user, then decrypted later to check a six-digit code.
 * AcquireTokenByTwoFactors validates a first-factor JWT and reads the user id from its claims. It
 * checks the code against the previous, current and next 30-second step, and on success issues an
 * access token and a refresh token for an SRefreshTokenPrincipal. ComputeCode, ToBase32 and
 * FromBase32 are the primitives; the last two share one alphabet, so a key round-trips.
 */
namespace RenviLix.Security
{
    using System;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Web.Model;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;

    /// <summary>
    /// Second factor of the login: a time-based one-time password (RFC 6238: HMAC-SHA1, 30 s steps,
    /// 6 digits) over the user's preshared key, which is stored encrypted with the service certificate.
    /// </summary>
    public static class TwoFactorAuthenticationProvider
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServiceBase, typeof(TwoFactorAuthenticationProvider));
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        /// <summary>
        /// Length of one step in seconds; the step number is Unix time divided by this.
        /// </summary>
        private const int TimeStep = 30;

        /// <summary>
        /// Whether users of the admin profile must log in with two factors: global configuration
        /// CDS/TwoFactorAuthentication/RequiredForAllAdminProfiles, for every user with an admin profile.
        /// </summary>
        public static bool IsTwoFactorAuthenticationRequiredForAdminProfile(int adminProfileId)
        {
            // Profile id 0 never requires two factors, and the configuration is not read for it.
            if (adminProfileId == 0)
            {
                return false;
            }
            object value = new DMGlobalConfig().ReadGlobalConfigItem("CDS", "TwoFactorAuthentication", "RequiredForAllAdminProfiles", false);
            // A missing value counts as false; any other value goes through Convert.ToBoolean.
            return value != null && Convert.ToBoolean(value);
        }

        /// <summary>Creates (or replaces) the user's preshared key; the plain key is returned once to be shown to the user.</summary>
        public static UserTwoFactorAuthKey CreateNewTwoFactorPresharedKey(int userId)
        {
            // 20 bytes are 160 bits, which ToBase32 writes as exactly 32 characters (160 / 5).
            byte[] secret = new byte[20];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(secret);
            }
            var entry = new UserTwoFactorAuthKey
            {
                UserId = userId,
                CreatedAt = DateTimeOffset.UtcNow,
                PresharedKey = ToBase32(secret)
            };
            var certificate = EncryptionCertificateProvider.GetDefault();
            // The thumbprint is recorded with the entry; a null certificate leaves it null.
            entry.Thumbprint = certificate?.Thumbprint;
            entry.Encrpyt(certificate);
            new UserDataAdapter().AddTwoFactorAuthKey(entry);
            ClassTrace.TraceInfo(nameof(CreateNewTwoFactorPresharedKey), "({0})", userId);
            return entry;
        }

        /// <summary>
        /// Exchanges a first factor token and the current one-time password for an access and a refresh token.
        /// </summary>
        public static AuthenticationResult AcquireTokenByTwoFactors(TwoFactorCredentials credentials)
        {
            SWSSecurityManager.ValidateToken(credentials.AccessToken, out JwtSecurityToken token);
            string tokenType = token.Claims.Where(x => x.Type == SWSSecurityManager.ClaimAccessTokenType).Select(x => x.Value).FirstOrDefault();
            // After validation the token must come from this issuer and be a first-factor token of
            // either kind; anything else is refused as Not2FA.
            if (!SWSSecurityManager.Issuer.Equals(token.Issuer)
                || (tokenType != AccessTokenType.FirstFactor.ToString() && tokenType != AccessTokenType.FirstTimeFirstFactor.ToString()))
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.Not2FA, SMessageResources.MsgAuthInvalidToken);
            }
            // A missing or non-numeric user id claim leaves userId at 0, which is then treated as
            // having no key.
            int.TryParse(token.Claims.Where(x => x.Type == SWSSecurityManager.ClaimUserId).Select(x => x.Value).FirstOrDefault(), out int userId);

            var adapter = new UserDataAdapter();
            UserTwoFactorAuthKey key = userId != 0 ? adapter.GetTwoFactorAuthKey(userId) : null;
            if (key == null)
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.Not2FA, SMessageResources.LoginNotValid, userId);
            }
            // The stored key is encrypted and is decrypted with the current default certificate
            // before codes are computed.
            key.Decrypyt(EncryptionCertificateProvider.GetDefault());
            if (!VerifyCode(key.PresharedKey, credentials.Code, DateTimeOffset.UtcNow))
            {
                ClassTrace.TraceWarning(nameof(AcquireTokenByTwoFactors), "Wrong code of user {0}", userId);
                // A wrong code counts as a failed login attempt for that user.
                SLoginManager.IncreaseFailedLoginAttempts(userId);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.InvalidCredentials, SMessageResources.LoginNotValid, userId);
            }
            // The key is marked as used only after the code has matched.
            adapter.TwoFactorAuthKeyUserd(userId);

            string userName = token.Claims.Where(x => x.Type == JwtRegisteredClaimNames.UniqueName).Select(x => x.Value).FirstOrDefault();
            // The token's user name serves as both cache key and user name, with admin id 0, so
            // the principal loads the user's roles and throws if the user is unknown or locked.
            SPrincipal principal = new SRefreshTokenPrincipal(userName, userName, 0, userId);
            return new AuthenticationResult
            {
                AccessToken = SWSSecurityManager.GetSecurityToken(principal, AccessTokenType.Default),
                UserId = userId,
                RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(principal)
            };
        }

        /// <summary>Accepts the code of the current time step and of the steps next to it (clock skew).</summary>
        internal static bool VerifyCode(string presharedKey, string code, DateTimeOffset time)
        {
            // An empty key or an empty code never matches.
            if (string.IsNullOrEmpty(presharedKey) || string.IsNullOrEmpty(code))
            {
                return false;
            }
            byte[] secret = FromBase32(presharedKey);
            // Example: time 1,000,000,000 s gives step 33,333,333, so the codes of steps
            // 33,333,332 to 33,333,334 are accepted, about ±30 s.
            long step = time.ToUnixTimeSeconds() / TimeStep;
            for (long i = step - 1; i <= step + 1; i++)
            {
                // Only surrounding spaces are trimmed; otherwise the comparison is exact, so a
                // code without its leading zeros never matches.
                if (ComputeCode(secret, i) == code.Trim())
                {
                    return true;
                }
            }
            return false;
        }

        internal static string ComputeCode(byte[] secret, long step)
        {
            // The counter is the step as 8 big-endian bytes; on little-endian machines the bytes
            // are reversed to get that order.
            byte[] counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }
            byte[] hash;
            using (var hmac = new HMACSHA1(secret))
            {
                hash = hmac.ComputeHash(counter);
            }
            // The low 4 bits of the last hash byte give an offset of 0 to 15. The four bytes
            // starting there form a 31-bit number with the top bit masked off, and offset + 3
            // stays within the 20-byte SHA-1 hash.
            int offset = hash[hash.Length - 1] & 0x0F;
            int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            // Keeps the last six decimal digits, padded with leading zeros: 1234567890 gives
            // "567890" and 42 gives "000042".
            return (binary % 1000000).ToString("D6");
        }

        internal static string ToBase32(byte[] data)
        {
            var result = new StringBuilder();
            // buffer holds the bits not yet written and bits counts them; each byte adds 8 bits,
            // and every full 5 bits become one character.
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                // Bits shifted out of the int are never read again, because at most 12 unwritten
                // bits remain after each byte.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Remaining bits are padded with zeros on the right into one last character, and no
            // '=' padding is added; for example, one byte gives two characters.
            if (bits > 0)
            {
                result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return result.ToString();
        }

        internal static byte[] FromBase32(string text)
        {
            var result = new System.Collections.Generic.List<byte>();
            int buffer = 0, bits = 0;
            // Input is upper-cased and trailing '=' removed; characters outside the alphabet, such
            // as spaces, are skipped.
            foreach (char c in text.ToUpperInvariant().TrimEnd('='))
            {
                int value = Base32Alphabet.IndexOf(c);
                if (value < 0)
                {
                    continue;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                // Each time 8 bits are collected one byte is written. Fewer than 8 bits left at
                // the end are dropped, so 32 characters give exactly 20 bytes.
                if (bits >= 8)
                {
                    result.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return result.ToArray();
        }
    }
}
