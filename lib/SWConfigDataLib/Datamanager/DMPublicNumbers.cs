/*
 * Reads and writes public numbers through DMBase's fill and update helpers, and finds which trunk
 * port bundles have number ranges that cover a given number. Every fill method goes through
 * FillNumbers. FillNumbers first fills PublicNumbers with a parameterized WHERE clause. Then, if
 * the InternalNumber flag is set, it fills InternalNumbers with the InternalNumberID values of
 * every public number row now in the data set. Changes go back through Update on the PublicNumbers
 * table alone. The range check loads every port range and tests each one in memory.
 */
using System;
using System.Data;
using System.Linq;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The public numbers (PublicNumbers) and the internal numbers they route to.</summary>
    public class DMPublicNumbers : DMBase
    {
        /// <summary>
        /// InternalNumber is the only sub table, so All has the same value, 1.
        /// </summary>
        [Flags]
        public enum SubtableNames { None = 0, InternalNumber = 1, All = 1 }

        [Flags]
        public enum ValueLists { None = 0, InternalNumbers = 1 }

        /// <summary>
        /// Static, so a change here affects every instance; fillDataSetByNumberList always uses it,
        /// and selectSingleEntry uses it when withSubtables is true.
        /// </summary>
        public static SubtableNames embeddedSubTables = SubtableNames.InternalNumber;

        public DMPublicNumbers() { }

        public DMPublicNumbers(SDBConnection connection, bool unused = false) : base(connection) { }

        internal DMPublicNumbers(DMBase other) : base(other.OwnConnectionString) { }

        public void fillDataSetByID(ref DataSetPublicNumbers ds, int PublicNumberID, SubtableNames sub) => FillNumbers(ds, null, "[PublicNumberID] = @p0", sub, PublicNumberID);

        public void fillDataSetByInternalNumberID(ref DataSetPublicNumbers ds, int InternalNumberID, SubtableNames sub) => FillNumbers(ds, null, "[InternalNumberID] = @p0", sub, InternalNumberID);

        /// <summary>
        /// Number is used as a LIKE pattern, so wildcards in it widen the match.
        /// </summary>
        public void fillDataSetByNumber(ref DataSetPublicNumbers ds, OrderBy[] orderBy, string Number, SubtableNames sub) => FillNumbers(ds, orderBy, "[Number] LIKE @p0", sub, Number);

        public void fillDataSetByNumberList(ref DataSetPublicNumbers ds, string[] Numbers)
        {
            // Numbers are sent in batches of at most 500 placeholders per query. For 1200 numbers
            // the batches are 0–499, 500–999 and 1000–1199, and the last one uses @p0 to @p199. An
            // empty array runs no query at all.
            for (int i = 0; i < Numbers.Length; i += 500)
            {
                // part is already an object[], so it binds directly as FillNumbers' params array,
                // one element per @pj placeholder.
                object[] part = Numbers.Skip(i).Take(500).Cast<object>().ToArray();
                // After each batch, the internal numbers are filled from the keys of all public
                // number rows in the data set, including rows from earlier batches.
                FillNumbers(ds, null, "[Number] IN (" + string.Join(", ", part.Select((n, j) => "@p" + j)) + ")", embeddedSubTables, part);
            }
        }

        public DataSetPublicNumbers.PublicNumbersRow selectSingleEntry(ref DataSetPublicNumbers ds, int PublicNumberID, bool withSubtables)
        {
            // Without subtables, only the PublicNumbers row is loaded. The row comes from
            // FindByPublicNumberID as is; unlike DMUser, this method does not throw when the row
            // is missing.
            FillNumbers(ds, null, "[PublicNumberID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, PublicNumberID);
            return ds.PublicNumbers.FindByPublicNumberID(PublicNumberID);
        }

        private void FillNumbers(DataSetPublicNumbers ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.PublicNumbers, orderBy, where, args);
            // The order matters: the child rows are keyed by the InternalNumberID values that
            // FillWhere has just put into ds.PublicNumbers.
            if ((sub & SubtableNames.InternalNumber) != 0)
                FillChildren(ds.InternalNumbers, "InternalNumberID", Keys(ds.PublicNumbers, "InternalNumberID"));
        }

        public int updateDataSet(DataSetPublicNumbers ds) => Update(ds, "PublicNumbers");

        public DataSet getValueLists(ValueLists lists) => ValueLists(lists, List(ValueLists.InternalNumbers, "SELECT [InternalNumberID], [Number] FROM [InternalNumbers]"));

        /// <summary>
        /// Whether a public number lies in a number range of a trunk port; ambiguous when the ranges of
        /// more than one port bundle cover it.
        /// </summary>
        /// <summary>Whether the number lies in the number range (head number with or without country and area code, and a tail between start and end).</summary>
        public static bool IsInNumberRange(string number, string country, string area, string head, string tailStart, string tailEnd) =>
            NumberRange.Covers(number, country, area, head, tailStart, tailEnd);

        public bool CheckNewPublicNumber(string PublicNumber, out bool Ambiguous)
        {
            // Counts distinct PortBundleIDs, not ranges. If covering ranges sit on ports of
            // bundles 3, 3 and 7, the count is 2, so Ambiguous is true and the result is true. A
            // NULL range column reaches Covers as null through the "as string" cast.
            int bundles = Query("SELECT p.[PortBundleID], r.[CountryCode], r.[AreaCode], r.[HeadNumber], r.[TailNumberStart], r.[TailNumberEnd] "
                    + "FROM [PortNumberRanges] r JOIN [Port] p ON p.[PortID] = r.[PortID]").Rows.Cast<DataRow>()
                .Where(r => NumberRange.Covers(PublicNumber, r[1] as string, r[2] as string, r[3] as string, r[4] as string, r[5] as string))
                .Select(r => (int)r[0]).Distinct().Count();
            // One covering bundle gives true with Ambiguous false; none gives false for both.
            Ambiguous = bundles > 1;
            return bundles > 0;
        }
    }
}
