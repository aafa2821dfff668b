/*
 * Turns the difference between a configuration data set before and after a write into change
 * notifications. Each detector snapshots the rows it watches when it is constructed, and its
 * DetectChanges call, made after the write, has a RowTracker compare that snapshot with the rows
 * now present. The added, removed and modified rows are built into config objects by
 * DetectionHelper.Build, logged where a change log is given, and passed to ChangeManager. The
 * number detectors also collect the owning users and groups, and the port bundle child detectors
 * fan a change out to every port of the bundle. Construction must therefore happen before the
 * write and DetectChanges after it.
 */
namespace RenviLix.ChangeManagement.Detection
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using SWConfigDataLib.Datamanager;
    using RenviLix.ChangeManagement.Logging;

    // The detectors below take the transport enum (or entry) of the write only for the callers'
    // sake: what was removed is found in the data set itself (deleted rows, or rows no longer
    // there after the write), so the enums' deleted-entry lists are not needed.

    /// <summary>Internal numbers: added, removed and changed numbers are logged and notified.</summary>
    public class InternalNumberChangeDetection
    {
        /// <summary>
        /// The snapshot that every later Compare call is measured against.
        /// </summary>
        private readonly RowTracker _tracker;
        private readonly ChangeLog _changeLog;
        /// <summary>
        /// Set only by the data-set constructor and passed to Compare with the whole table; the
        /// single-row path never reads it.
        /// </summary>
        private readonly bool _wholeSet;

        /// <summary>
        /// Snapshots the whole InternalNumbers table, so it must run before the data set is
        /// written.
        /// </summary>
        public InternalNumberChangeDetection(DataSetInternalNumbers ds, object tEnum, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            _wholeSet = true;
            _tracker = new RowTracker(ds.InternalNumbers);
        }

        /// <summary>
        /// Snapshots one row only; pair it with DetectChanges(numberRow) rather than the data-set
        /// overload.
        /// </summary>
        public InternalNumberChangeDetection(DataSetInternalNumbers.InternalNumbersRow numberRow, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            _tracker = new RowTracker();
            _tracker.Take(numberRow);
        }

        /// <summary>Users whose own internal numbers changed (filled by DetectChanges).</summary>
        public ICollection<int> UsersWithChangedInternal { get; } = new HashSet<int>();

        /// <summary>Groups whose internal numbers changed (filled by DetectChanges).</summary>
        public ICollection<int> GroupsWithChangedInternal { get; } = new HashSet<int>();

        /// <summary>
        /// The same Build call that Apply uses, so a caller gets the same config shape that goes
        /// into the notifications.
        /// </summary>
        public static TInternalNumber getConfig(DataSetInternalNumbers.InternalNumbersRow numberRow)
        {
            return DetectionHelper.Build<TInternalNumber>(numberRow);
        }

        public void DetectChanges(DataSetInternalNumbers ds)
        {
            // Compares the current InternalNumbers table with the construction snapshot and
            // applies the result.
            Apply(_tracker.Compare(ds.InternalNumbers, _wholeSet));
        }

        public void DetectChanges(DataSetInternalNumbers.InternalNumbersRow numberRow)
        {
            // Compares the one row with its snapshot taken at construction.
            Apply(_tracker.Compare(numberRow));
        }

        /// <summary>
        /// Records the user and group of a number row in the sets. Null, zero and negative IDs are
        /// skipped, so a row with UserID 12 and GroupID null adds only 12 to the users. The sets
        /// drop repeats.
        /// </summary>
        private void Owners(RowValues values)
        {
            int? user = values.NullableIntOf("UserID");
            int? group = values.NullableIntOf("GroupID");
            if (user.HasValue && user.Value > 0)
            {
                UsersWithChangedInternal.Add(user.Value);
            }
            if (group.HasValue && group.Value > 0)
            {
                GroupsWithChangedInternal.Add(group.Value);
            }
        }

        private void Apply(RowChanges changes)
        {
            foreach (var added in changes.Added)
            {
                // Built from the row values, so a removed row is still described by the values it
                // had.
                var config = DetectionHelper.Build<TInternalNumber>(added);
                _changeLog?.LogInternalAdded(config);
                // The flags are (false, true) for added, (true, false) for removed and (false,
                // false) for modified, in that order in every Notify call of this file.
                ChangeManager.NotifyInternalNumberChanged(config.InternalNumberID, config, false, true);
                Owners(added);
            }
            foreach (var removed in changes.Removed)
            {
                var config = DetectionHelper.Build<TInternalNumber>(removed);
                _changeLog?.LogInternalRemoved(config);
                ChangeManager.NotifyInternalNumberChanged(config.InternalNumberID, config, true, false);
                Owners(removed);
            }
            foreach (var modified in changes.Modified)
            {
                var config = DetectionHelper.Build<TInternalNumber>(modified.After);
                // The single modification is wrapped in its own RowChanges so the helper logs just
                // this row, keyed by InternalNumberID and labelled by Number.
                DetectionHelper.Log(_changeLog, new RowChanges { Modified = { modified } }, "InternalNumberID", "Number");
                ChangeManager.NotifyInternalNumberChanged(config.InternalNumberID, config, false, false);
                // Both old and new owners are recorded, so moving a number from user 3 to user 7
                // marks both users.
                Owners(modified.Before);
                Owners(modified.After);
            }
            // Any added, removed or modified row requires a phone book reload; without a change
            // log the flag is not set anywhere.
            if (changes.Any && _changeLog != null)
            {
                _changeLog.ReloadPhoneBookRequired = true;
            }
        }
    }

    /// <summary>
    /// Public numbers (direct dial-in) of internal numbers; the users and groups owning an affected
    /// internal number are collected for the client pushes.
    /// </summary>
    public class PublicNumberChangeDetection
    {
        private readonly RowTracker _tracker;
        private readonly ChangeLog _changeLog;
        private readonly bool _wholeSet;
        /// <summary>
        /// Internal number values by InternalNumberID. Owners looks up a public number's
        /// InternalNumberID here and reads UserID and GroupID from the internal number.
        /// </summary>
        private readonly Dictionary<int, RowValues> _owners = new Dictionary<int, RowValues>();

        public PublicNumberChangeDetection(DataSetInternalNumbers ds, object tEnum, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            _wholeSet = true;
            _tracker = new RowTracker(ds.PublicNumbers);
            // Owners are taken before the write as well. Later calls only overwrite entries and
            // never remove them, so a public number whose internal number disappears still finds
            // its earlier owner.
            RememberOwners(ds.InternalNumbers);
        }

        public PublicNumberChangeDetection(DataSetInternalNumbers.InternalNumbersRow numberRow, object tEntry, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            // Only the PublicNumbers rows that belong to this internal number are snapshot.
            _tracker = new RowTracker(PublicRows(numberRow));
            RememberOwners(new[] { numberRow });
        }

        public ICollection<int> UsersWithChangedPublic { get; } = new HashSet<int>();

        public ICollection<int> GroupsWithChangedPublic { get; } = new HashSet<int>();

        /// <summary>
        /// Reads InternalNumberID through ValuesOf and selects the PublicNumbers rows of the same
        /// data set that carry that ID.
        /// </summary>
        private static IEnumerable<DataRow> PublicRows(DataSetInternalNumbers.InternalNumbersRow numberRow)
        {
            var values = RowTracker.ValuesOf(numberRow);
            return DetectionHelper.ChildRows(numberRow.Table.DataSet, "PublicNumbers", "InternalNumberID", values["InternalNumberID"]);
        }

        private void RememberOwners(IEnumerable<DataRow> internalNumbers)
        {
            foreach (DataRow row in internalNumbers)
            {
                if (row.RowState != DataRowState.Detached)
                {
                    var values = RowTracker.ValuesOf(row);
                    _owners[values.IntOf("InternalNumberID")] = values;
                }
            }
        }

        public void DetectChanges(DataSetInternalNumbers ds)
        {
            // Owners are refreshed before Apply so public numbers under newly added internal
            // numbers resolve to an owner.
            RememberOwners(ds.InternalNumbers);
            Apply(_tracker.Compare(ds.PublicNumbers, _wholeSet));
        }

        public void DetectChanges(DataSetInternalNumbers.InternalNumbersRow numberRow)
        {
            // A detached row is no longer in its table, so its values are not remembered again and
            // its public numbers cannot be looked up.
            if (numberRow.RowState != DataRowState.Detached)
            {
                RememberOwners(new[] { numberRow });
            }
            // For a detached row an empty set is compared, so the snapshot's public numbers count
            // as no longer there.
            Apply(_tracker.Compare(numberRow.RowState == DataRowState.Detached ? Enumerable.Empty<DataRow>() : PublicRows(numberRow), true));
        }

        private void Owners(RowValues publicNumber)
        {
            // A public number whose internal number was never remembered adds no user or group.
            if (_owners.TryGetValue(publicNumber.IntOf("InternalNumberID"), out var owner))
            {
                int? user = owner.NullableIntOf("UserID");
                int? group = owner.NullableIntOf("GroupID");
                // A lifted comparison: a null ID compares as false, so null is skipped like zero
                // and negative IDs.
                if (user > 0)
                {
                    UsersWithChangedPublic.Add(user.Value);
                }
                if (group > 0)
                {
                    GroupsWithChangedPublic.Add(group.Value);
                }
            }
        }

        private void Apply(RowChanges changes)
        {
            foreach (var added in changes.Added)
            {
                var config = DetectionHelper.Build<TPublicNumber>(added);
                _changeLog?.LogPublicAdded(config);
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, false, true);
                Owners(added);
            }
            foreach (var removed in changes.Removed)
            {
                var config = DetectionHelper.Build<TPublicNumber>(removed);
                _changeLog?.LogPublicRemoved(config);
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, true, false);
                Owners(removed);
            }
            foreach (var modified in changes.Modified)
            {
                var config = DetectionHelper.Build<TPublicNumber>(modified.After);
                DetectionHelper.Log(_changeLog, new RowChanges { Modified = { modified } }, "PublicNumberID", "Number");
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, false, false);
                Owners(modified.Before);
                Owners(modified.After);
            }
            if (changes.Any && _changeLog != null)
            {
                _changeLog.ReloadPhoneBookRequired = true;
            }
        }
    }

    /// <summary>The public numbers page (DataSetPublicNumbers) on its own.</summary>
    public class PublicNumberEnumChangeDetector
    {
        private readonly RowTracker _tracker;
        /// <summary>
        /// This detector keeps its own log, which is written out at the end of every Apply.
        /// </summary>
        private readonly InternalNumberEnumChangeLog _changeLog = new InternalNumberEnumChangeLog();
        private readonly bool _wholeSet;

        /// <summary>
        /// Snapshots the single row; _wholeSet stays false here.
        /// </summary>
        public PublicNumberEnumChangeDetector(DataSetPublicNumbers.PublicNumbersRow row, object entry)
        {
            _tracker = new RowTracker();
            _tracker.Take(row);
        }

        public PublicNumberEnumChangeDetector(DataSetPublicNumbers ds, object tEnum)
        {
            _wholeSet = true;
            _tracker = new RowTracker(ds.PublicNumbers);
        }

        /// <summary>
        /// Accumulated with |= across calls, so once a change is seen it stays true for the
        /// detector's lifetime.
        /// </summary>
        public bool IsPhonebookReloadRequired { get; private set; }

        public void DetectChanges(DataSetPublicNumbers.PublicNumbersRow row)
        {
            Apply(_tracker.Compare(row));
        }

        public void DetectChanges(DataSetPublicNumbers ds)
        {
            Apply(_tracker.Compare(ds.PublicNumbers, _wholeSet));
        }

        private void Apply(RowChanges changes)
        {
            foreach (var added in changes.Added)
            {
                var config = DetectionHelper.Build<TPublicNumber>(added);
                _changeLog.LogPublicAdded(config);
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, false, true);
            }
            foreach (var removed in changes.Removed)
            {
                var config = DetectionHelper.Build<TPublicNumber>(removed);
                _changeLog.LogPublicRemoved(config);
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, true, false);
            }
            foreach (var modified in changes.Modified)
            {
                var config = DetectionHelper.Build<TPublicNumber>(modified.After);
                // Logged one modification at a time, keyed by PublicNumberID and labelled by
                // Number.
                DetectionHelper.Log(_changeLog, new RowChanges { Modified = { modified } }, "PublicNumberID", "Number");
                ChangeManager.NotifyPublicNumberChanged(config.PublicNumberID, config, false, false);
            }
            // Unlike the detectors above, no owners are collected here; only the reload flag and
            // the log are updated.
            IsPhonebookReloadRequired |= changes.Any;
            // Written after every Apply, including one with no changes.
            _changeLog.WriteChangeLog();
        }
    }

    /// <summary>Host and enabled state of the ports (the gateways reconnect on a change).</summary>
    public class PortHostEnabledChangeDetection
    {
        /// <summary>
        /// Built through DetectionHelper.ColumnsOf for TPortHostEnabled with PortID and
        /// PortBundleType named, and shared by both constructors.
        /// </summary>
        private readonly RowTracker _tracker = new RowTracker(DetectionHelper.ColumnsOf<TPortHostEnabled>("PortID", "PortBundleType"));
        /// <summary>
        /// Bundle type by PortBundleID, taken from the bundle rows because Config only receives
        /// port values.
        /// </summary>
        private readonly Dictionary<int, short> _bundleTypes = new Dictionary<int, short>();

        public PortHostEnabledChangeDetection(DataSetPortBundle ds, object tEnum, ChangeLog changeLog)
        {
            // Snapshots every port plus the type of every bundle before the write.
            _tracker.Take(ds.Port);
            RememberBundles(ds.PortBundle);
        }

        public PortHostEnabledChangeDetection(DataSetPortBundle.PortBundleRow bundleRow, object tEntry, ChangeLog changeLog)
        {
            // Only the ports of this bundle are snapshot, found through their PortBundleID.
            _tracker.Take(Ports(bundleRow));
            RememberBundles(new[] { bundleRow });
        }

        private static IEnumerable<DataRow> Ports(DataRow bundleRow)
        {
            return DetectionHelper.ChildRows(bundleRow.Table.DataSet, "Port", "PortBundleID", RowTracker.ValuesOf(bundleRow)["PortBundleID"]);
        }

        private void RememberBundles(IEnumerable<DataRow> bundles)
        {
            foreach (DataRow row in bundles)
            {
                if (row.RowState != DataRowState.Detached)
                {
                    var values = RowTracker.ValuesOf(row);
                    // The type is narrowed to short to match TPortHostEnabled.PortBundleType.
                    _bundleTypes[values.IntOf("PortBundleID")] = (short)values.IntOf("PortBundleType");
                }
            }
        }

        /// <summary>
        /// Bundles are refreshed first so ports of new bundles get their type, then the whole Port
        /// table is compared.
        /// </summary>
        public void detectChanges(DataSetPortBundle ds)
        {
            RememberBundles(ds.PortBundle);
            Apply(_tracker.Compare(ds.Port, true));
        }

        public void detectChanges(DataSetPortBundle.PortBundleRow bundleRow)
        {
            // A detached bundle cannot be queried for its ports, so an empty set is compared and
            // its snapshot ports count as no longer there.
            var rows = bundleRow.RowState == DataRowState.Detached ? Enumerable.Empty<DataRow>() : Ports(bundleRow);
            Apply(_tracker.Compare(rows, true));
        }

        private TPortHostEnabled Config(RowValues port)
        {
            var config = DetectionHelper.Build<TPortHostEnabled>(port);
            // Without a remembered bundle the type is left as Build set it.
            if (_bundleTypes.TryGetValue(port.IntOf("PortBundleID"), out short type))
            {
                config.PortBundleType = type;
            }
            return config;
        }

        /// <summary>
        /// No change log is kept here; every port change only produces a notification keyed by
        /// PortID.
        /// </summary>
        private void Apply(RowChanges changes)
        {
            foreach (var added in changes.Added)
            {
                ChangeManager.NotifyPortChanged(added.IntOf("PortID"), Config(added), false, true);
            }
            foreach (var removed in changes.Removed)
            {
                ChangeManager.NotifyPortChanged(removed.IntOf("PortID"), Config(removed), true, false);
            }
            foreach (var modified in changes.Modified)
            {
                ChangeManager.NotifyPortChanged(modified.After.IntOf("PortID"), Config(modified.After), false, false);
            }
        }
    }

    /// <summary>
    /// Base of the detectors of a port bundle's child table: a change is logged and each port of
    /// the bundle is told that the list changed.
    /// </summary>
    public abstract class PortBundleChildChangeDetection
    {
        private readonly RowTracker _tracker = new RowTracker();
        private readonly ChangeLog _changeLog;
        /// <summary>
        /// Name of the child table in DataSetPortBundle, also sent to each port as the thing that
        /// changed.
        /// </summary>
        private readonly string _table;
        private readonly string _idColumn;
        /// <summary>
        /// Column used as the label when logging; a derived class may pass null.
        /// </summary>
        private readonly string _nameColumn;
        private readonly bool _wholeSet;

        protected PortBundleChildChangeDetection(string table, string idColumn, string nameColumn, DataSetPortBundle ds, ChangeLog changeLog)
        {
            _table = table;
            _idColumn = idColumn;
            _nameColumn = nameColumn;
            _changeLog = changeLog;
            _wholeSet = true;
            // Reads the child table by name from the data set.
            _tracker.Take(DetectionHelper.Rows(ds, table));
        }

        protected PortBundleChildChangeDetection(string table, string idColumn, string nameColumn, DataSetPortBundle.PortBundleRow bundleRow, ChangeLog changeLog)
        {
            _table = table;
            _idColumn = idColumn;
            _nameColumn = nameColumn;
            _changeLog = changeLog;
            // Only the child rows whose PortBundleID matches the given bundle are snapshot.
            _tracker.Take(Children(bundleRow));
        }

        private IEnumerable<DataRow> Children(DataRow bundleRow)
        {
            return DetectionHelper.ChildRows(bundleRow.Table.DataSet, _table, "PortBundleID", RowTracker.ValuesOf(bundleRow)["PortBundleID"]);
        }

        public void DetectChanges(DataSetPortBundle ds)
        {
            // The table is looked up by name again, after the write, and compared with the
            // snapshot.
            Apply(ds, _tracker.Compare(DetectionHelper.Rows(ds, _table), _wholeSet));
        }

        public void DetectChanges(DataSetPortBundle.PortBundleRow bundleRow)
        {
            var rows = bundleRow.RowState == DataRowState.Detached ? Enumerable.Empty<DataRow>() : Children(bundleRow);
            // The data set is taken from the row's table, so the bundle row must still have one
            // here.
            Apply(bundleRow.Table.DataSet, _tracker.Compare(rows, true));
        }

        private void Apply(DataSet ds, RowChanges changes)
        {
            // With no changes nothing is logged and no port is notified.
            if (!changes.Any)
            {
                return;
            }
            DetectionHelper.Log(_changeLog, changes, _idColumn, _nameColumn);
            // Collects the affected bundles once. For example, rows added in bundle 4 and modified
            // in bundles 4 and 9 give {4, 9}. A modification counts under its new bundle only, so
            // a row moved from bundle 2 to 9 notifies the ports of 9.
            var bundles = new HashSet<int>(changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)).Select(v => v.IntOf("PortBundleID")));
            foreach (int bundleId in bundles)
            {
                foreach (DataRow port in DetectionHelper.ChildRows(ds, "Port", "PortBundleID", bundleId))
                {
                    // Deleted ports are skipped; the ports still present are told the table name.
                    if (port.RowState != DataRowState.Deleted)
                    {
                        ChangeManager.NotifyPortChanged(RowTracker.ValuesOf(port).IntOf("PortID"), _table);
                    }
                }
            }
        }
    }

    /// <summary>The numbers routed to a port bundle.</summary>
    public class RoutedNumbersChangeDetection : PortBundleChildChangeDetection
    {
        /// <summary>
        /// Routed numbers are logged by RoutedNumberID and labelled by Number.
        /// </summary>
        public RoutedNumbersChangeDetection(DataSetPortBundle ds, object tEnum, ChangeLog changeLog)
            : base("RoutedNumbers", "RoutedNumberID", "Number", ds, changeLog)
        {
        }

        public RoutedNumbersChangeDetection(DataSetPortBundle.PortBundleRow bundleRow, object tEntry, ChangeLog changeLog)
            : base("RoutedNumbers", "RoutedNumberID", "Number", bundleRow, changeLog)
        {
        }
    }

    /// <summary>The routing time slices of a port bundle (table RoutingTimeSlices, when the data set has it).</summary>
    public class RoutingTimeSliceChangeDetection : PortBundleChildChangeDetection
    {
        /// <summary>
        /// No name column is given, so time slices are logged by TimeSliceID alone.
        /// </summary>
        public RoutingTimeSliceChangeDetection(DataSetPortBundle ds, object tEnum, ChangeLog changeLog)
            : base("RoutingTimeSlices", "TimeSliceID", null, ds, changeLog)
        {
        }

        public RoutingTimeSliceChangeDetection(DataSetPortBundle.PortBundleRow bundleRow, object tEntry, ChangeLog changeLog)
            : base("RoutingTimeSlices", "TimeSliceID", null, bundleRow, changeLog)
        {
        }
    }

    /// <summary>The mobile identification numbers (MIN) of a user.</summary>
    public class MobileIdentificationNumberChangeDetection
    {
        private readonly RowTracker _tracker;

        public MobileIdentificationNumberChangeDetection(DataSetPhoneClient ds)
        {
            // Snapshots the whole MobileIdentificationNumbers table.
            _tracker = new RowTracker(ds.MobileIdentificationNumbers);
        }

        /// <summary>The row is deleted next; it is reported as removed.</summary>
        public void AddRemovedEntry(DataSetPhoneClient.MobileIdentificationNumbersRow row)
        {
            // Must be called before the row is deleted so the tracker still can read it.
            _tracker.MarkRemoved(row);
        }

        public void DetectChanges(DataSetPhoneClient ds)
        {
            // Only added and removed entries are handled below; modified entries produce no
            // notification.
            var changes = _tracker.Compare(ds.MobileIdentificationNumbers, false);
            foreach (var added in changes.Added)
            {
                // The notification is keyed by UserID rather than by an entry ID.
                ChangeManager.NotifyMobileIdentificationNumberChanged(added.IntOf("UserID"), DetectionHelper.Build<TMobileIdentificationNumber>(added), false, true);
            }
            foreach (var removed in changes.Removed)
            {
                ChangeManager.NotifyMobileIdentificationNumberChanged(removed.IntOf("UserID"), DetectionHelper.Build<TMobileIdentificationNumber>(removed), true, false);
            }
        }
    }

    /// <summary>The parallel call numbers of a user.</summary>
    public class ParallelCallChangeDetection
    {
        private readonly RowTracker _tracker;
        private readonly ChangeLog _changeLog;

        /// <summary>
        /// Snapshots every ParallelCalls row.
        /// </summary>
        public ParallelCallChangeDetection(DataSetPhoneClient ds, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            _tracker = new RowTracker(ds.ParallelCalls);
        }

        public void DetectChanges(DataSetPhoneClient ds, List<int> removedEntryIds)
        {
            // A null list is treated as empty.
            foreach (int id in removedEntryIds ?? new List<int>())
            {
                // Each listed EntryID is marked removed before the comparison, so it is reported
                // as removed in the comparison below.
                _tracker.MarkRemovedKey(id);
            }
            var changes = _tracker.Compare(ds.ParallelCalls, false);
            // All changes are logged together, keyed by UserID and labelled by Number, before any
            // notification.
            DetectionHelper.Log(_changeLog, changes, "UserID", "Number");
            foreach (var added in changes.Added)
            {
                // Notifications here are keyed by EntryID, while the log above uses UserID.
                ChangeManager.NotifyParallelCallChanged(added.IntOf("EntryID"), DetectionHelper.Build<TParallelCall>(added), false, true);
            }
            foreach (var removed in changes.Removed)
            {
                ChangeManager.NotifyParallelCallChanged(removed.IntOf("EntryID"), DetectionHelper.Build<TParallelCall>(removed), true, false);
            }
            foreach (var modified in changes.Modified)
            {
                ChangeManager.NotifyParallelCallChanged(modified.After.IntOf("EntryID"), DetectionHelper.Build<TParallelCall>(modified.After), false, false);
            }
        }
    }
}
