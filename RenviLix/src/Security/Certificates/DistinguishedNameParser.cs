using System;
using System.Text;

namespace RenviLix.Security.Certificates
{
    /// <summary>
    /// Escaping of attribute values of X.500 distinguished names (RFC 4514), e.g. a user name that
    /// goes into the CN of a client certificate: the chosen special characters are preceded by a
    /// backslash, as are a leading '#' or space and a trailing space.
    /// </summary>
    public static class DistinguishedNameParser
    {
        [Flags]
        public enum EscapeChars
        {
            None = 0,
            EscapeComma = 1,
            EscapePlusSign = 2,
            EscapeQuotationMark = 4,
            EscapeBackslash = 8,
            EscapeLessThan = 16,
            EscapeGreaterThan = 32,
            EscapeSemicolon = 64,
            EscapeEqualSign = 128,
            All = EscapeComma | EscapePlusSign | EscapeQuotationMark | EscapeBackslash | EscapeLessThan | EscapeGreaterThan | EscapeSemicolon | EscapeEqualSign,
        }

        public static string EscapeValue(string value, EscapeChars chars)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }
            var sb = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool escape =
                    (c == ',' && chars.HasFlag(EscapeChars.EscapeComma))
                    || (c == '+' && chars.HasFlag(EscapeChars.EscapePlusSign))
                    || (c == '"' && chars.HasFlag(EscapeChars.EscapeQuotationMark))
                    || (c == '\\' && chars.HasFlag(EscapeChars.EscapeBackslash))
                    || (c == '<' && chars.HasFlag(EscapeChars.EscapeLessThan))
                    || (c == '>' && chars.HasFlag(EscapeChars.EscapeGreaterThan))
                    || (c == ';' && chars.HasFlag(EscapeChars.EscapeSemicolon))
                    || (c == '=' && chars.HasFlag(EscapeChars.EscapeEqualSign))
                    || (i == 0 && (c == '#' || c == ' '))
                    || (i == value.Length - 1 && c == ' ');
                if (escape)
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
