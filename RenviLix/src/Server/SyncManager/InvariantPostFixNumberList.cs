/*
 * Holds a list of number strings sorted case-insensitively and checks search numbers against it,
 * where a match means the shorter string is a case-insensitive prefix of the longer one. The
 * constructor sorts the caller's array in place. Both lookups binary-search it with
 * NumberPrefixComparer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenviLix.Server.SyncManager
{
    public class InvariantPostFixNumberList
    {
        private string[] m_aNumbers;

        public InvariantPostFixNumberList(string[] aNumbers)
        {
            m_aNumbers = aNumbers;
            // Sorts the caller's array itself, so the caller sees the new order; the binary
            // searches below depend on this sort.
            Array.Sort(m_aNumbers, StringComparer.InvariantCultureIgnoreCase);
        }

        internal sealed class NumberPrefixComparer : IComparer<string>, System.Collections.IComparer
        {
            private NumberPrefixComparer()
            {
            }
            public static NumberPrefixComparer Ordinal
            {
                // Returns a new instance on each access; the comparer has no state.
                get { return new NumberPrefixComparer(); }
            }

            public int Compare(string x, string y)
            {
                // Null and empty strings sort before any non-empty string and equal each other.
                if (String.IsNullOrEmpty(x))
                {
                    if (!String.IsNullOrEmpty(y))
                        return -1;
                    return 0;
                }
                else
                {
                    if (String.IsNullOrEmpty(y))
                        return 1;
                    // Only the first min(length) characters are compared, e.g. "0711" and "071155"
                    // compare equal, so they match.
                    return string.Compare(x, 0, y, 0, Math.Min(x.Length, y.Length), true, CultureInfo.InvariantCulture);
                }
            }

            int System.Collections.IComparer.Compare(object x, object y)
            {
                return Compare(x as string, y as string);
            }
        }

        public bool ContainsNumber(string strSearchNumber)
        {
            if (Array.BinarySearch<string>(m_aNumbers, strSearchNumber, InvariantPostFixNumberList.NumberPrefixComparer.Ordinal) < 0)
                return false;
            return true;
        }

        public string FirstMatchOrSearchNumber(string strSearchNumber)
        {
            // A match may be longer or shorter than the search number; with several matches,
            // BinarySearch may land on any of them.
            int iIndex = Array.BinarySearch<string>(m_aNumbers, strSearchNumber, InvariantPostFixNumberList.NumberPrefixComparer.Ordinal);
            if (iIndex < 0)
                return strSearchNumber;
            return m_aNumbers[iIndex];
        }
    }
}
