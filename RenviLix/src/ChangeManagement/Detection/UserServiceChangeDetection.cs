namespace RenviLix.ChangeManagement.Detection.RestServices
{
    using System.Linq;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;
    using Newtonsoft.Json;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Factories;
    using RenviLix.ChangeManagement.Logging;
    using RenviLix.WebSockets;

    /// <summary>
    /// Change detection of the mobile REST user service: the constructor reads the user's row (and
    /// keeps the presence configuration it is given), DetectChanges reads it again after the write,
    /// logs what changed under the acting user's name and notifies the forwarding, the call
    /// configuration and, for a presence write, the presence configuration.
    /// </summary>
    public class UserServiceChangeDetection
    {
        private static readonly System.Func<string, bool> ForwardingColumns = DetectionHelper.ColumnsOf<TForwardingConfig>("UserID");
        private readonly int _userId;
        private readonly UserChangeLog _changeLog;
        private readonly RowTracker _tracker = new RowTracker();
        private readonly string _presenceBefore;

        public UserServiceChangeDetection(int userId, string actor, PresenceConfiguration presenceBefore = null)
        {
            _userId = userId;
            _changeLog = new UserChangeLog(actor);
            _tracker.Take(ReadUser());
            _presenceBefore = presenceBefore == null ? null : JsonConvert.SerializeObject(presenceBefore);
        }

        private DataSetUser.UsersRow ReadUser()
        {
            var dataset = new DataSetUser();
            new DMUser().fillDataSet(ref dataset, new OrderBy[0], true, false, DMUser.SubtableNames.None, _userId);
            if (dataset.Users.Count == 0)
            {
                return null;
            }
            _changeLog.AddUserName(_userId, dataset.Users[0].Name);
            return dataset.Users[0];
        }

        /// <summary>After a forwarding write.</summary>
        public void DetectChanges()
        {
            var row = ReadUser();
            if (row == null)
            {
                return;
            }
            var changes = _tracker.Compare(row);
            if (!changes.Any)
            {
                return;
            }
            DetectionHelper.Log(_changeLog, changes, "UserID", "Name");
            _changeLog.WriteChangeLog();
            foreach (var modified in changes.Modified)
            {
                if (modified.Columns.Any(ForwardingColumns))
                {
                    var forwarding = DetectionHelper.Build<TForwardingConfig>(modified.After);
                    forwarding.UserID = _userId;
                    ChangeManager.NotifyForwardingChanged(_userId, forwarding, false, false);
                }
                ChangeManager.NotifyUserStaticChanged(_userId, DetectionHelper.Build<TUserStatic>(modified.After), false, false, true);
            }
            PushNotificationEndpoint.NotifyCallConfiguration(_userId);
        }

        /// <summary>After a call configuration write (the written configuration is not needed: the row is read again).</summary>
        public void DetectChanges(CallConfiguration written)
        {
            DetectChanges();
        }

        /// <summary>After a presence configuration write.</summary>
        public void DetectChanges(PresenceConfiguration written)
        {
            string after = written == null ? null : JsonConvert.SerializeObject(written);
            if (after != _presenceBefore)
            {
                _changeLog.CurrentID = _userId;
                _changeLog.CurrentName = string.Empty;
                _changeLog.Add(KindOfChange.Changed, after, nameof(PresenceConfiguration), _presenceBefore);
                _changeLog.WriteChangeLog();
                PushNotificationEndpoint.NotifyUserPresenceConfigurationChanged(_userId);
                ChangeManager.NotifyChanged(SubscriptionType.UserPresenceData, _userId);
            }
            DetectChanges();
        }
    }
}
