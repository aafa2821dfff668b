/*
 * Keeps an in-memory cache of per-user message counters and per-group voicemail counts. Counts are
 * loaded from the database through UserDataAdapter on first use and then adjusted by increments.
 * All public entry points are static and go through a lazily created single instance. Group counts
 * are stored per group as one row per member, and are copied into the matching cached user's
 * Groups map whenever they are loaded or changed. Notification takes a locked copy of a user's
 * counters and hands it to the change manager and the push endpoint on a background task.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.WebSockets;

namespace RenviLix.Server.Messages
{
    public class NumGroupMessages
    {
        public int GroupId { get; set; }
        public int Total { get; set; }
        public int New { get; set; }
    }

    public class NumMessages
    {
        public int UserId { get; set; }
        public int NewVoicemails { get; set; }

        public int NewVoiceMessages { get; set; }
        public int VoiceMessages { get; set; }

        public int NewIncoming { get; set; }
        public int TotalIncoming { get; set; }
        public int Outgoing { get; set; }

        /// <summary>
        /// Keyed by group id; ApplyGroupToUsers replaces entries with new objects rather than
        /// editing them.
        /// </summary>
        public Dictionary<int, NumGroupMessages> Groups { get; set; } = new Dictionary<int, NumGroupMessages>();
    }

    public class UserMessageCounts
    {
        /// <summary>
        /// Cached counters per user id; an entry exists only after a load, and removing it forces
        /// the next read to query the database again.
        /// </summary>
        private readonly ConcurrentDictionary<int, NumMessages> _messages =
            new ConcurrentDictionary<int, NumMessages>();

        /// <summary>
        /// Per group id, the member rows read from the database, each carrying a member's UserId
        /// and that group's counts.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<GroupMessageCount>> _groupMessages =
            new ConcurrentDictionary<int, List<GroupMessageCount>>();

        /// <summary>
        /// Static lock shared by group updates, membership removal, copying into users' Groups maps
        /// and snapshotting; Monitor locks are reentrant, so ApplyGroupToUsers may lock again while
        /// IncreaseInternalGroupCount already holds it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private static UserMessageCounts _singleton;
        public UserMessageCounts()
        {
        }

        /// <summary>
        /// Returns the cached entry unless a reload is asked for; otherwise it reads the user and
        /// group rows, maps nullable counts to 0 and replaces the cache entry. fromDatabase tells
        /// the caller whether the result was just read. A null from the adapter yields null and
        /// leaves any cached entry as it was.
        /// </summary>
        private NumMessages InternalGetMessageCounts(int userId, bool reloadFromDatabase, out bool fromDatabase)
        {
            if (!reloadFromDatabase && _messages.TryGetValue(userId, out var result))
            {
                fromDatabase = false;
                return result;
            }

            fromDatabase = true;

            UserDataAdapter adapter = new UserDataAdapter();
            var um = adapter.GetUserMessageCount(userId, out var groups);

            if (um == null)
                return null;

            result = new NumMessages
            {
                UserId = userId,
                NewVoicemails = um.NumNewVoicemails,
                NewVoiceMessages = um.NumNewVoiceMessages.GetValueOrDefault(),
                VoiceMessages = um.NumVoiceMessages.GetValueOrDefault(),
                NewIncoming = um.NumNewCallsIncoming.GetValueOrDefault(),
                Outgoing = um.NumCallsOutgoing.GetValueOrDefault(),
                TotalIncoming = um.NumCallsIncoming.GetValueOrDefault(),
                Groups = groups.Select(x =>
                    new NumGroupMessages()
                    { GroupId = x.GroupId, New = x.NumNewGroupVoiceMessages ?? 0, Total = x.NumGroupVoiceMessages ?? 0 }).ToDictionary(x=>x.GroupId),
            };
            _messages[userId] = result;
            return result;
        }

        private List<GroupMessageCount> IncreaseInternalGroupCount(int groupId, int voiceMessagesTotalInc, int voiceMessageNewInc)
        {
            lock (SyncRoot)
            {
                // On first use the group rows are read and pushed to users as they are; the
                // increments passed in are not applied to these fresh rows.
                if (!_groupMessages.TryGetValue(groupId, out var result))
                {
                    UserDataAdapter adapter = new UserDataAdapter();
                    result = adapter.GetGroupMessageCountByGroupId(groupId);
                    _groupMessages[groupId] = result;

                    result.ForEach(ApplyGroupToUsers);

                    return result;
                }

                // Every member row of the group gets the same increments, clamped at zero: a total
                // of 2 with an increment of -3 gives -1 and is stored as 0.
                result.ForEach(x =>
                {
                    x.NumGroupVoiceMessages = x.NumGroupVoiceMessages.GetValueOrDefault() + voiceMessagesTotalInc;
                    x.NumNewGroupVoiceMessages = x.NumNewGroupVoiceMessages.GetValueOrDefault() + voiceMessageNewInc;

                    if (x.NumGroupVoiceMessages.GetValueOrDefault() < 0)
                    {
                        x.NumGroupVoiceMessages = 0;
                    }

                    if (x.NumNewGroupVoiceMessages.GetValueOrDefault() < 0)
                    {
                        x.NumNewGroupVoiceMessages = 0;
                    }
                });

                 result.ForEach(ApplyGroupToUsers);

                return result;
            }
        }

        /// <summary>
        /// Users with no cached entry are skipped; their Groups map is filled from the database
        /// when they are next loaded.
        /// </summary>
        private void ApplyGroupToUsers(GroupMessageCount groupCount)
        {
            if (_messages != null && _messages.TryGetValue( groupCount.UserId, out var count ) )
            {
                lock (SyncRoot)
                {
                    count.Groups[groupCount.GroupId] = new NumGroupMessages()
                        {GroupId = groupCount.GroupId, New = groupCount.NumNewGroupVoiceMessages.GetValueOrDefault(), Total = groupCount.NumGroupVoiceMessages.GetValueOrDefault()};
                }
            }
        }

        private void UpdateInternalUserVoiceMessageCount(
            int userId, int voiceMessagesTotalInc, int voiceMessageNewInc)
        {
            var count = InternalGetMessageCounts(userId, false, out var fromDB);
            // A freshly loaded entry is left as read, so the increment is applied only to an entry
            // that was already cached.
            if(fromDB)
                return;

            count.VoiceMessages += voiceMessagesTotalInc;
            count.NewVoiceMessages += voiceMessageNewInc;

            if (count.VoiceMessages < 0)
            {
                count.VoiceMessages = 0;
            }

            if (count.NewVoiceMessages < 0)
            {
                count.NewVoiceMessages = 0;
            }
        }

        private static void Init()
        {
            _singleton = _singleton ?? new UserMessageCounts();
        }

        public static NumMessages GetMessageCounts(int userId, bool reloadFromDatabase = false)
        {
            Init();
            return _singleton?.InternalGetMessageCounts(userId, reloadFromDatabase, out _);
        }

        public static List<GroupMessageCount> IncreaseGroupCount(int groupId,
            int voiceMessagesTotalInc, int voiceMessageNewInc)
        {
            Init();
            return _singleton?.IncreaseInternalGroupCount(groupId, voiceMessagesTotalInc, voiceMessageNewInc);
        }

        public static void UpdateUserVoiceMessageCount(
            int userId, int voiceMessagesTotalInc, int voiceMessageNewInc)
        {
            Init();
             _singleton?.UpdateInternalUserVoiceMessageCount(userId, voiceMessagesTotalInc, voiceMessageNewInc);
        }


        /// <summary>
        /// Both cache entries are dropped so that the next read for the user and for the group
        /// loads the new membership from the database.
        /// </summary>
        public static void OnNewGroupMemberShip(int userId, int groupId)
        {
            Init();
            _singleton._messages.TryRemove(userId, out _);
            _singleton._groupMessages.TryRemove(groupId, out _);
        }

        public static void OnDeleteGroupMemberShip(int userId, int groupId)
        {
            Init();

            // Unlike a new membership, removal edits the cached entries in place: the group leaves
            // the user's map and the user's row leaves the group's list.
            lock (SyncRoot)
            {
                if (_singleton._messages.TryGetValue(userId, out var numMessages))
                {
                     numMessages?.Groups.Remove(groupId);
                }

                if (_singleton._groupMessages.TryGetValue(groupId, out var gm))
                {
                    var found = gm.FirstOrDefault(x => x.UserId == userId);
                    if (found != null)
                    {
                        gm.Remove(found);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool task, so the caller returns at once; users are handled one after
        /// another, and the collection is read only when the task runs.
        /// </summary>
        public static void NotifyUserWithChangedMessageCount(ICollection<int> userIds)
        {
            Task.Run(() =>
            {
                foreach (var userId in userIds)
                {
                    NotifyUserWithChangedMessageCount(userId);
                }
            });
        }

        private static void NotifyUserWithChangedMessageCount(int userId)
        {
            // Loads the user from the database when not cached, so a notification can trigger a
            // query.
            var fullCount = GetMessageCounts(userId, false);
            if (fullCount == null)
            {
                return; // User not registered
            }
            NumMessages snapshot;
            // The copy is taken under the lock so the Groups map is not read while
            // ApplyGroupToUsers writes it; a shallow copy of the map is enough because its values
            // are replaced, never edited.
            lock (SyncRoot)
            {
                snapshot = new NumMessages
                {
                    UserId = fullCount.UserId,
                    NewVoicemails = fullCount.NewVoicemails,
                    NewVoiceMessages = fullCount.NewVoiceMessages,
                    VoiceMessages = fullCount.VoiceMessages,
                    NewIncoming = fullCount.NewIncoming,
                    TotalIncoming = fullCount.TotalIncoming,
                    Outgoing = fullCount.Outgoing,
                    Groups = new Dictionary<int, NumGroupMessages>(fullCount.Groups),
                };
            }
            // The same snapshot object goes to both receivers.
            var msgCount = new TMessageCount { NumMessages = snapshot };
            ChangeManager.NotifyMessageCountChanged(userId, msgCount);
            PushNotificationEndpoint.NotifyMessageCountChanged(userId, msgCount);
        }
    }
}
