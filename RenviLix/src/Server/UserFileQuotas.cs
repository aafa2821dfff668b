/*
 * Caches, per user and per group, the voice message storage used at each file location together
 * with the allowed maximum in megabytes, as one process-wide instance. LoadAll rebuilds both
 * caches from the platform data adapter. After that, AddUserUsage and AddGroupUsage apply size
 * changes in memory, and LoadUserFileQuotaInfo and LoadGroupFileQuotaInfo refresh one entry's
 * usages. An unknown ID gets a default entry on first access instead of a miss. All dictionary
 * access goes through one ReaderWriterLockSlim, with the write lock taken wherever an entry may be
 * inserted. Changes to a limit or a usage are reported through ChangeManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;

namespace RenviLix.Server
{
    public class UserFileQuotas
    {
        private static STraceInfo _classTrace = new STraceInfo(TraceModules.TRACE_MODULE_FILE_HANDLING, typeof(UserFileQuotas));

        private static readonly UserFileQuotas Singleton = new UserFileQuotas();

        /// <summary>
        /// Keyed by user ID. The entries are shared objects that callers of GetUserFileQuotaInfo
        /// also hold, so they are changed in place under the write lock.
        /// </summary>
        private Dictionary<int, UserFileQuotaInfo> _userQuotaInfos = new Dictionary<int, UserFileQuotaInfo>();
        private Dictionary<int, GroupFileQuotaInfo> _groupQuotaInfos = new Dictionary<int, GroupFileQuotaInfo>();

        /// <summary>
        /// Limits for newly built entries. They stay at 5000 until LoadAll or
        /// ResetVoiceMessageQuotaInMegaBytes reads the platform values.
        /// </summary>
        private int _userVoiceMessageQuotaInMegaBytes = 5000;
        private int _groupVoiceMessageQuotaInMegaBytes = 5000;

        /// <summary>
        /// The default policy of this lock does not allow recursion. So the Unsafe helpers and
        /// LoadAllUserQuotas and LoadAllGroupQuotas take no lock and rely on their caller holding
        /// the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lockSlim = new ReaderWriterLockSlim();

        private UserFileQuotas()
        {
        }

        public static UserFileQuotas Get()
        {
            return Singleton;
        }

        private static bool HasCategoryQuota(string category)
        {
            // Only the VoiceMessage category is tracked, and the comparison is exact and case
            // sensitive. Any other category string makes AddUserUsage and AddGroupUsage return at
            // once.
            return PreDefinedFileCategory.VoiceMessage.ToString().Equals(category);
        }

        public void ResetVoiceMessageQuotaInMegaBytes()
        {
            // The user and group limits are compared and applied separately. When one has changed,
            // every cached entry of that kind gets the new maximum and one notification, sent
            // while the write lock is held. An unchanged value causes no notification.
            PlatformDataAdatper.VoiceMessageQuotas quotas = new PlatformDataAdatper().GetVoiceMessageQuotasInMegaBytes();

            if (quotas.User != _userVoiceMessageQuotaInMegaBytes)
            {
                _classTrace.Trace("ResetVoiceMessageQuotaInMegaBytes", $"New value of VoiceMessageQuotaInMegaBytes: {quotas.User}");

                _userVoiceMessageQuotaInMegaBytes = quotas.User;
                _lockSlim.EnterWriteLock();
                try
                {
                    foreach (UserFileQuotaInfo info in _userQuotaInfos.Values)
                    {
                        info.MaxVoiceMessageDataInMB = _userVoiceMessageQuotaInMegaBytes;

                        ChangeManager.NotifyUserQuotaInfoChanged(info);
                    }
                }
                finally
                {
                    _lockSlim.ExitWriteLock();
                }
            }

            if (quotas.Group != _groupVoiceMessageQuotaInMegaBytes)
            {
                _classTrace.Trace("ResetVoiceMessageQuotaInMegaBytes", $"New value of GroupVoiceMessageQuotaInMegaBytes: {quotas.Group}");

                _groupVoiceMessageQuotaInMegaBytes = quotas.Group;
                _lockSlim.EnterWriteLock();
                try
                {
                    foreach (GroupFileQuotaInfo info in _groupQuotaInfos.Values)
                    {
                        info.MaxVoiceMessageDataInMB = _groupVoiceMessageQuotaInMegaBytes;

                        ChangeManager.NotifyGroupQuotaInfoChanged(info);
                    }
                }
                finally
                {
                    _lockSlim.ExitWriteLock();
                }
            }
        }

        public void LoadAll()
        {
            _lockSlim.EnterWriteLock();
            try
            {
                PlatformDataAdatper platformDataAdatper = new PlatformDataAdatper();

                PlatformDataAdatper.VoiceMessageQuotas voiceMessageQuotas = platformDataAdatper.GetVoiceMessageQuotasInMegaBytes();
                // The limits are read before the entries are built, so new entries start with the
                // current values.
                _userVoiceMessageQuotaInMegaBytes = voiceMessageQuotas.User;
                _groupVoiceMessageQuotaInMegaBytes = voiceMessageQuotas.Group;

                LoadAllUserQuotas(platformDataAdatper);
                LoadAllGroupQuotas(platformDataAdatper);
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        private void LoadAllUserQuotas(PlatformDataAdatper da)
        {
            List<FileCategoryDataUserUsage> usages = da.GetFileUserUsage(null, PreDefinedFileCategory.VoiceMessage.ToString());
            HashSet<int> userIds = da.GetAllUserIds();

            Dictionary<int, UserFileQuotaInfo> newUserQuotaInfos = new Dictionary<int, UserFileQuotaInfo>();
            // Groups the usage rows by user and removes each such user from userIds, so the
            // default pass below sees only users without rows. For example, rows for user 5 at two
            // locations and user 7 at one, with all IDs {5, 7, 9}, give user 5 two usages, user 7
            // one, and user 9 an empty list, with defaultQuotas 1.
            foreach (FileCategoryDataUserUsage usage in usages)
            {
                // remove all quotas of userQuotaInfos
                userIds.Remove(usage.UserId);

                UserFileQuotaInfo info;
                // Rows of the same user share one entry. A user who has rows but is missing from
                // GetAllUserIds still gets an entry.
                if (!newUserQuotaInfos.TryGetValue(usage.UserId, out info))
                {
                    info = new UserFileQuotaInfo
                    {
                        MaxVoiceMessageDataInMB = _userVoiceMessageQuotaInMegaBytes,
                        UserId = usage.UserId
                    };
                    newUserQuotaInfos[info.UserId] = info;
                }
                info.Usages.Add(usage);
            }

            // Read before the swap below, so it reports how many entries were held before this
            // reload.
            int loadedQuotas = _userQuotaInfos.Count;
            int defaultQuotas = 0;

            // fill in users with no usages yet
            foreach (var userId in userIds)
            {
                defaultQuotas++;
                // In this load, From is set only for users without usage rows.
                newUserQuotaInfos[userId] = new UserFileQuotaInfo
                {
                    Usages = new List<FileCategoryDataUserUsage>(),
                    UserId = userId,
                    MaxVoiceMessageDataInMB = _userVoiceMessageQuotaInMegaBytes,
                    From = DateTime.Now
                };
            }

            // The new dictionary is built aside and swapped in with one assignment, so all
            // previous entries, including any created on demand, are replaced by newly built ones.
            _userQuotaInfos = newUserQuotaInfos;
            _classTrace.Trace("LoadAll", $"{_userQuotaInfos.Count} user quota infos. {loadedQuotas} loaded quotas, {defaultQuotas} default quotas");
        }

        /// <summary>
        /// Builds the group cache the same way as LoadAllUserQuotas, keyed by group ID and using
        /// the group limit.
        /// </summary>
        private void LoadAllGroupQuotas(PlatformDataAdatper da)
        {
            List<FileCategoryDataGroupUsage> usages = da.GetFileGroupUsage(null, PreDefinedFileCategory.VoiceMessage.ToString());
            HashSet<int> groupIds = da.GetAllGroupIds();

            Dictionary<int, GroupFileQuotaInfo> newGroupQuotaInfos = new Dictionary<int, GroupFileQuotaInfo>();
            foreach (FileCategoryDataGroupUsage usage in usages)
            {
                // remove all quotas of groupQuotaInfos
                groupIds.Remove(usage.GroupId);

                GroupFileQuotaInfo info;
                if (!newGroupQuotaInfos.TryGetValue(usage.GroupId, out info))
                {
                    info = new GroupFileQuotaInfo
                    {
                        MaxVoiceMessageDataInMB = _groupVoiceMessageQuotaInMegaBytes,
                        GroupId = usage.GroupId
                    };
                    newGroupQuotaInfos[info.GroupId] = info;
                }
                info.Usages.Add(usage);
            }

            int loadedQuotas = _userQuotaInfos.Count;
            int defaultQuotas = 0;

            // fill in groups with no usages yet
            foreach (var groupId in groupIds)
            {
                defaultQuotas++;
                newGroupQuotaInfos[groupId] = new GroupFileQuotaInfo
                {
                    Usages = new List<FileCategoryDataGroupUsage>(),
                    GroupId = groupId,
                    MaxVoiceMessageDataInMB = _groupVoiceMessageQuotaInMegaBytes,
                    From = DateTime.Now
                };
            }

            _groupQuotaInfos = newGroupQuotaInfos;
            _classTrace.Trace("LoadAll", $"{_groupQuotaInfos.Count} group quota infos. {loadedQuotas} loaded quotas, {defaultQuotas} default quotas");
        }

        public List<UserFileQuotaInfo> GetAllUserFileQuotaInfoCopies()
        {
            _lockSlim.EnterReadLock();
            try
            {
                // Returns the Clone() result of each entry rather than the cached instances. The
                // read lock keeps writers from changing the dictionary during the enumeration.
                return _userQuotaInfos.Values.Select(x => x.Clone()).ToList();
            }
            finally
            {
                _lockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Takes the write lock because it may insert a default entry into the dictionary when the
        /// user is unknown.
        /// </summary>
        public UserFileQuotaInfo GetUserFileQuotaInfo(int userId)
        {
            // The result is the shared cached instance, not a copy, so later AddUserUsage calls
            // change it in place.
            _lockSlim.EnterWriteLock();
            try
            {
                return GetUserFileQuotaInfoUnsafe(userId);
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// A negative amount lowers the usage.
        /// </summary>
        public void AddUserUsage(int userId, string category, FileDataLocationInfo fileDataLocation, long amount)
        {
            if (!HasCategoryQuota(category)) return;

            _lockSlim.EnterWriteLock();
            try
            {
                bool notifyQuotaChanged = false;
                UserFileQuotaInfo info = GetUserFileQuotaInfoUnsafe(userId);

                // There is one usage row per category and file location. A missing row is created,
                // and that counts as a change even when amount is zero.
                FileCategoryDataUserUsage usage =
                    info.Usages.FirstOrDefault(x => x.Category == category && x.FileDataLocation == fileDataLocation);
                if (usage == null)
                {
                    usage = new FileCategoryDataUserUsage
                    {
                        Category = category,
                        UserId = userId,
                        FileDataLocation = fileDataLocation
                    };
                    info.Usages.Add(usage);
                    notifyQuotaChanged = true;
                }

                long? oldValue = usage.FileUsage;
                // A null usage counts as 0. For example, 100 plus -150 gives -50, which is traced
                // as an error and clamped to 0, and the change from 100 to 0 still sends a
                // notification.
                usage.FileUsage = (usage.FileUsage ?? 0) + amount;
                if (usage.FileUsage < 0)
                {
                    _classTrace.TraceError("AddUserUsage", $"Usage of {userId} category: {category} and Location {fileDataLocation} is negative {usage.FileUsage}");
                    usage.FileUsage = 0;
                }

                // Equals on the nullable values treats null and 0 as different. So the first zero
                // amount on a row whose usage is null still sends a notification, while a zero
                // amount on a row that already holds a number does not.
                if (!Equals(oldValue, usage.FileUsage))
                {
                    notifyQuotaChanged = true;
                }

                if (notifyQuotaChanged)
                {
                    ChangeManager.NotifyUserQuotaInfoChanged(info);
                }
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Group counterpart of AddUserUsage, with the same row creation, clamping at 0 and
        /// notification rules.
        /// </summary>
        public void AddGroupUsage(int groupId, string category, FileDataLocationInfo fileDataLocation, long amount)
        {
            if (!HasCategoryQuota(category)) return;

            _lockSlim.EnterWriteLock();
            try
            {
                bool notifyQuotaChanged = false;
                GroupFileQuotaInfo info = GetGroupFileQuotaInfoUnsafe(groupId);

                FileCategoryDataGroupUsage usage =
                    info.Usages.FirstOrDefault(x => x.Category == category && x.FileDataLocation == fileDataLocation);
                if (usage == null)
                {
                    usage = new FileCategoryDataGroupUsage
                    {
                        Category = category,
                        GroupId = groupId,
                        FileDataLocation = fileDataLocation
                    };
                    info.Usages.Add(usage);
                    notifyQuotaChanged = true;
                }

                long? oldValue = usage.FileUsage;

                usage.FileUsage = (usage.FileUsage ?? 0) + amount;
                if (usage.FileUsage < 0)
                {
                    _classTrace.TraceError("AddGroupUsage", $"Usage of groupId: {groupId} category: {category} and Location {fileDataLocation} is negative {usage.FileUsage}");
                    usage.FileUsage = 0;
                }

                if (!Equals(oldValue, usage.FileUsage))
                {
                    notifyQuotaChanged = true;
                }

                if (notifyQuotaChanged)
                {
                    ChangeManager.NotifyGroupQuotaInfoChanged(info);
                }
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// The caller must hold the write lock. An unknown user gets a default entry with no usages
        /// and the current user limit, stored so that later calls return the same object.
        /// </summary>
        private UserFileQuotaInfo GetUserFileQuotaInfoUnsafe(int userId)
        {
            UserFileQuotaInfo info;
            if (_userQuotaInfos.TryGetValue(userId, out info)) return info;

            info = new UserFileQuotaInfo
            {
                Usages = new List<FileCategoryDataUserUsage>(),
                UserId = userId,
                MaxVoiceMessageDataInMB = _userVoiceMessageQuotaInMegaBytes,
                From = DateTime.Now
            };
            _userQuotaInfos[userId] = info;
            return info;
        }

        /// <summary>
        /// The database query runs outside the lock to keep it short. The write lock covers the
        /// insert in GetUserFileQuotaInfoUnsafe and replacing Usages on the shared instance.
        /// </summary>
        public UserFileQuotaInfo LoadUserFileQuotaInfo(int userId)
        {
            // A null result from the adapter becomes an empty list, so the entry's usages are
            // reset instead of being left null.
            List<FileCategoryDataUserUsage> usages =
                new PlatformDataAdatper().GetFileUserUsage(userId, PreDefinedFileCategory.VoiceMessage.ToString()) ?? new List<FileCategoryDataUserUsage>();
            _lockSlim.EnterWriteLock();
            try
            {
                UserFileQuotaInfo info = GetUserFileQuotaInfoUnsafe(userId);
                // Replaces the whole usage list of the cached entry. Its limit and From stay as
                // they were.
                info.Usages = usages;
                return info;
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Group counterpart of GetUserFileQuotaInfoUnsafe: it has the same write lock requirement
        /// and uses the group limit.
        /// </summary>
        private GroupFileQuotaInfo GetGroupFileQuotaInfoUnsafe(int groupId)
        {
            GroupFileQuotaInfo info;
            if (_groupQuotaInfos.TryGetValue(groupId, out info)) return info;

            info = new GroupFileQuotaInfo
            {
                Usages = new List<FileCategoryDataGroupUsage>(),
                GroupId = groupId,
                MaxVoiceMessageDataInMB = _groupVoiceMessageQuotaInMegaBytes,
                From = DateTime.Now
            };
            _groupQuotaInfos[groupId] = info;
            return info;
        }

        /// <summary>
        /// Refreshes one group's usages. The query runs outside the lock and a null result counts
        /// as empty, then the list on the cached entry is replaced under the write lock.
        /// </summary>
        public GroupFileQuotaInfo LoadGroupFileQuotaInfo(int groupId)
        {
            List<FileCategoryDataGroupUsage> usages =
                new PlatformDataAdatper().GetFileGroupUsage(groupId, PreDefinedFileCategory.VoiceMessage.ToString()) ?? new List<FileCategoryDataGroupUsage>();
            _lockSlim.EnterWriteLock();
            try
            {
                GroupFileQuotaInfo info = GetGroupFileQuotaInfoUnsafe(groupId);
                info.Usages = usages;
                return info;
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }
    }
}
