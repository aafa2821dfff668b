/*
 * Implements both sides of HTTP digest authentication with MD5. One constructor builds a server
 * challenge with a freshly signed nonce and a random opaque, and the other parses a client's
 * Authorization header into its fields. A nonce is 8 bytes of issue ticks followed by their
 * HMAC-SHA256 under a random key made once per process. IsNonceValid can therefore check a nonce
 * without storing it, but nonces from another process, or from before a restart, fail.
 * DigestValidator recomputes the expected response from the parsed fields and the password and
 * compares it with the one sent. Subclasses only name the identity behind a header.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SWConfigDataSharedLib.Security.HTTPDigest
{
    /// <summary>
    /// None leaves nc, cnonce and qop out of the response hash, and Auth includes them.
    /// </summary>
    public enum DigestQop
    {
        None,
        Auth,
    }

    /// <summary>
    /// HTTP digest authentication (RFC 2617, MD5): the challenge a server sends (WWW-Authenticate)
    /// and the Authorization header a client answers with. Nonces are signed with a per-process
    /// key and carry their time, so any header instance of this process can check them.
    /// </summary>
    public abstract class DigestHeader
    {
        public const string DigestAuthenticationHeaderName = "WWW-Authenticate";
        /// <summary>
        /// The trailing space is part of the prefix. Parsing skips exactly its length after a
        /// case-insensitive match, and the challenge also starts with it.
        /// </summary>
        public const string DigestAutorizationHeaderStart = "Digest ";

        /// <summary>How long a nonce of this server is accepted.</summary>
        public static TimeSpan NonceLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Created once when the type initializes and never stored, so every nonce signed before a
        /// process restart is refused afterwards.
        /// </summary>
        private static readonly byte[] nonceKey = CreateNonceKey();

        /// <summary>A challenge for the realm.</summary>
        protected DigestHeader(string realm, DigestQop qop)
        {
            Realm = realm;
            Qop = qop;
            Nonce = CreateNonce(DateTime.UtcNow);
            Opaque = Guid.NewGuid().ToString("N");
        }

        /// <summary>The answer of a client: the request method and the Authorization header value.</summary>
        protected DigestHeader(string method, string authorizationHeader)
        {
            Method = method;
            // A null or non-digest header throws instead of yielding an empty header.
            if (authorizationHeader == null || !authorizationHeader.StartsWith(DigestAutorizationHeaderStart, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not a digest authorization header", nameof(authorizationHeader));
            // Field names match case-insensitively, and a field that is absent becomes null
            // through Get.
            Dictionary<string, string> values = Parse(authorizationHeader.Substring(DigestAutorizationHeaderStart.Length));
            Username = Get(values, "username");
            Realm = Get(values, "realm");
            Nonce = Get(values, "nonce");
            Uri = Get(values, "uri");
            Response = Get(values, "response");
            Opaque = Get(values, "opaque");
            Cnonce = Get(values, "cnonce");
            NonceCount = Get(values, "nc");
            // Any qop other than "auth", including an absent one, gives None, so the response is
            // then checked with the short formula.
            Qop = string.Equals(Get(values, "qop"), "auth", StringComparison.OrdinalIgnoreCase) ? DigestQop.Auth : DigestQop.None;
        }

        public string Method { get; }
        public string Username { get; set; }
        public string Realm { get; }
        public string Nonce { get; }
        public string Uri { get; }
        public string Response { get; }
        public string Opaque { get; }
        public string Cnonce { get; }
        public string NonceCount { get; }
        public DigestQop Qop { get; }

        /// <summary>Name of the identity the header authenticates (device MAC address, internal number).</summary>
        public abstract string GetIdentityName();

        /// <summary>Value of the WWW-Authenticate header of a 401 answer.</summary>
        public string GetUnauthorizedHeader()
        {
            // Produces, for example, Digest realm="r", qop="auth", nonce="…", opaque="…",
            // algorithm=MD5; the qop part appears only for Auth.
            var sb = new StringBuilder(DigestAutorizationHeaderStart);
            sb.AppendFormat("realm=\"{0}\"", Realm);
            if (Qop == DigestQop.Auth)
                sb.Append(", qop=\"auth\"");
            sb.AppendFormat(", nonce=\"{0}\", opaque=\"{1}\", algorithm=MD5", Nonce, Opaque);
            return sb.ToString();
        }

        /// <summary>Whether the nonce was issued by this process and has not expired.</summary>
        public bool IsNonceValid()
        {
            try
            {
                byte[] raw = Convert.FromBase64String(Nonce ?? string.Empty);
                // A nonce of this process decodes to 40 bytes, 8 of ticks and 32 of HMAC; any
                // other length is refused before the time is read.
                if (raw.Length != 8 + 32)
                    return false;
                var issued = new DateTime(BitConverter.ToInt64(raw, 0), DateTimeKind.Utc);
                // Signing the decoded time again and comparing the whole string proves that this
                // process's key made the nonce; a changed time or MAC gives a different string.
                if (CreateNonce(issued) != Nonce)
                    return false;
                TimeSpan age = DateTime.UtcNow - issued;
                // Allows up to one minute in the future for clock changes. With the default
                // lifetime, a nonce issued exactly 10 minutes ago passes and one issued a tick
                // earlier fails.
                return age >= TimeSpan.FromMinutes(-1) && age <= NonceLifetime;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 32 lowercase hex characters of the MD5 of the UTF-8 bytes; Validate lowercases
        /// the client's response to match this form.
        /// </summary>
        internal static string Md5Hex(string text)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string CreateNonce(DateTime issuedUtc)
        {
            // BitConverter uses the machine's byte order both here and in IsNonceValid, so the
            // ticks read back unchanged within one process.
            byte[] time = BitConverter.GetBytes(issuedUtc.Ticks);
            using (var hmac = new HMACSHA256(nonceKey))
            {
                byte[] mac = hmac.ComputeHash(time);
                byte[] raw = new byte[time.Length + mac.Length];
                Buffer.BlockCopy(time, 0, raw, 0, time.Length);
                Buffer.BlockCopy(mac, 0, raw, time.Length, mac.Length);
                return Convert.ToBase64String(raw);
            }
        }

        private static byte[] CreateNonceKey()
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        private static string Get(Dictionary<string, string> values, string name)
            => values.TryGetValue(name, out string value) ? value : null;

        /// <summary>Splits name=value and name="value" pairs separated by commas.</summary>
        private static Dictionary<string, string> Parse(string text)
        {
            // Names are case-insensitive, and a repeated name keeps its last value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            while (i < text.Length)
            {
                // Skips the separators between pairs; text after the last '=' that has no '=' of
                // its own is dropped by the break below.
                while (i < text.Length && (text[i] == ' ' || text[i] == ','))
                    i++;
                int eq = text.IndexOf('=', i);
                if (eq < 0)
                    break;
                string name = text.Substring(i, eq - i).Trim();
                i = eq + 1;
                string value;
                // A quoted value runs to the next quote, with no escape handling. For example,
                // username="a", nc=00000001 yields a, then the unquoted 00000001.
                if (i < text.Length && text[i] == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    // An unterminated quote takes the rest of the text as the value.
                    if (end < 0)
                        end = text.Length;
                    value = text.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else
                {
                    int end = text.IndexOf(',', i);
                    if (end < 0)
                        end = text.Length;
                    value = text.Substring(i, end - i).Trim();
                    // i stays on the comma, which the separator loop at the top of the next pass
                    // consumes.
                    i = end;
                }
                result[name] = value;
            }
            return result;
        }
    }

    /// <summary>Digest of a phone that logs in with its internal number (the PIN is the password).</summary>
    public class DigestHeaderInternal : DigestHeader
    {
        public DigestHeaderInternal(string realm, DigestQop qop) : base(realm, qop) { }

        public DigestHeaderInternal(string method, string authorizationHeader) : base(method, authorizationHeader) { }

        public string InternalNumber { get; set; }

        /// <summary>
        /// Stays null until the caller sets InternalNumber.
        /// </summary>
        public override string GetIdentityName() => InternalNumber;
    }

    /// <summary>Digest of a device that logs in with its MAC address.</summary>
    public class DigestHeaderMacAddress : DigestHeader
    {
        public DigestHeaderMacAddress(string realm, DigestQop qop) : base(realm, qop) { }

        public DigestHeaderMacAddress(string method, string authorizationHeader) : base(method, authorizationHeader) { }

        public string MacAddress { get; set; }

        /// <summary>
        /// Stays null until the caller sets MacAddress.
        /// </summary>
        public override string GetIdentityName() => MacAddress;
    }

    /// <summary>Checks the response of a digest Authorization header against the password of its user.</summary>
    public static class DigestValidator
    {
        public static bool Validate(DigestHeader header, string password)
        {
            // Missing input or a nonce that is foreign or expired fails before any hashing.
            if (header == null || password == null || string.IsNullOrEmpty(header.Response) || !header.IsNonceValid())
                return false;
            // HA1 = MD5(user:realm:password) and HA2 = MD5(method:uri). The response is
            // MD5(HA1:nonce:nc:cnonce:auth:HA2) for Auth, and MD5(HA1:nonce:HA2) otherwise.
            string ha1 = DigestHeader.Md5Hex(header.Username + ":" + header.Realm + ":" + password);
            string ha2 = DigestHeader.Md5Hex(header.Method + ":" + header.Uri);
            string expected = header.Qop == DigestQop.Auth
                ? DigestHeader.Md5Hex(ha1 + ":" + header.Nonce + ":" + header.NonceCount + ":" + header.Cnonce + ":auth:" + ha2)
                : DigestHeader.Md5Hex(ha1 + ":" + header.Nonce + ":" + ha2);
            string given = header.Response.ToLowerInvariant();
            // Starts non-zero when the lengths differ and ORs in every differing character pair,
            // running over the common length without stopping early; diff ends at 0 only for an
            // exact match.
            int diff = expected.Length ^ given.Length;
            for (int i = 0; i < expected.Length && i < given.Length; i++)
                diff |= expected[i] ^ given[i];
            return diff == 0;
        }
    }
}
