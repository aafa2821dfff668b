using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SWConfigDataSharedLib.Helpers
{
    public static class NumberHelper
    {
        private static readonly string[] KeypadLetters = { "", "", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ" };

        /// <summary>
        /// SQL LIKE pattern for names that a vanity number (digits typed on a phone keypad) spells:
        /// each digit stands for itself or its letters, the name may go on after the number.
        /// </summary>
        public static string GetVanitySQLFilter(string vanityNumber)
        {
            var sb = new StringBuilder();
            foreach (char c in vanityNumber ?? string.Empty)
            {
                if (c >= '2' && c <= '9')
                    sb.Append('[').Append(KeypadLetters[c - '0']).Append(c).Append(']');
                else if (c == '%' || c == '_' || c == '[')
                    sb.Append('[').Append(c).Append(']');
                else
                    sb.Append(c);
            }
            return sb.Append('%').ToString();
        }

        /// <summary>Whether the value matches the SQL LIKE pattern (% any text, _ one character, [..] a set), ignoring case.</summary>
        public static bool IsSqlLikeMatch(string value, string pattern)
        {
            if (value == null || pattern == null)
                return false;
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%')
                    regex.Append(".*");
                else if (c == '_')
                    regex.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int end = pattern.IndexOf(']', i + 1);
                    string set = pattern.Substring(i + 1, end - i - 1);
                    bool negate = set.StartsWith("^");
                    regex.Append(negate ? "[^" : "[").Append(Regex.Escape(negate ? set.Substring(1) : set).Replace("\\-", "-").Replace("]", "\\]")).Append(']');
                    i = end;
                }
                else
                    regex.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public static class Host
    {
        /// <summary>The host name as it is compared and stored: trimmed, lower case, without a trailing dot.</summary>
        public static string NormalizeHostName(this string hostName)
            => hostName?.Trim().TrimEnd('.').ToLowerInvariant();
    }

    public static class NameHelper
    {
        private static readonly char[] NotAllowed = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', ';' };

        /// <summary>Whether the name has characters a user or group name must not contain (path and list separators, wildcards, control characters).</summary>
        public static bool ContainsNotAllowedChars(string name)
        {
            return name != null && (name.IndexOfAny(NotAllowed) >= 0 || name.Any(char.IsControl));
        }
    }

    /// <summary>Compression of stored file data (deflate).</summary>
    public static class FileHelper
    {
        public static byte[] CompressData(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    deflate.Write(data ?? new byte[0], 0, data?.Length ?? 0);
                return output.ToArray();
            }
        }

        /// <summary>Restores data compressed by <see cref="CompressData"/>; originalSize is the size before compression.</summary>
        public static byte[] DecompressData(byte[] data, long originalSize)
        {
            if (data == null)
                return null;
            using (var input = new MemoryStream(data))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = originalSize > 0 && originalSize <= int.MaxValue ? new MemoryStream((int)originalSize) : new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
