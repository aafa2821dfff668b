/*
 * Reads trunk port bundles into a typed DataSetPortBundle, with the port-level and bundle-level
 * child tables chosen by SubtableNames flags. It writes them back in a fixed table order and can
 * first cascade deletes to loaded children. DMPortManager reads ports joined with their bundle
 * type, plus their parameters, into a DataSetPortManager for the port manager's own queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The trunk port bundles (PortBundle) with their ports, parameters, number ranges, replacements and routed numbers.</summary>
    public class DMPortBundle : DMBase
    {
        [Flags]
        public enum SubtableNames
        {
            none = 0, None = none,
            port = 1, portparameter = 2, portnumberrange = 4, bundleparameter = 8, lineoutnumrepl = 16, routednumber = 32,
            /// <summary>
            /// Lower-case and capitalized names are aliases of the same values, so callers may use
            /// either.
            /// </summary>
            all = 63, All = all,
        }

        [Flags]
        public enum ValueLists { None = 0, Locations = 1, Charge_Components = 2 }

        /// <summary>
        /// selectSingleEntry with withSubtables does not load routednumber.
        /// </summary>
        public static SubtableNames embeddedSubTables = SubtableNames.port | SubtableNames.portparameter | SubtableNames.portnumberrange | SubtableNames.bundleparameter | SubtableNames.lineoutnumrepl;

        /// <summary>
        /// Tables are written parent first: bundles, then ports, then the port children, then the
        /// bundle children.
        /// </summary>
        private static readonly string[] writeOrder = { "PortBundle", "Port", "PortParameters", "PortNumberRanges", "PortBundleParameters", "PortBundleLineOutNumRepls", "RoutedNumbers" };

        public DMPortBundle() { }

        public DMPortBundle(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetAll(ref DataSetPortBundle ds, OrderBy[] orderBy, SubtableNames sub) => FillBundles(ds, orderBy, null, sub);

        public void fillDataSetByID(ref DataSetPortBundle ds, OrderBy[] orderBy, int PortBundleID, SubtableNames sub) => FillBundles(ds, orderBy, "[PortBundleID] = @p0", sub, PortBundleID);

        public void fillDataSetByLocationID(ref DataSetPortBundle ds, OrderBy[] orderBy, int LocationID, SubtableNames sub) => FillBundles(ds, orderBy, "[LocationID] = @p0", sub, LocationID);

        public void fillDataSetByName(ref DataSetPortBundle ds, OrderBy[] orderBy, string Name, SubtableNames sub) => FillBundles(ds, orderBy, "[Name] LIKE @p0", sub, Name);

        public void fillDataSetByType(ref DataSetPortBundle ds, OrderBy[] orderBy, PortBundleType type, SubtableNames sub) => FillBundles(ds, orderBy, "[PortBundleType] = @p0", sub, (short)type);

        public DataSetPortBundle.PortBundleRow selectSingleEntry(ref DataSetPortBundle ds, int PortBundleID, bool withSubtables)
        {
            FillBundles(ds, null, "[PortBundleID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.none, PortBundleID);
            return ds.PortBundle.FindByPortBundleID(PortBundleID);
        }

        public void fillDataSetWithChildData(ref DataSetPortBundle ds, DataSetPortBundle.PortBundleRow row, SubtableNames sub) => FillSubtables(ds, sub, new object[] { row.PortBundleID });

        private void FillBundles(DataSetPortBundle ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.PortBundle, orderBy, where, args);
            FillSubtables(ds, sub, Keys(ds.PortBundle, "PortBundleID"));
        }

        private void FillSubtables(DataSetPortBundle ds, SubtableNames sub, IEnumerable<object> bundleIDs)
        {
            object[] ids = bundleIDs.ToArray();
            // Ports are loaded whenever port parameters or number ranges are asked for, since
            // those are found through the port IDs.
            if ((sub & (SubtableNames.port | SubtableNames.portparameter | SubtableNames.portnumberrange)) != 0)
                FillChildren(ds.Port, "PortBundleID", ids);
            // Port IDs come from every port row in the set whose bundle is among ids, including
            // ports already loaded before this call.
            object[] portIDs = ds.Port.Where(p => ids.Contains(p.PortBundleID)).Select(p => (object)p.PortID).ToArray();
            if ((sub & SubtableNames.portparameter) != 0) FillChildren(ds.PortParameters, "PortID", portIDs);
            if ((sub & SubtableNames.portnumberrange) != 0) FillChildren(ds.PortNumberRanges, "PortID", portIDs);
            if ((sub & SubtableNames.bundleparameter) != 0) FillChildren(ds.PortBundleParameters, "PortBundleID", ids);
            if ((sub & SubtableNames.lineoutnumrepl) != 0) FillChildren(ds.PortBundleLineOutNumRepls, "PortBundleID", ids);
            if ((sub & SubtableNames.routednumber) != 0) FillChildren(ds.RoutedNumbers, "PortBundleID", ids);
        }

        /// <summary>Whether the data set holds a deleted row in any of its tables.</summary>
        public bool ContainsDeleteOperation(DataSetPortBundle ds) => ds.Tables.Cast<DataTable>().Any(t => t.Rows.Cast<DataRow>().Any(r => r.RowState == DataRowState.Deleted));

        /// <summary>Writes the data set; with deleteChildren the loaded rows below a deleted row are deleted with it.</summary>
        public int updateDataSet(DataSetPortBundle ds, bool deleteChildren = false)
        {
            if (deleteChildren)
                foreach (DataTable table in new DataTable[] { ds.PortBundle, ds.Port })
                    foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted).ToArray())
                        DeleteChildren(row);
            return Update(ds, writeOrder);
        }

        private static void DeleteChildren(DataRow row)
        {
            // A deleted row has only its Original version, so its children are looked up through
            // that version; asking for the current version would throw.
            foreach (DataRelation relation in row.Table.ChildRelations)
                foreach (DataRow child in row.GetChildRows(relation, DataRowVersion.Original).Where(c => c.RowState != DataRowState.Deleted))
                {
                    child.Delete();
                    // Recursion carries the delete down to grandchildren, such as the parameters
                    // of a port under a deleted bundle, as long as relations link them and they
                    // are loaded.
                    DeleteChildren(child);
                }
        }

        public void DeleteRoutedNumbers(int[] RoutedNumberIDs)
        {
            // Runs one DELETE per ID; an empty array deletes nothing, and an unknown ID removes no
            // row.
            foreach (int id in RoutedNumberIDs)
                Exec("DELETE FROM [RoutedNumbers] WHERE [RoutedNumberID] = @p0", id);
        }

        public int[] GetRoutedNumberIDsWithDescriptionLike(string Description) =>
            Column<int>("SELECT [RoutedNumberID] FROM [RoutedNumbers] WHERE [Description] LIKE @p0", Description).ToArray();

        /// <summary>
        /// Only PortPSK is filled, with the port's keys of the given type.
        /// </summary>
        public void FillDataSetWithPSK(DataSetPortBundle ds, int PortID, PSKType type) => FillWhere(ds.PortPSK, "[PortID] = @p0 AND [Type] = @p1", PortID, (short)type);

        public int UpdateDataSetWithPSK(DataSetPortBundle ds) => Update(ds.PortPSK);

        public DataSet getValueLists(ValueLists lists) => ValueLists(lists,
            List(ValueLists.Locations, "SELECT [LocationID], [Name] FROM [Locations]"),
            List(ValueLists.Charge_Components, "SELECT [ProfileID], [Name] FROM [Profiles]"));
    }

    /// <summary>The ports as the port manager (PBX trunks and site links) reads them, with their parameters.</summary>
    public class DMPortManager : DMBase
    {
        [Flags]
        public enum ValueLists { None = 0, PortBundles = 1 }

        /// <summary>
        /// Shared column list with the bundle type joined in; each reader appends its own WHERE
        /// clause.
        /// </summary>
        private const string Ports = "SELECT p.[PortID], p.[PortBundleID], p.[Name], p.[Host], p.[Enabled], b.[PortBundleType], p.[SiteConnectionType], p.[TransportDataType], "
            + "p.[SyncDataType], p.[MaxCalls], p.[Description] FROM [Port] p JOIN [PortBundle] b ON b.[PortBundleID] = p.[PortBundleID]";

        public DMPortManager() { }

        public DMPortManager(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>
        /// "%" matches every host, and the data set is cleared first.
        /// </summary>
        public void fillDataSetWithPorts(ref DataSetPortManager ds, PortBundleType type) => fillDataSetWithPorts(ref ds, type, "%", true);

        /// <summary>The ports of the bundle type on the host (a LIKE pattern) with their parameters, after clearing the data set when asked.</summary>
        public void fillDataSetWithPorts(ref DataSetPortManager ds, PortBundleType type, string Host, bool clear)
        {
            // Clear empties every table of the data set; without it, this method removes none of
            // the rows already there.
            if (clear)
                ds.Clear();
            Fill(ds.Port, Ports + " WHERE b.[PortBundleType] = @p0 AND p.[Host] LIKE @p1", (short)type, Host);
            // Parameters are fetched for the ports Keys reads from the Port table, which with
            // clear false may include ports from earlier calls.
            FillChildren(ds.PortParameters, "PortID", Keys(ds.Port, "PortID"));
        }

        public void fillDataSetWithPortsByPortID(ref DataSetPortManager ds, int PortID)
        {
            Fill(ds.Port, Ports + " WHERE p.[PortID] = @p0", PortID);
            // Unlike fillDataSetWithPorts, this never clears the data set.
            FillWhere(ds.PortParameters, "[PortID] = @p0", PortID);
        }

        /// <summary>The port and its parameter of the name.</summary>
        public void fillDataSetWithPortParameters(DataSetPortManager ds, int PortID, string Name)
        {
            Fill(ds.Port, Ports + " WHERE p.[PortID] = @p0", PortID);
            // Only the named parameter is loaded, not the port's other parameters.
            FillWhere(ds.PortParameters, "[PortID] = @p0 AND [Name] = @p1", PortID, Name);
        }

        public int updateDataSetPortParameters(DataSetPortManager ds) => Update(ds.PortParameters);

        public DataSet getValueLists(ValueLists lists) => ValueLists(lists, List(ValueLists.PortBundles, "SELECT [PortBundleID], [Name] FROM [PortBundle]"));
    }
}
