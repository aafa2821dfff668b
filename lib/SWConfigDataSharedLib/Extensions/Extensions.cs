using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SWConfigDataSharedLib.Extensions
{
    public static class StringExtensions
    {
        /// <summary>The text cut to at most maxLength characters.</summary>
        public static string Shorten(this string text, int maxLength)
            => text == null || text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength));
    }

    public static class DateTimeExtensions
    {
        /// <summary>The time without its fraction of a second.</summary>
        public static DateTime TrimMilliseconds(this DateTime time)
            => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);

        /// <summary>The last day of the date's month (the day monthly reports are made).</summary>
        public static DateTime Last(this DateTime date)
            => new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month), 0, 0, 0, date.Kind);

        /// <summary>The time as an offset time; a time of unspecified kind (as stored) is taken as UTC.</summary>
        public static DateTimeOffset ToDateTimeOffset(this DateTime time)
            => new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time);
    }

    public static class X509Certificate2Extensions
    {
        private const string SubjectAlternativeNameOid = "2.5.29.17";

        /// <summary>The DNS names of the certificate's subject alternative name extension.</summary>
        public static List<string> ParseSubjectAlternativeName(this X509Certificate2 certificate)
        {
            var names = new List<string>();
            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension.Oid?.Value != SubjectAlternativeNameOid)
                    continue;
                byte[] der = extension.RawData;
                int pos = 0;
                if (der.Length < 2 || der[pos++] != 0x30)
                    continue;
                int end = ReadLength(der, ref pos) + pos;
                while (pos < end && pos < der.Length)
                {
                    byte tag = der[pos++];
                    int length = ReadLength(der, ref pos);
                    if (tag == 0x82) // [2] dNSName
                        names.Add(System.Text.Encoding.ASCII.GetString(der, pos, length));
                    pos += length;
                }
            }
            return names;
        }

        /// <summary>Whether the certificate is issued by its own subject.</summary>
        public static bool IsSelfSigned(this X509Certificate2 certificate)
        {
            byte[] subject = certificate.SubjectName.RawData;
            byte[] issuer = certificate.IssuerName.RawData;
            if (subject.Length != issuer.Length)
                return false;
            for (int i = 0; i < subject.Length; i++)
                if (subject[i] != issuer[i])
                    return false;
            return true;
        }

        private static int ReadLength(byte[] der, ref int pos)
        {
            int length = der[pos++];
            if ((length & 0x80) == 0)
                return length;
            int bytes = length & 0x7F;
            length = 0;
            for (int i = 0; i < bytes; i++)
                length = (length << 8) | der[pos++];
            return length;
        }
    }
}
