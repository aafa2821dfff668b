/*
 * Reads internal numbers into a typed DataSetInternalNumbers, optionally with the users, groups
 * and public numbers they refer to, and answers single questions about numbers with direct
 * queries. FillNumbers fills the InternalNumbers table, then FillSubtables loads the chosen child
 * tables for the rows that are not deleted. CheckInternalNumber tests a new number against the
 * range in GlobalConfig and against existing numbers. fillDataSetWithValidPortBundles uses
 * NumberRange.Covers to pick the port bundles whose trunk ranges contain a number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The internal numbers (InternalNumbers) of users and groups.</summary>
    public class DMInternalNumbers : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, User = 1, Group = 2, PublicNumbers = 4, ALL = 7 }

        [Flags]
        public enum ValueLists { None = 0, Users = 1, Groups = 2 }

        /// <summary>
        /// selectSingleEntry with withSubtables loads only PublicNumbers, not the user and group
        /// rows.
        /// </summary>
        public static SubtableNames embeddedSubTables = SubtableNames.PublicNumbers;

        public DMInternalNumbers() { }

        public DMInternalNumbers(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSet(ref DataSetInternalNumbers ds, OrderBy[] orderBy, SubtableNames sub) => FillNumbers(ds, orderBy, null, sub);

        public void fillDataSetByID(ref DataSetInternalNumbers ds, int InternalNumberID, SubtableNames sub) => FillNumbers(ds, null, "[InternalNumberID] = @p0", sub, InternalNumberID);

        public void fillDataSetByNumber(ref DataSetInternalNumbers ds, OrderBy[] orderBy, string Number, SubtableNames sub) => FillNumbers(ds, orderBy, "[Number] LIKE @p0", sub, Number);

        public void fillDataSetByUserID(ref DataSetInternalNumbers ds, OrderBy[] orderBy, int UserID, SubtableNames sub) => FillNumbers(ds, orderBy, "[UserID] = @p0", sub, UserID);

        public void fillDataSetByGroupID(ref DataSetInternalNumbers ds, OrderBy[] orderBy, int GroupID, SubtableNames sub) => FillNumbers(ds, orderBy, "[GroupID] = @p0", sub, GroupID);

        public DataSetInternalNumbers.InternalNumbersRow selectSingleEntry(ref DataSetInternalNumbers ds, int InternalNumberID, bool withSubtables)
        {
            FillNumbers(ds, null, "[InternalNumberID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, InternalNumberID);
            return ds.InternalNumbers.FindByInternalNumberID(InternalNumberID);
        }

        public DataSetInternalNumbers.InternalNumbersRow selectSingleEntry(int InternalNumberID)
        {
            // Uses a fresh data set and no subtables; the result is null when the ID does not
            // exist.
            var ds = new DataSetInternalNumbers();
            return selectSingleEntry(ref ds, InternalNumberID, false);
        }

        public void fillDataSetWithChildData(ref DataSetInternalNumbers ds, DataSetInternalNumbers.InternalNumbersRow row, SubtableNames sub) =>
            FillSubtables(ds, sub, new[] { row });

        private void FillNumbers(DataSetInternalNumbers ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.InternalNumbers, orderBy, where, args);
            // Deleted rows are skipped because reading their current values throws
            // DeletedRowInaccessibleException.
            FillSubtables(ds, sub, ds.InternalNumbers.Where(r => r.RowState != DataRowState.Deleted));
        }

        private void FillSubtables(DataSetInternalNumbers ds, SubtableNames sub, IEnumerable<DataSetInternalNumbers.InternalNumbersRow> rows)
        {
            var list = rows.ToList();
            // The untyped indexer is used because a typed UserID or GroupID property throws
            // StrongTypingException when its column holds DBNull, and either column may do so.
            if ((sub & SubtableNames.User) != 0) FillChildren(ds.Users, "UserID", list.Select(r => r["UserID"]));
            if ((sub & SubtableNames.Group) != 0) FillChildren(ds.Groups, "GroupID", list.Select(r => r["GroupID"]));
            if ((sub & SubtableNames.PublicNumbers) != 0) FillChildren(ds.PublicNumbers, "InternalNumberID", list.Select(r => (object)r.InternalNumberID));
        }

        public int updateDataSet(DataSetInternalNumbers ds) => Update(ds, "InternalNumbers");

        public DataSet getValueLists(ValueLists lists) => ValueLists(lists,
            List(ValueLists.Users, "SELECT [UserID], [Name] FROM [Users]"),
            List(ValueLists.Groups, "SELECT [GroupID], [Name] FROM [Groups]"));

        /// <summary>
        /// Whether the number can be given to a new internal number: it lies in the configured range
        /// (found) and no internal number uses it yet.
        /// </summary>
        public bool CheckInternalNumber(string Number, out bool found)
        {
            DataTable range = Query("SELECT [NumberRangeStart], [NumberRangeEnd] FROM [GlobalConfig]");
            // Without a GlobalConfig row every number counts as in range. Otherwise only the first
            // row is used, and a bound that is not a string becomes null, which leaves that side
            // open.
            found = range.Rows.Count == 0 || InRange(Number, range.Rows[0][0] as string, range.Rows[0][1] as string);
            // The count query runs only when the number is in range; found still reports the range
            // result when the number is already taken.
            return found && Scalar<int>("SELECT COUNT(*) FROM [InternalNumbers] WHERE [Number] = @p0", Number) == 0;
        }

        /// <summary>
        /// The number must parse as a long and is compared numerically, while a bound that does not
        /// parse is ignored: with 200 to 299, "205" and "0205" pass, "2050" fails and "20a" fails.
        /// </summary>
        private static bool InRange(string number, string start, string end) =>
            long.TryParse(number, out long value) && (!long.TryParse(start, out long low) || value >= low) && (!long.TryParse(end, out long high) || value <= high);

        /// <summary>The user that owns the number as a fax number, 0 if none.</summary>
        public int GetInternalFaxNumberOwnerID(string Number) => Scalar<int>("SELECT [UserID] FROM [InternalNumbers] WHERE [Number] = @p0 AND [IsFaxNumber] = 1", Number);

        public string GetInternalNumberByID(int InternalNumberID) => Scalar<string>("SELECT [Number] FROM [InternalNumbers] WHERE [InternalNumberID] = @p0", InternalNumberID);

        /// <summary>
        /// The substitutions (SubstitutedNumbers) of the internal numbers of a user, of a group or of one
        /// number (each filter only above 0): the number, and the user or group that uses it (Name).
        /// </summary>
        public DataTable GetUsedSubstitutedNumbers(int UserID, int GroupID, int InternalNumberID) =>
            Query("SELECT s.[SubstitutedNumberID], s.[InternalNumberID], n.[Number], s.[UserID], s.[GroupID], COALESCE(u.[Name], g.[Name]) AS [Name] "
                + "FROM [SubstitutedNumbers] s JOIN [InternalNumbers] n ON n.[InternalNumberID] = s.[InternalNumberID] "
                + "LEFT JOIN [Users] u ON u.[UserID] = s.[UserID] LEFT JOIN [Groups] g ON g.[GroupID] = s.[GroupID] "
                + "WHERE (@p0 <= 0 OR n.[UserID] = @p0) AND (@p1 <= 0 OR n.[GroupID] = @p1) AND (@p2 <= 0 OR s.[InternalNumberID] = @p2)",
                UserID, GroupID, InternalNumberID);

        /// <summary>The port bundles with a port whose number range covers the public number.</summary>
        public void fillDataSetWithValidPortBundles(ref DataSetInternalNumbers ds, string Number)
        {
            DataTable ranges = Query("SELECT b.[PortBundleID], b.[Name], r.[CountryCode], r.[AreaCode], r.[HeadNumber], r.[TailNumberStart], r.[TailNumberEnd] "
                + "FROM [PortNumberRanges] r JOIN [Port] p ON p.[PortID] = r.[PortID] JOIN [PortBundle] b ON b.[PortBundleID] = p.[PortBundleID]");
            foreach (DataRow range in ranges.Rows)
            {
                // A bundle with several ports or ranges is added only once, at its first covering
                // range, and a bundle already in the table from an earlier call is not added
                // again.
                if (ds.ValidPortBundles.FindByPortBundleID((int)range["PortBundleID"]) == null
                    && NumberRange.Covers(Number, range["CountryCode"] as string, range["AreaCode"] as string, range["HeadNumber"] as string, range["TailNumberStart"] as string, range["TailNumberEnd"] as string))
                    ds.ValidPortBundles.AddValidPortBundlesRow((int)range["PortBundleID"], (string)range["Name"]);
            }
            // Accepting the changes leaves the added rows Unchanged, so a later write of the data
            // set does not treat them as inserts.
            ds.ValidPortBundles.AcceptChanges();
        }
    }

    /// <summary>Matching of numbers against the number ranges of trunk ports.</summary>
    internal static class NumberRange
    {
        /// <summary>
        /// Whether a number lies in the range: it is the head number (with or without country and area
        /// code, canonical "+" or not) followed by a tail between start and end of the tail's length.
        /// </summary>
        public static bool Covers(string number, string country, string area, string head, string tailStart, string tailEnd)
        {
            // TrimStart removes every leading '+', so "+41..." and "41..." are matched alike.
            string n = (number ?? string.Empty).TrimStart('+');
            // Prefixes are tried longest first: country+area+head, then area+head, then head
            // alone; an empty prefix is skipped.
            foreach (string prefix in new[] { (country ?? "") + (area ?? "") + (head ?? ""), (area ?? "") + (head ?? ""), head ?? "" })
            {
                if (prefix.Length == 0 || !n.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                string tail = n.Substring(prefix.Length);
                // Without tail bounds, the number has to equal the prefix exactly.
                if (string.IsNullOrEmpty(tailStart) && string.IsNullOrEmpty(tailEnd))
                    return tail.Length == 0;
                // The tail must have the bounds' length, which makes ordinal order of equal-length
                // digits match numeric order. Take country 41, area 44, head 123 and tail 00 to
                // 49: "+414412345" gives tail 45 and matches. "4412350" gives tail 50 under
                // area+head, which fails, and the head-only prefix does not fit, so the result is
                // false.
                if (tail.Length == (tailStart ?? tailEnd).Length && string.CompareOrdinal(tail, tailStart ?? tail) >= 0 && string.CompareOrdinal(tail, tailEnd ?? tail) <= 0)
                    return true;
            }
            return false;
        }
    }
}
