/*
 * Detects which watched columns of a configuration row changed between a snapshot taken at
 * construction and a later comparison, logs those changes and sends ChangeManager notifications.
 * UserRowChangeDetection<T> drives the per-user detectors: each subclass only chooses the
 * configuration type and the notification to send. GlobalRowChangeDetection does the same for the
 * global configuration row, but picks its watched columns with a name predicate. Every detector
 * must be built from the row before the write and called afterwards with the written row, because
 * the snapshot held in its private RowTracker is the only "before" state.
 * UserStaticConfigChangeDetection tracks nothing and only builds a configuration from a row.
 */
namespace RenviLix.ChangeManagement.Detection
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using IpPbx.Configuration.Controller.Model;
    using SWConfigDataLib.Datamanager;
    using RenviLix.ChangeManagement.Logging;

    /// <summary>
    /// Base of the detectors that watch part of one user's phone client row: the constructor keeps
    /// the watched columns (those named like a property of <typeparamref name="T"/>), DetectChanges
    /// compares the row after the write, logs each changed column and sends one notification.
    /// </summary>
    public abstract class UserRowChangeDetection<T> where T : new()
    {
        /// <summary>
        /// Owned by this detector alone; it holds the values taken in the constructor, so one
        /// instance serves exactly one before/after comparison cycle.
        /// </summary>
        private readonly RowTracker _tracker;
        /// <summary>
        /// May be null, as VoiceMailCounterChangeDetection passes; the same reference is handed to
        /// DetectionHelper.Log on every detection.
        /// </summary>
        private readonly ChangeLog _changeLog;

        protected UserRowChangeDetection(DataRow userRow, ChangeLog changeLog)
        {
            _changeLog = changeLog;
            // "UserID" is passed both here and later as the column the user id is read from, so
            // the tracked table needs that column.
            _tracker = new RowTracker(DetectionHelper.ColumnsOf<T>("UserID"));
            // Taking the snapshot in the constructor means any write made before construction is
            // never seen as a change.
            _tracker.Take(userRow);
        }

        protected void Detect(DataRow userRow)
        {
            // Returns the modified rows (with their After row and changed column names) and the
            // added rows, compared against the snapshot.
            var changes = _tracker.Compare(userRow);
            // With no difference at all, nothing is logged and no notification is sent.
            if (!changes.Any)
            {
                return;
            }
            // Logging happens once for the whole change set, before any notification, with
            // "UserID" as the key column.
            DetectionHelper.Log(_changeLog, changes, "UserID", null);
            // One notification per modified row, carrying the configuration built from the row
            // after the write and only the columns that actually changed.
            foreach (var modified in changes.Modified)
            {
                Notify(modified.After.IntOf("UserID"), DetectionHelper.Build<T>(modified.After), modified.Columns);
            }
            // An added row has no previous values, so every key it holds counts as changed;
            // removed rows get no notification here.
            foreach (var added in changes.Added)
            {
                Notify(added.IntOf("UserID"), DetectionHelper.Build<T>(added), added.Keys.ToList());
            }
        }

        /// <summary>
        /// userId is read from the row's "UserID" column; changedColumns lists the column names
        /// that differed, so subclasses can sort changes by kind.
        /// </summary>
        protected abstract void Notify(int userId, T config, List<string> changedColumns);
    }

    /// <summary>
    /// A user's call forwarding; also collects the users whose login device type or call
    /// configuration changed (the push clients reload those).
    /// </summary>
    public class ForwardingChangeDetection : UserRowChangeDetection<TForwardingConfig>
    {
        /// <summary>
        /// Users with a changed column ending in "LoginDeviceType"; the set only grows over this
        /// detector's life, and duplicates collapse.
        /// </summary>
        private readonly HashSet<int> _loginDeviceTypeChanged = new HashSet<int>();
        /// <summary>
        /// Users with at least one other changed column; a user can be in both sets after one
        /// detection.
        /// </summary>
        private readonly HashSet<int> _callConfigurationChanged = new HashSet<int>();

        public ForwardingChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
            : base(userRow, changeLog)
        {
        }

        /// <summary>
        /// Each read returns a new list copied from the set, so callers can keep it while the
        /// detector adds more users.
        /// </summary>
        public IReadOnlyList<int> UsersWithChangedLoginDeviceType => _loginDeviceTypeChanged.ToList();

        public IReadOnlyList<int> UsersWithChangedCallConfiguration => _callConfigurationChanged.ToList();

        /// <summary>
        /// Must be called after the row passed to the constructor was written, with the written
        /// row.
        /// </summary>
        public void detectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TForwardingConfig config, List<string> changedColumns)
        {
            // Ordinal suffix test, so case matters: a column ending in "logindevicetype" is not
            // counted here but in the call configuration set below.
            if (changedColumns.Any(c => c.EndsWith("LoginDeviceType", StringComparison.Ordinal)))
            {
                _loginDeviceTypeChanged.Add(userId);
            }
            // Example: changed columns ["LoginDeviceType", "X"] put the user into both sets;
            // ["LoginDeviceType"] alone only into the first.
            if (changedColumns.Any(c => !c.EndsWith("LoginDeviceType", StringComparison.Ordinal)))
            {
                _callConfigurationChanged.Add(userId);
            }
            // Stamps the id read from the row onto the configuration, so the notification carries
            // the same id as the first argument.
            config.UserID = userId;
            ChangeManager.NotifyForwardingChanged(userId, config, false, false);
        }

        /// <summary>Notifies a forwarding written through the data adapter (it logged the change itself).</summary>
        public static void NotifyChanges(UserForwardingConfig forwardingConfig)
        {
            // A null configuration is ignored silently: no notification is sent.
            if (forwardingConfig == null)
            {
                return;
            }
            var config = new TForwardingConfig();
            // Copies the matching property values from the adapter's configuration onto a new
            // TForwardingConfig before the id is set.
            Helper.ApplyPropertyValues(config, forwardingConfig);
            // UserId is set after the property copy, so this value wins over anything the copy
            // wrote.
            config.UserID = forwardingConfig.UserId;
            // Neither user set is touched here, since no row comparison took place.
            ChangeManager.NotifyForwardingChanged(forwardingConfig.UserId, config, false, false);
        }
    }

    /// <summary>A user's media settings (codecs, encryption ...).</summary>
    public class UserMediaChangeDetection : UserRowChangeDetection<TUserMediaConfig>
    {
        public UserMediaChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
            : base(userRow, changeLog)
        {
        }

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TUserMediaConfig config, List<string> changedColumns)
        {
            // The configuration is passed as built from the row; the user id travels as its own
            // argument.
            ChangeManager.NotifyUserMediaChanged(userId, config, false, false);
        }
    }

    /// <summary>A user's remote inquiry (voicemail access from outside) settings.</summary>
    public class RemoteInquiryChangeDetection : UserRowChangeDetection<TRemoteInquiry>
    {
        public RemoteInquiryChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
            : base(userRow, changeLog)
        {
        }

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TRemoteInquiry config, List<string> changedColumns)
        {
            // As in the forwarding detector, the row's user id is written into the configuration
            // before it is sent.
            config.UserID = userId;
            ChangeManager.NotifyUserRemoteInquiryChanged(userId, config, false, false);
        }
    }

    /// <summary>A user's voicemail counter (not logged: it changes with every message).</summary>
    public class VoiceMailCounterChangeDetection : UserRowChangeDetection<TVoicemailCounter>
    {
        /// <summary>
        /// A null change log is passed to the base, so counter changes are only notified.
        /// </summary>
        public VoiceMailCounterChangeDetection(DataSetPhoneClient.UsersRow userRow)
            : base(userRow, null)
        {
        }

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TVoicemailCounter config, List<string> changedColumns)
        {
            // Called once per modified or added row, each time the counter columns differ from the
            // snapshot.
            ChangeManager.NotifyVoiceMailCounterChanged(userId, config, false, false);
        }
    }

    /// <summary>A user's mobile extension client settings.</summary>
    public class UserMeuClientConfigChangeDetection : UserRowChangeDetection<TUserMeuClientConfig>
    {
        public UserMeuClientConfigChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
            : base(userRow, changeLog)
        {
        }

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TUserMeuClientConfig config, List<string> changedColumns)
        {
            // Sends the configuration built from the written row, with the user id read from the
            // same row.
            ChangeManager.NotifyUserMeuClientChanged(userId, config, false, false);
        }
    }

    /// <summary>A user's phone client settings.</summary>
    public class UserPhoneClientConfigChangeDetection : UserRowChangeDetection<TPhoneUserClient>
    {
        public UserPhoneClientConfigChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
            : base(userRow, changeLog)
        {
        }

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            Detect(userRow);
        }

        protected override void Notify(int userId, TPhoneUserClient config, List<string> changedColumns)
        {
            // Like the other per-user detectors, the list of changed columns is not passed on
            // here.
            ChangeManager.NotifyUserPhoneClientChanged(userId, config, false, false);
        }
    }

    /// <summary>The static (rarely changing) part of a user's configuration as the clients get it.</summary>
    public static class UserStaticConfigChangeDetection
    {
        /// <summary>
        /// Builds the configuration straight from the given row: no snapshot, no comparison, no log
        /// and no notification.
        /// </summary>
        public static TUserStatic getConfig(DataSetUser.UsersRow userRow)
        {
            return DetectionHelper.Build<TUserStatic>(userRow);
        }
    }

    /// <summary>
    /// Base of the global configuration detectors: one configuration row, the watched columns
    /// chosen by name, one notification with the changed column names.
    /// </summary>
    public abstract class GlobalRowChangeDetection
    {
        /// <summary>
        /// Tracks only the columns the subclass's predicate accepts, so each global detector sees
        /// its own slice of the same row.
        /// </summary>
        private readonly RowTracker _tracker;
        private readonly ChangeLog _changeLog;

        /// <summary>
        /// The snapshot is taken here, so the detector must be built before the configuration row
        /// is written.
        /// </summary>
        protected GlobalRowChangeDetection(DataRow configRow, ChangeLog changeLog, Func<string, bool> watch)
        {
            _changeLog = changeLog;
            _tracker = new RowTracker(watch);
            _tracker.Take(configRow);
        }

        public void DetectChanges(DataRow configRow)
        {
            var changes = _tracker.Compare(configRow);
            // Only modified rows count here: added rows alone lead to neither a log entry nor a
            // notification.
            if (changes.Modified.Count == 0)
            {
                return;
            }
            // The whole change set, added rows included, is logged with "EntryID" as the key
            // column.
            DetectionHelper.Log(_changeLog, changes, "EntryID", null);
            foreach (var modified in changes.Modified)
            {
                // The entry id is read from the written row; modified.Columns holds just the
                // watched columns that differed.
                Notify(modified.After.IntOf("EntryID"), modified.Columns);
            }
        }

        protected abstract void Notify(int entryId, List<string> modifiedProperties);

        /// <summary>
        /// Case-insensitive substring test: Matches("DefaultVoiceMailLen", "voicemail") is true
        /// because the part occurs anywhere in the name.
        /// </summary>
        protected static bool Matches(string column, params string[] parts)
        {
            return parts.Any(p => column.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>Any column of a global configuration row (logged).</summary>
    public class GlobalConfigChangeDetection : GlobalRowChangeDetection
    {
        /// <summary>
        /// Watches every column except EntryID and columns whose name starts with the U+0001
        /// character.
        /// </summary>
        public GlobalConfigChangeDetection(DataRow configRow, ChangeLog changeLog)
            : base(configRow, changeLog, column => column != "EntryID" && !column.StartsWith("\u0001", StringComparison.Ordinal))
        {
        }

        protected override void Notify(int entryId, List<string> modifiedProperties)
        {
            ChangeManager.NotifyGlobalConfigChanged(new TGlobalConfig { EntryID = entryId }, modifiedProperties);
        }
    }

    /// <summary>The media columns (codecs, media encryption, STUN) of the global configuration.</summary>
    public class GlobalMediaConfigChangeDetection : GlobalRowChangeDetection
    {
        /// <summary>
        /// Because "Media" is one of the parts, any column containing "media" in any case is
        /// watched, which covers "MediaEncryption" as well.
        /// </summary>
        public GlobalMediaConfigChangeDetection(DataRow configRow)
            : base(configRow, null, column => Matches(column, "Codec", "MediaEncryption", "Stun", "Srtp", "Media"))
        {
        }

        protected override void Notify(int entryId, List<string> modifiedProperties)
        {
            ChangeManager.NotifyGlobalMediaConfigChanged(new TGlobalMediaConfig { EntryID = entryId }, modifiedProperties);
        }
    }

    /// <summary>The recording columns (Rec*, *Recording*) of the global configuration.</summary>
    public class GlobalRecordingConfigChangeDetection : GlobalRowChangeDetection
    {
        /// <summary>
        /// The "Rec" prefix test is ordinal and case-sensitive, while "Recording" may appear
        /// anywhere in any case: "RecMode" and "AutoRecordingPath" both match.
        /// </summary>
        public GlobalRecordingConfigChangeDetection(DataRow configRow)
            : base(configRow, null, column => column.StartsWith("Rec", StringComparison.Ordinal) || Matches(column, "Recording"))
        {
        }

        protected override void Notify(int entryId, List<string> modifiedProperties)
        {
            ChangeManager.NotifyGlobalRecordingConfigChanged(new TRecordingConfig { EntryID = entryId }, modifiedProperties);
        }
    }

    /// <summary>The firmware download (FTP) columns of the global configuration.</summary>
    public class GlobalFirmwareFTPConfigChangeDetection : GlobalRowChangeDetection
    {
        /// <summary>
        /// Case-insensitive, so a column such as "FTPServer" matches "Ftp".
        /// </summary>
        public GlobalFirmwareFTPConfigChangeDetection(DataRow configRow)
            : base(configRow, null, column => Matches(column, "Firmware", "Ftp"))
        {
        }

        protected override void Notify(int entryId, List<string> modifiedProperties)
        {
            ChangeManager.NotifyGlobalFirmwareFTPConfigChanged(new TGlobalFirmware { EntryID = entryId }, modifiedProperties);
        }
    }

    /// <summary>The user defaults (Default*, voicemail, redial and call list lengths) of the global configuration.</summary>
    public class GlobalUserConfigChangeDetection : GlobalRowChangeDetection
    {
        /// <summary>
        /// "Default" must start the name with exact case; "VoiceMail" and "ListLen" may appear
        /// anywhere in any case, so one column can also be watched by other global detectors.
        /// </summary>
        public GlobalUserConfigChangeDetection(DataRow configRow)
            : base(configRow, null, column => column.StartsWith("Default", StringComparison.Ordinal) || Matches(column, "VoiceMail", "ListLen"))
        {
        }

        protected override void Notify(int entryId, List<string> modifiedProperties)
        {
            ChangeManager.NotifyGlobalUserConfigChanged(new TGlobalUserConfig { EntryID = entryId }, modifiedProperties);
        }
    }
}
