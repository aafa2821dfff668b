/*
 * Finds what an administration write changed and turns it into change-log entries and
 * ChangeManager notifications. A detector registers one watch per table. Start takes a snapshot
 * through each RowTracker before the write, and Run compares against it after the write. Each
 * table's non-empty RowChanges go to its handler, which logs through the shared ChangeLog and
 * notifies per row; Run writes the log once at the end. Watches must be registered before Start,
 * and Run must get the same kind of input Start got: a whole data set or one main row.
 */
namespace RenviLix.ChangeManagement.Detection
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using IpPbx.Configuration.Model.Info;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.ChangeManagement.Logging;
    using RenviLix.Transport.Users;

    /// <summary>
    /// Base of the detectors of an administration page (users, groups, locations, profiles): a main
    /// table and child tables tied to it by a parent id column. Built either over the whole data set
    /// (rows no longer there after the write count as removed) or over one main row and its children.
    /// </summary>
    public abstract class EnumChangeDetectorBase
    {
        /// <summary>
        /// One watched table: its name, the column linking it to the main row (null for the main
        /// table), the tracker holding its snapshot, and the handler that receives its changes.
        /// </summary>
        private sealed class TableWatch
        {
            public string Table;
            public string ParentColumn;
            public RowTracker Tracker;
            public Action<RowChanges> Notify;
        }

        private readonly List<TableWatch> _watches = new List<TableWatch>();
        private readonly string _mainKey;
        /// <summary>
        /// The main row given to Start; Run(DataRow) falls back to it when called with null.
        /// </summary>
        private DataRow _mainRow;
        /// <summary>
        /// Key value of the main row, used to pick out the child rows of every other watched table.
        /// </summary>
        private object _parentId;
        /// <summary>
        /// Set only by Start(DataSet) and handed to Compare by Run(DataSet); Run(DataRow) always
        /// hands true.
        /// </summary>
        private bool _wholeSet;

        protected EnumChangeDetectorBase(string mainKey, ChangeLog changeLog)
        {
            _mainKey = mainKey;
            ChangeLog = changeLog;
        }

        protected ChangeLog ChangeLog { get; }

        /// <summary>Set when a change concerns what the phonebooks show.</summary>
        public bool IsPhonebookReloadRequired { get; protected set; }

        /// <summary>Registers a table (the main one with parentColumn null) before Start.</summary>
        private protected void Watch(string table, string parentColumn, Action<RowChanges> notify, Func<string, bool> columns = null)
        {
            // The optional column filter goes to the row tracker; watches are handled in the order
            // they were added.
            _watches.Add(new TableWatch { Table = table, ParentColumn = parentColumn, Tracker = new RowTracker(columns), Notify = notify });
        }

        protected void Start(DataSet ds)
        {
            _wholeSet = true;
            foreach (var watch in _watches)
            {
                // Every watched table is snapshotted in full, so the rows of all entries are
                // compared later.
                watch.Tracker.Take(DetectionHelper.Rows(ds, watch.Table));
            }
        }

        protected void Start(DataRow mainRow)
        {
            _mainRow = mainRow;
            // With no main row nothing is snapshotted and _parentId stays null.
            if (mainRow == null)
            {
                return;
            }
            // The key is read through the tracker's value map, for example the "UserID" value of a
            // user row.
            _parentId = RowTracker.ValuesOf(mainRow)[_mainKey];
            foreach (var watch in _watches)
            {
                watch.Tracker.Take(RowsOf(watch, mainRow));
            }
        }

        private IEnumerable<DataRow> RowsOf(TableWatch watch, DataRow mainRow)
        {
            if (watch.ParentColumn == null)
            {
                // A detached main row is treated as absent, so a row that the write attaches to
                // its table shows up as added.
                return mainRow.RowState == DataRowState.Detached ? Enumerable.Empty<DataRow>() : new[] { mainRow };
            }
            // Child rows are the rows in the main row's data set whose ParentColumn value equals
            // _parentId.
            return DetectionHelper.ChildRows(mainRow.Table.DataSet, watch.Table, watch.ParentColumn, _parentId);
        }

        protected void Run(DataSet ds)
        {
            foreach (var watch in _watches)
            {
                // Each table's rows are compared against its snapshot; tables without changes get
                // no call.
                var changes = watch.Tracker.Compare(DetectionHelper.Rows(ds, watch.Table), _wholeSet);
                if (changes.Any)
                {
                    watch.Notify(changes);
                }
            }
            // The log is written after all handlers have run, so it holds every table's entries; a
            // null log is skipped.
            ChangeLog?.WriteChangeLog();
        }

        protected void Run(DataRow mainRow)
        {
            // A null argument falls back to the row given to Start; if both are null, nothing
            // happens and no log is written.
            mainRow = mainRow ?? _mainRow;
            if (mainRow == null)
            {
                return;
            }
            // For a deleted or detached row the id taken at Start is kept, so its former children
            // are still found by it.
            if (mainRow.RowState != DataRowState.Detached && mainRow.RowState != DataRowState.Deleted)
            {
                // a new row gets its database id by the write
                _parentId = RowTracker.ValuesOf(mainRow)[_mainKey];
            }
            foreach (var watch in _watches)
            {
                // The main row and its children are compared against the snapshot taken at Start.
                var changes = watch.Tracker.Compare(RowsOf(watch, mainRow), true);
                if (changes.Any)
                {
                    watch.Notify(changes);
                }
            }
            ChangeLog?.WriteChangeLog();
        }

        /// <summary>Calls the notification for every added, removed and changed row.</summary>
        private protected static void Each(RowChanges changes, Action<RowValues, bool, bool, List<string>> notify)
        {
            foreach (var added in changes.Added)
            {
                notify(added, false, true, null);
            }
            foreach (var removed in changes.Removed)
            {
                notify(removed, true, false, null);
            }
            foreach (var modified in changes.Modified)
            {
                notify(modified.After, false, false, modified.Columns);
            }
        }
    }

    /// <summary>Users with their memberships, Windows accounts, signal relations and e-mail addresses.</summary>
    public class UserEnumChangeDetector : EnumChangeDetectorBase
    {
        /// <summary>
        /// Tells from a changed column name whether it belongs to the forwarding settings; built
        /// from TForwardingConfig and "UserID".
        /// </summary>
        private static readonly Func<string, bool> ForwardingColumns = DetectionHelper.ColumnsOf<TForwardingConfig>("UserID");
        /// <summary>
        /// Set only when a user entry or enum is given; it then runs before the row comparison.
        /// </summary>
        private readonly UserEmailAddressChangeDetection _emailAddresses;

        public UserEnumChangeDetector(DataSetUser.UsersRow row)
            : base("UserID", new UserChangeLog())
        {
            // Watches are registered before Start, so Start snapshots all of them.
            Register();
            Start(row);
        }

        /// <summary>
        /// Runs the row constructor first, so the watches and the snapshot exist before e-mail
        /// detection is set up.
        /// </summary>
        public UserEnumChangeDetector(DataSetUser.UsersRow row, TUserEnum.TUserEntry entry)
            : this(row)
        {
            if (entry != null)
            {
                _emailAddresses = new UserEmailAddressChangeDetection(row, entry, (UserChangeLog)ChangeLog);
            }
        }

        public UserEnumChangeDetector(DataSetUser ds, TUserEnum tEnum)
            : base("UserID", new UserChangeLog())
        {
            Register();
            Start(ds);
            if (tEnum != null)
            {
                _emailAddresses = new UserEmailAddressChangeDetection(ds, tEnum, (UserChangeLog)ChangeLog);
            }
        }

        private void Register()
        {
            Watch("Users", null, OnUsers);
            // A membership change is sent both to its user and to its group.
            Watch("Membership", "UserID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "UserID", null);
                Each(changes, (v, deleted, created, columns) =>
                {
                    var membership = DetectionHelper.Build<TMembership>(v);
                    ChangeManager.NotifyUserMembershipChanged(membership.UserID, membership, deleted, created, false);
                    ChangeManager.NotifyGroupMembershipChanged(membership.GroupID, membership, deleted, created, false);
                });
            });
            Watch("UserNTAccounts", "UserID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "UserID", "NTAccount");
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyUserNTAccountChanged(v.IntOf("EntryID"), DetectionHelper.Build<TUserNTAccount>(v), deleted, created));
            });
            Watch("SignalRelations", "UserId", changes =>
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifySignalRelationChanged(v.IntOf("SigRelID"), DetectionHelper.Build<TSignalRelation>(v), deleted, created)));
        }

        private void OnUsers(RowChanges changes)
        {
            // The names of all touched users go into the log first, so the entries logged next can
            // carry them.
            foreach (var user in changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)))
            {
                ChangeLog.AddUserName(user.IntOf("UserID"), user.StringOf("Name"));
            }
            DetectionHelper.Log(ChangeLog, changes, "UserID", "Name");
            Each(changes, (v, deleted, created, columns) =>
            {
                int userId = v.IntOf("UserID");
                // The phone-notify flag is checked per user after Log has filled the log for this
                // change.
                ChangeManager.NotifyUserStaticChanged(userId, DetectionHelper.Build<TUserStatic>(v), deleted, created, ChangeLog.IsNotifyPhoneRequiredForUser(userId));
                // Forwarding is sent for added and removed users, whose column list is null, and
                // for changes that touch a forwarding column.
                if (columns == null || columns.Any(ForwardingColumns))
                {
                    var forwarding = DetectionHelper.Build<TForwardingConfig>(v);
                    forwarding.UserID = userId;
                    ChangeManager.NotifyForwardingChanged(userId, forwarding, deleted, created);
                }
                // The phonebook needs reloading when Hide or Locked changes, or any column whose
                // name contains "Name" in any case, for example "FirstName".
                if (columns == null || columns.Any(c => c.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0 || c == "Hide" || c == "Locked"))
                {
                    IsPhonebookReloadRequired = true;
                }
            });
        }

        public void detectChanges(DataSetUser.UsersRow row)
        {
            // E-mail changes are detected before Run, so their log entries are in the log that Run
            // writes.
            _emailAddresses?.DetectChanges(row);
            Run(row);
            // The or keeps a flag a handler has already set and adds the log's own flag on top.
            IsPhonebookReloadRequired |= ChangeLog.ReloadPhoneBookRequired;
        }

        public void detectChanges(DataSetUser ds)
        {
            _emailAddresses?.DetectChanges(ds);
            Run(ds);
            IsPhonebookReloadRequired |= ChangeLog.ReloadPhoneBookRequired;
        }

        /// <summary>A user was deleted (outside a data set write): logged and notified.</summary>
        public static void OnDeleteUser(STraceInfo trace, int userId, string name)
        {
            // Builds its own log outside any detector; the user is notified as deleted (true,
            // false) with the phone flag set, and then the log is written.
            trace?.TraceInfo("OnDeleteUser", "User {0} ({1}) deleted", userId, name);
            var log = new UserChangeLog();
            log.AddUserName(userId, name);
            log.CurrentID = userId;
            log.CurrentName = name ?? string.Empty;
            log.Add(KindOfChange.Removed, name);
            ChangeManager.NotifyUserStaticChanged(userId, new TUserStatic { Name = name }, true, false, true);
            log.WriteChangeLog();
        }

        /// <summary>The voicemail counter of a user changed (not logged).</summary>
        public static void OnChangeVoicemailCounter(int userId, int newCount)
        {
            var counter = new TVoicemailCounter();
            // The one count is given under several property names.
            Helper.ApplyPropertyValues(counter, new { UserID = userId, NewVoicemail = newCount, Count = newCount, VoiceMailCount = newCount, NewVMCount = newCount });
            ChangeManager.NotifyVoiceMailCounterChanged(userId, counter, false, false);
        }
    }

    /// <summary>Groups with their memberships, internal and substituted numbers and signal relations.</summary>
    public class GroupEnumChangeDetector : EnumChangeDetectorBase
    {
        public GroupEnumChangeDetector(DataSetGroups.GroupsRow row, object entry)
            : base("GroupID", new GroupChangeLog())
        {
            Register();
            Start(row);
        }

        public GroupEnumChangeDetector(DataSetGroups ds, object tEnum)
            : base("GroupID", new GroupChangeLog())
        {
            Register();
            Start(ds);
        }

        private void Register()
        {
            Watch("Groups", null, changes =>
            {
                // Group names go into the log before Log runs, so its entries can carry them.
                foreach (var group in changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)))
                {
                    ChangeLog.AddGroupName(group.IntOf("GroupID"), group.StringOf("Name"));
                }
                DetectionHelper.Log(ChangeLog, changes, "GroupID", "Name");
                Each(changes, (v, deleted, created, columns) =>
                {
                    ChangeManager.NotifyGroupChanged(v.IntOf("GroupID"), DetectionHelper.Build<TGroup>(v), deleted, created);
                    // Only name changes, or added and removed groups, ask for a phonebook reload.
                    if (columns == null || columns.Any(c => c.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        IsPhonebookReloadRequired = true;
                    }
                });
            });
            Watch("Membership", "GroupID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "GroupID", null);
                Each(changes, (v, deleted, created, columns) =>
                {
                    var membership = DetectionHelper.Build<TMembership>(v);
                    ChangeManager.NotifyGroupMembershipChanged(membership.GroupID, membership, deleted, created, false);
                    ChangeManager.NotifyUserMembershipChanged(membership.UserID, membership, deleted, created, false);
                });
            });
            Watch("InternalNumbers", "GroupID", changes =>
            {
                // Any change to a group's internal numbers asks for a phonebook reload.
                IsPhonebookReloadRequired = true;
                foreach (var added in changes.Added)
                {
                    ChangeLog.LogInternalAdded(DetectionHelper.Build<TInternalNumber>(added));
                }
                foreach (var removed in changes.Removed)
                {
                    ChangeLog.LogInternalRemoved(DetectionHelper.Build<TInternalNumber>(removed));
                }
                // Only the modified rows go to the generic Log; added and removed numbers were
                // logged by the calls above.
                var modifiedOnly = new RowChanges();
                modifiedOnly.Modified.AddRange(changes.Modified);
                DetectionHelper.Log(ChangeLog, modifiedOnly, "InternalNumberID", "Number");
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyInternalNumberChanged(v.IntOf("InternalNumberID"), DetectionHelper.Build<TInternalNumber>(v), deleted, created));
            });
            Watch("SubstitutedNumbers", "GroupID", changes =>
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifySubstituteNumberChanged(v.IntOf("SubstitutedNumberID"), DetectionHelper.Build<TSubstitutedNumber>(v), deleted, created)));
            Watch("SignalRelations", "GroupId", changes =>
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifySignalRelationChanged(v.IntOf("SigRelID"), DetectionHelper.Build<TSignalRelation>(v), deleted, created)));
        }

        public void detectChanges(DataSetGroups.GroupsRow row)
        {
            Run(row);
            IsPhonebookReloadRequired |= ChangeLog.ReloadPhoneBookRequired;
        }

        public void detectChanges(DataSetGroups ds)
        {
            Run(ds);
            IsPhonebookReloadRequired |= ChangeLog.ReloadPhoneBookRequired;
        }
    }

    /// <summary>Feature profiles and their feature lists.</summary>
    public class FeatureProfileEnumChangeDetector : EnumChangeDetectorBase
    {
        public FeatureProfileEnumChangeDetector(DataSetFeatureProfile.FeatureProfileRow row, object entry)
            : base("FeatureProfileID", new FeatureProfileChangeLog())
        {
            Register();
            Start(row);
        }

        public FeatureProfileEnumChangeDetector(DataSetFeatureProfile ds, object tEnum)
            : base("FeatureProfileID", new FeatureProfileChangeLog())
        {
            Register();
            Start(ds);
        }

        private void Register()
        {
            Watch("FeatureProfile", null, changes =>
            {
                foreach (var profile in changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)))
                {
                    ChangeLog.AddFeatureProfile(profile.IntOf("FeatureProfileID"), profile.StringOf("Name"));
                }
                DetectionHelper.Log(ChangeLog, changes, "FeatureProfileID", "Name");
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyChanged(SubscriptionType.FeatureChanged, v.IntOf("FeatureProfileID"), deleted, created));
            });
            Watch("FeatureProfileEntry", "FeatureProfileID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "FeatureProfileID", "FeatureID");
                // One FeatureChanged notification is sent per distinct profile: three changed
                // entries of one profile give a single notification.
                foreach (int profileId in changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)).Select(v => v.IntOf("FeatureProfileID")).Distinct())
                {
                    ChangeManager.NotifyChanged(SubscriptionType.FeatureChanged, profileId);
                }
            });
        }

        public void detectChanges(DataSetFeatureProfile.FeatureProfileRow row)
        {
            Run(row);
        }

        public void detectChanges(DataSetFeatureProfile ds)
        {
            Run(ds);
        }
    }

    /// <summary>The fax client settings of a user.</summary>
    public class FaxServerConfigEnumChangeDetector : EnumChangeDetectorBase
    {
        public FaxServerConfigEnumChangeDetector(DataSetFaxServer.FaxClientLocalConfigRow row)
            : base("UserID", new FaxServerChangeLog())
        {
            // The single watch is registered before Start, because Start snapshots only registered
            // watches.
            Watch("FaxClientLocalConfig", null, changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "UserID", null);
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyChanged(SubscriptionType.UserChanged, v.IntOf("UserID"), deleted, created));
            });
            Start(row);
        }

        public void DetectChanges(DataSetFaxServer ds)
        {
            // Only the table's first row is compared; an empty table passes null, which falls back
            // to the row given to Start.
            Run(ds.FaxClientLocalConfig.Count > 0 ? ds.FaxClientLocalConfig[0] : null);
        }
    }
}

namespace RenviLix.ChangeManagement.Detection.WebServices
{
    using System.Linq;
    using SWConfigDataLib.Datamanager;
    using RenviLix.ChangeManagement.Logging;

    /// <summary>Locations with their public access prefixes.</summary>
    public class LocationEnumChangeDetector : EnumChangeDetectorBase
    {
        public LocationEnumChangeDetector(DataSetLocations.LocationsRow row, object entry)
            : base("LocationID", new LocationChangeLog())
        {
            Register();
            Start(row);
        }

        public LocationEnumChangeDetector(DataSetLocations ds, object tEnum)
            : base("LocationID", new LocationChangeLog())
        {
            Register();
            Start(ds);
        }

        private void Register()
        {
            Watch("Locations", null, changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "LocationID", "Name");
                Each(changes, (v, deleted, created, columns) =>
                {
                    int locationId = v.IntOf("LocationID");
                    // Added and removed locations have no column list, so all value keys are sent
                    // instead, leaving out keys that start with the U+0001 character.
                    ChangeManager.NotifyLocationChanged(locationId, deleted, created, columns ?? v.Keys.Where(k => !k.StartsWith("\u0001")).ToList());
                    ChangeManager.NotifyLocationEntryChanged(locationId, DetectionHelper.Build<TLocation>(v), deleted, created);
                });
            });
            Watch("PublicAccessPrefix", "LocationID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "LocationID", "Prefix");
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyPublicAccessPrefixChanged(v.IntOf("PublicAccessPrefixID"), DetectionHelper.Build<TPublicAccessPrefix>(v), deleted, created));
            });
        }

        public void DetectChanges(DataSetLocations.LocationsRow row)
        {
            Run(row);
        }

        public void DetectChanges(DataSetLocations ds)
        {
            Run(ds);
        }
    }

    /// <summary>Access (calling rights) profiles and their items.</summary>
    public class AccessProfileEnumChangeDetection : EnumChangeDetectorBase
    {
        /// <summary>
        /// Uses a plain ChangeLog, unlike the other detectors.
        /// </summary>
        public AccessProfileEnumChangeDetection(DataSetRightsProfile.ProfilesRow row, object entry)
            : base("ProfileID", new ChangeLog())
        {
            Register();
            Start(row);
        }

        public AccessProfileEnumChangeDetection(DataSetRightsProfile ds, object tEnum)
            : base("ProfileID", new ChangeLog())
        {
            Register();
            Start(ds);
        }

        private void Register()
        {
            Watch("Profiles", null, changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "ProfileID", "Name");
                Each(changes, (v, deleted, created, columns) =>
                    ChangeManager.NotifyChanged(SubscriptionType.NumberProfiles, v.IntOf("ProfileID"), deleted, created));
            });
            Watch("ProfileItem", "ProfileID", changes =>
            {
                DetectionHelper.Log(ChangeLog, changes, "ProfileID", "CalledParty");
                // As with feature profiles, one notification is sent per distinct profile, however
                // many of its items changed.
                foreach (int profileId in changes.Added.Concat(changes.Removed).Concat(changes.Modified.Select(m => m.After)).Select(v => v.IntOf("ProfileID")).Distinct())
                {
                    ChangeManager.NotifyChanged(SubscriptionType.NumberProfiles, profileId);
                }
            });
        }

        public void DetectChanges(DataSetRightsProfile.ProfilesRow row)
        {
            Run(row);
        }

        public void DetectChanges(DataSetRightsProfile ds)
        {
            Run(ds);
        }
    }

}
