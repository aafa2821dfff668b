/*
 * Matches numbers against a configured number range and maps numbers into it. NumberType 0 ranges
 * are built from CountryCode, AreaCode, HeadNumber and the tail bounds; NumberType 1 ranges are
 * SIP patterns from HeadNumber and Realm; other types never match or map. The string overload of
 * GetPossibleMappingFromRange widens a short internal number into a full '+' number, and the int
 * overload returns the number skip steps above the range start.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System;
    using global::System.Text.RegularExpressions;
    using SWConfigDataSharedLib.Helpers;

    public partial class PortNumberRange
    {
        public virtual Port Port { get; set; }

        /// <summary>
        /// For type 0, checks that the number starts with '+' plus the country, area and head
        /// digits, then fits the rest to the tail width and compares it with the inclusive bounds.
        /// </summary>
        public bool IsNumberInRange(string number)
        {
            if (this.NumberType == 0)
            {
                string internalNumber;
                if (String.IsNullOrEmpty(this.HeadNumber))
                {
                    internalNumber = String.Format("+{0}{1}", this.CountryCode, this.AreaCode);
                }
                else
                {
                    internalNumber = String.Format("+{0}{1}{2}", this.CountryCode, this.AreaCode, this.HeadNumber);
                }

                
                if (internalNumber.Length > number.Length)
                    return false;

                // The bare prefix counts as a match only when the range has no tail bounds.
                if (String.Compare(internalNumber, number, StringComparison.InvariantCultureIgnoreCase) == 0 && string.IsNullOrEmpty(this.TailNumberStart) && string.IsNullOrEmpty(this.TailNumberEnd))
                    return true;

                if (String.Compare(internalNumber,
                                   number.Substring(0, internalNumber.Length),
                                   StringComparison.InvariantCultureIgnoreCase) != 0)
                    return false;

                string tailnubmer = number.Substring(internalNumber.Length);

                if (string.IsNullOrEmpty(this.TailNumberStart) || string.IsNullOrEmpty(this.TailNumberEnd))
                    return false;

                // Makes the tail as wide as TailNumberStart: with prefix +4144123 and bounds
                // 00..99, +41441234 gives tail 4, padded to 40, while +41441234567 is cut to 45,
                // so longer numbers match on their leading tail digits.
                int fillerCount = this.TailNumberStart.Length - (number.Length - internalNumber.Length);

                if (fillerCount > 0)
                {
                    tailnubmer += "000000000000000000000000000".Substring( 0, fillerCount);
                }
                else
                {
                    tailnubmer = tailnubmer.Substring(0, this.TailNumberEnd.Length);
                }

                // The whole number must be '+', a digit from 1 to 9, and 1 to 30 more digits.
                if (!Regex.IsMatch(internalNumber+ tailnubmer, "^[+][1-9][0-9]{1,30}$"))
                    return false;

                if (string.CompareOrdinal(tailnubmer, this.TailNumberStart) >= 0 && string.CompareOrdinal(tailnubmer, this.TailNumberEnd) <= 0)
                    return true;
            }

            else if (NumberType == 1)
            {

                var sipNumber =string.Format("SIP:{0}{1}", this.HeadNumber, this.Realm);
                // An empty or '*' head number matches any user part in the realm; any '*' in the
                // pattern becomes '%' before matching with NumberHelper.IsSqlLikeMatch.
                if (string.IsNullOrEmpty(this.HeadNumber) || this.HeadNumber.Equals("*"))
                {
                    sipNumber = "SIP:%" + this.Realm;
                    if (NumberHelper.IsSqlLikeMatch(number, sipNumber))
                        return true;
                }

                sipNumber = sipNumber.Replace('*', '%');
                if (NumberHelper.IsSqlLikeMatch(number, sipNumber))
                    return true;
            }

            return false;
        }

        public string GetPossibleMappingFromRange(string internalNumber)
        {
            if (this.NumberType == 0)
            {
                string startNumber = String.Format("{0}{1}{2}{3}", this.CountryCode, this.AreaCode ?? "", this.HeadNumber ?? "", this.TailNumberStart ?? "");
                string endNumber = String.Format("{0}{1}{2}{3}", this.CountryCode, this.AreaCode ?? "", this.HeadNumber ?? "", this.TailNumberEnd ?? "");

                // Aligns the internal number with the last digits of the start and end numbers:
                // for range 414412300..414412399, internal number 45 is checked against 00..99
                // and, being inside, yields +414412345.
                string hashNr = startNumber.Substring(startNumber.Length - internalNumber.Length);
                string toNr = endNumber.Substring(endNumber.Length - internalNumber.Length);

                if (String.Compare(internalNumber, hashNr,StringComparison.Ordinal)>=0 && String.Compare(internalNumber,toNr,StringComparison.Ordinal)<=0)
                {
                    return String.Format("+{0}{1}", endNumber.Substring(0, startNumber.Length - internalNumber.Length), internalNumber);
                }
            }

            return null;
        }

        public string GetPossibleMappingFromRange(int skip)
        {
            if (this.NumberType == 0)
            {
                string startNumber = String.Format("{0}{1}{2}{3}", this.CountryCode, this.AreaCode ?? "", this.HeadNumber ?? "", this.TailNumberStart ?? "");
                string endNumber = String.Format("{0}{1}{2}{3}", this.CountryCode, this.AreaCode ?? "", this.HeadNumber ?? "", this.TailNumberEnd ?? "");

                int maxLen = endNumber.Length;

                int i = 0;
                // Finds i, the length of the common prefix of start and end; the differing
                // suffixes are then parsed as longs, and skip is added to the start suffix.
                while (i < maxLen && endNumber[i] == startNumber[i])
                {
                    ++i;
                }

                if (i == maxLen)
                {
                    // Start and end are the same number, so only skip 0 falls inside the range.
                    return skip > 0 ? null : String.Format("+{0}", endNumber);
                }

   
                string num = startNumber.Substring(0, i);
                long from = long.Parse(startNumber.Substring(i));
                long to = long.Parse(endNumber.Substring(i));

                if (from + skip > to)
                {
                    return null;
                }

                // Zero-pads to the suffix width: range 414412300..414412399 gives prefix 4144123,
                // from 0 and to 99, so skip 5 returns +414412305 and skip 100 returns null.
                string fmt = String.Format("D{0}", endNumber.Length - i);

                return String.Format("+{0}{1}", num, (from + skip).ToString(fmt));
            }

            return null;
        }
    }
}
