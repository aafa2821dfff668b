/*
 * Serves the phone client's profile storage for one user at a time. The raw profile blob and its
 * keyed elements go through BlobManager. Name keys, number history, key/value keys, line keys,
 * tabs, phone settings, URL keys, hot keys and ringing sounds go through a UserProfileDataAdapter
 * created for each call. Every entry point records the call, runs the user id through
 * CheckUserAccess (false for reads, true for writes), continues only with the id that check
 * returns, and rethrows any exception as the result of Fault. A write the adapter reports as
 * changed publishes a UserClientDataUpdate through UserNotifyQueue, carrying the list name, the
 * new contents and the caller's originating subscription. Line keys also notify ChangeManager,
 * while phone settings go to ChangeManager only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.Transport.BlobMigration;
using RenviLix.WebServices.WCFUtils;
using FileEntryCategory = IpPbx.Configuration.Controller.Model.FileEntryCategory;
using NameKeyListListName = IpPbx.Configuration.Controller.Model.NameKeyListListName;
using NameKeyList = SWConfigDataLib.Datamanager.ClientUserData.NameKeyList;
using NameKeyListEntry = SWConfigDataLib.Datamanager.ClientUserData.NameKeyListEntry;
using NumberHistoryList = SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The user's client profile: the profile blob and its elements, name keys, number history,
    /// key/value pairs, line keys, tabs, phone settings, URL keys, hot keys and ringing sounds.
    /// Changed lists go to the user's other clients (except the originating subscription).
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        #region Profile blob

        public byte[] getUserProfileData(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "getUserProfileData");
            try
            {
                // The caller's UserID is replaced by the id CheckUserAccess returns before the
                // blob is looked up, and the blob is returned as BlobManager gives it.
                return BlobManager.GetBlob(CheckUserAccess(UserID, false));
            }
            catch (Exception e)
            {
                throw Fault("getUserProfileData", e);
            }
        }

        /// <summary>The blob is taken into the cache at once and saved to the database in the background.</summary>
        public void setUserProfileData(int UserID, byte[] userData)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "setUserProfileData");
            try
            {
                // userData is handed over as given, null included; this method does no size or
                // null check of its own.
                BlobManager.SetBlob(CheckUserAccess(UserID, true), userData);
            }
            catch (Exception e)
            {
                throw Fault("setUserProfileData", e);
            }
        }

        public void setUserProfileDataSync(int UserID, byte[] userData)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "setUserProfileDataSync");
            try
            {
                // This works like setUserProfileData but calls SetBlobSync instead of SetBlob,
                // with the same write access check.
                BlobManager.SetBlobSync(CheckUserAccess(UserID, true), userData);
            }
            catch (Exception e)
            {
                throw Fault("setUserProfileDataSync", e);
            }
        }

        public void setUserProfileDataWithElements(int UserID, byte[] userData, TUserProfileElement[] elements)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "setUserProfileDataWithElements");
            try
            {
                // Blob and elements go to BlobManager in one call. The elements array is passed
                // even when it is null or empty, unlike SetUserProfileElements, which filters
                // both.
                BlobManager.SetBlob(CheckUserAccess(UserID, true), userData, elements);
            }
            catch (Exception e)
            {
                throw Fault("setUserProfileDataWithElements", e);
            }
        }

        public TUserProfileElement[] GetUserProfileElements(int UserID, string[] keys)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserProfileElements");
            try
            {
                // A null key array becomes an empty one, so BlobManager never receives null keys.
                return BlobManager.GetUserProfileElements(CheckUserAccess(UserID, false), keys ?? new string[0]);
            }
            catch (Exception e)
            {
                throw Fault("GetUserProfileElements", e);
            }
        }

        public void SetUserProfileElements(int UserID, TUserProfileElement[] elemets)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserProfileElements");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // A null or empty array still goes through the write access check, which may
                // throw, but nothing is written.
                if (elemets != null && elemets.Length > 0) BlobManager.SetUserProfileElements(UserID, elemets);
            }
            catch (Exception e)
            {
                throw Fault("SetUserProfileElements", e);
            }
        }

        public ICollection<string> GetAllKeys(int userId, UserProfileDataAdapter.KeyValuePairListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetAllKeys");
            try
            {
                // The list name enum is passed through unchanged; the adapter decides which keys
                // belong to it.
                return new UserProfileDataAdapter().GetAllKeys(CheckUserAccess(userId, false), name);
            }
            catch (Exception e)
            {
                throw Fault("GetAllKeys", e);
            }
        }

        #endregion

        #region Name keys, number history

        public NameKeyList GetNameKeyList(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNameKeyList");
            try
            {
                // Only the default list is read. The null-conditional gives null, not an
                // exception, for a user without a list, and ToDto converts a stored list to the
                // client type.
                return new UserProfileDataAdapter().GetNameKeyList(CheckUserAccess(UserID, false), NameKeyListListName.@default)?.ToDto();
            }
            catch (Exception e)
            {
                throw Fault("GetNameKeyList", e);
            }
        }

        public bool UpdateNameKeyList(int UserID, List<NameKeyListEntry> entryList)
        {
            // Null is passed as the originating subscription, so the update names no sending
            // client.
            return UpdateNameKeyListWithOriginatingSubscription(UserID, null, entryList);
        }

        /// <summary>Writes the keys (an empty key deletes the stored one); true when anything changed.</summary>
        public bool UpdateNameKeyListWithOriginatingSubscription(int UserID, Guid? OriginatingSubscription, List<NameKeyListEntry> entryList)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UpdateNameKeyListWithOriginatingSubscription");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // A null entry list is treated as empty, and each entry is converted from the
                // client type before it is stored.
                var entries = (entryList ?? new List<NameKeyListEntry>()).Select(x => x.FromDto()).ToList();
                // ReplaceNameKeys returns false when nothing changed, and then no notification is
                // sent and false is returned. Otherwise it yields the entries as stored after the
                // update, together with the list's maximum count, and both are used below.
                if (!new UserProfileDataAdapter().ReplaceNameKeys(UserID, NameKeyListListName.@default, entries, null, out var updated, out int maxCount))
                    return false;

                // The notification carries the entries as the adapter stored them, not as the
                // client sent them, with the maximum count as the list length.
                // OriginatingSubscription travels with the update so the queue can tell which
                // client made the change.
                UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                {
                    ListName = NameKeyListListName.@default.ToString(),
                    NameKeyListEntries = updated.Select(x => x.ToDtoInfo()).ToList(),
                    NameKeyListLength = maxCount,
                    UserId = UserID,
                    OriginatingSubscription = OriginatingSubscription,
                    ContainedClientDataUpdateTypes = UserClientDataUpdateType.NameKeyList
                });
                return true;
            }
            catch (Exception e)
            {
                throw Fault("UpdateNameKeyListWithOriginatingSubscription", e);
            }
        }

        public int GetMaxNameKeyCount(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetMaxNameKeyCount");
            try
            {
                return new UserProfileDataAdapter().GetMaxNameKeyCount(CheckUserAccess(UserID, false), NameKeyListListName.@default);
            }
            catch (Exception e)
            {
                throw Fault("GetMaxNameKeyCount", e);
            }
        }

        public void SetMaxNameKeyCount(int UserID, int MaxNameKeyCount)
        {
            // The boolean result is dropped, so callers of this overload cannot tell an unchanged
            // count from a changed one.
            SetMaxNameKeyCountWithOriginatingSubscription(UserID, null, MaxNameKeyCount);
        }

        /// <summary>Keys beyond the new count are removed; false when the count was already set.</summary>
        public bool SetMaxNameKeyCountWithOriginatingSubscription(int UserID, Guid? OriginatingSubscription, int MaxNameKeyCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetMaxNameKeyCountWithOriginatingSubscription");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // Negative counts are refused after the access check. Zero is accepted.
                if (MaxNameKeyCount < 0) throw new SArgumentException("MaxNameKeyCount must not be negative");
                var adapter = new UserProfileDataAdapter();
                // If the stored count equals the requested one, nothing is written and false is
                // returned. When the user has no list, the null-conditional yields null, which
                // never equals an int, so the count is written.
                if (adapter.GetNameKeyList(UserID, NameKeyListListName.@default)?.MaxNameKeyCount == MaxNameKeyCount)
                    return false;

                adapter.SetMaxNameKeyCount(UserID, NameKeyListListName.@default, MaxNameKeyCount);
                // The entries are read back after the count has been set, so the notification
                // shows the list as trimmed to the new count. The length sent is the requested
                // count, not the number of entries.
                UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                {
                    ListName = NameKeyListListName.@default.ToString(),
                    NameKeyListEntries = adapter.GetNameKeyList(UserID, NameKeyListListName.@default).NameKeyListEntries.Select(x => x.ToDtoInfo()).ToList(),
                    NameKeyListLength = MaxNameKeyCount,
                    UserId = UserID,
                    OriginatingSubscription = OriginatingSubscription,
                    ContainedClientDataUpdateTypes = UserClientDataUpdateType.NameKeyList
                });
                return true;
            }
            catch (Exception e)
            {
                throw Fault("SetMaxNameKeyCountWithOriginatingSubscription", e);
            }
        }

        /// <summary>
        /// Called by the client once it has taken the name keys out of its stored profile blob: the
        /// blob manager reloads the user's default name key list.
        /// </summary>
        public void MigrateNameKeyListFromBlob(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "MigrateNameKeyListFromBlob");
            try
            {
                // Access is checked as for a write (true) before the reload for the checked id is
                // enqueued.
                BlobManager.EnqueueReloadDefaultNameKeyList(CheckUserAccess(UserID, true));
            }
            catch (Exception e)
            {
                throw Fault("MigrateNameKeyListFromBlob", e);
            }
        }

        /// <summary>The users that have client data but no name key list of their own yet.</summary>
        public List<int> GetUserIDListForImportingNameKeyListFromBlob()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserIDListForImportingNameKeyListFromBlob");
            try
            {
                // No user id is involved, so CheckUserAccess is not used. Instead the calling
                // principal must hold a role from accessRolesServer, and if the assertion fails,
                // its exception goes to Fault.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);
                var adapter = new UserProfileDataAdapter();
                // One name key list lookup is made for each user id that DMClientUserData returns.
                // A null default list is what marks a user for import, so a user whose list exists
                // but is empty is not returned.
                return new DMClientUserData().GetAllUserIDs().Where(id => adapter.GetNameKeyList(id, NameKeyListListName.@default) == null).ToList();
            }
            catch (Exception e)
            {
                throw Fault("GetUserIDListForImportingNameKeyListFromBlob", e);
            }
        }

        /// <summary>The list of that name; a user without one gets an empty list.</summary>
        public NumberHistoryList GetNumberHistoryList(int UserID, string name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNumberHistoryList");
            try
            {
                // The adapter's result is converted with ToDto directly, with no null check here.
                return new UserProfileDataAdapter().GetNumberHistoryList(CheckUserAccess(UserID, false), name).ToDto();
            }
            catch (Exception e)
            {
                throw Fault("GetNumberHistoryList", e);
            }
        }

        /// <summary>Replaces the stored list of that name (of the list's user) by the given one.</summary>
        public void UpdateNumberHistoryList(NumberHistoryList numberHistoryList)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UpdateNumberHistoryList");
            try
            {
                // Null is refused first, because the user id to check is read from the list
                // itself.
                if (numberHistoryList == null) throw new SArgumentException("numberHistoryList is null");
                // The checked id is written back into the caller's object before FromDto, so the
                // stored list is always filed under the checked user.
                numberHistoryList.UserID = CheckUserAccess(numberHistoryList.UserID, true);
                new UserProfileDataAdapter().UpdateNumberHistoryList(numberHistoryList.FromDto());
            }
            catch (Exception e)
            {
                throw Fault("UpdateNumberHistoryList", e);
            }
        }

        #endregion

        #region Line keys, tabs, phone settings

        public ICollection<LineKey> GetLineKeyConfiguration(int userId, UserProfileDataAdapter.LineKeyListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLineKeyConfiguration");
            try
            {
                // The list name enum goes to the adapter unchanged, so each named line key list is
                // read separately.
                return new UserProfileDataAdapter().GetLineKeyConfiguration(CheckUserAccess(userId, false), name);
            }
            catch (Exception e)
            {
                throw Fault("GetLineKeyConfiguration", e);
            }
        }

        public ICollection<LineKey> PutLineKeyConfiguration(int userId, Guid? originatingSubscription, UserProfileDataAdapter.LineKeyListName name, ICollection<LineKey> lineKeys, out bool changed)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutLineKeyConfiguration");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null key collection is passed on as an empty list. The adapter returns the
                // keys as stored and reports through changed whether anything differed, and that
                // flag also goes back to the caller.
                List<LineKey> result = new UserProfileDataAdapter().PutLineKeyConfiguration(userId, name, lineKeys ?? new List<LineKey>(), out changed);
                // Subscribers are told about the adapter's result, not about the keys the caller
                // sent.
                if (changed) NotifyLineKeys(userId, originatingSubscription, name, result);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutLineKeyConfiguration", e);
            }
        }

        public int GetMaxLineKeyCount(int userId, UserProfileDataAdapter.LineKeyListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetMaxLineKeyCount");
            try
            {
                return new UserProfileDataAdapter().GetMaxLineKeyCount(CheckUserAccess(userId, false), name);
            }
            catch (Exception e)
            {
                throw Fault("GetMaxLineKeyCount", e);
            }
        }

        public ICollection<LineKey> SetMaxLineKeyCount(int userId, Guid? originatingSubscription, UserProfileDataAdapter.LineKeyListName name, int? maxLineKeyCount, out bool changed)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetMaxLineKeyCount");
            try
            {
                userId = CheckUserAccess(userId, true);
                var adapter = new UserProfileDataAdapter();
                // The nullable count is passed on as is. The adapter reports whether the count
                // changed, and only a change triggers NotifyLineKeys.
                changed = adapter.SetMaxLineKeyCount(userId, name, maxLineKeyCount);
                // The list is read back whether or not anything changed, so the caller always gets
                // the keys as currently stored.
                List<LineKey> result = adapter.GetLineKeyConfiguration(userId, name).ToList();
                if (changed) NotifyLineKeys(userId, originatingSubscription, name, result);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("SetMaxLineKeyCount", e);
            }
        }

        private static void NotifyLineKeys(int userId, Guid? originatingSubscription, UserProfileDataAdapter.LineKeyListName name, List<LineKey> lineKeys)
        {
            // One change goes out on two channels, in this order: first the ChangeManager
            // subscribers of UserLineKeys, then the client data queue with the full list and the
            // originating subscription.
            ChangeManager.NotifyChanged(SubscriptionType.UserLineKeys, userId);
            UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
            {
                ListName = name.ToString(),
                LineKeys = lineKeys,
                UserId = userId,
                OriginatingSubscription = originatingSubscription,
                ContainedClientDataUpdateTypes = UserClientDataUpdateType.LineKeyConfiguration
            });
        }

        public ICollection<TabInfo> GetTabConfiguration(int userId, UserProfileDataAdapter.TabListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTabConfiguration");
            try
            {
                return new UserProfileDataAdapter().GetTabConfiguration(CheckUserAccess(userId, false), name);
            }
            catch (Exception e)
            {
                throw Fault("GetTabConfiguration", e);
            }
        }

        /// <summary>The given tabs are the whole list.</summary>
        public ICollection<TabInfo> PutTabConfiguration(int userId, Guid? originatingSubscription, ICollection<TabInfo> list, UserProfileDataAdapter.TabListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutTabConfiguration");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null list becomes empty. Its Count is passed as the list length, so the length
                // always equals the number of tabs sent; for example, 3 tabs give length 3 and an
                // empty list gives 0.
                list = list ?? new List<TabInfo>();
                List<TabInfo> result = new UserProfileDataAdapter().PutTabConfiguration(userId, list, list.Count, name, out bool updated);
                // Only an update the adapter reports sends the stored result to the user's other
                // clients.
                if (updated)
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                    {
                        ListName = name.ToString(),
                        Tabs = result,
                        UserId = userId,
                        OriginatingSubscription = originatingSubscription,
                        ContainedClientDataUpdateTypes = UserClientDataUpdateType.TabConfiguration
                    });
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutTabConfiguration", e);
            }
        }

        public ICollection<PhoneSettingDto> GetPhoneSettings(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetPhoneSettings");
            try
            {
                return new UserProfileDataAdapter().GetPhoneSettings(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetPhoneSettings", e);
            }
        }

        /// <summary>Stores the setting of one phone type of the user (the user id of the setting is the checked one).</summary>
        public PhoneSettingDto PutPhoneSetting(int userId, Guid? originatingSubscription, PhoneSettingDto phoneSetting)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutPhoneSetting");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null setting is refused only after the access check has passed.
                if (phoneSetting == null) throw new SArgumentException("phoneSetting is null");
                phoneSetting.UserId = userId;
                PhoneSettingDto result = new UserProfileDataAdapter().UpdatePhoneSetting(userId, phoneSetting, out bool changed, out bool created);
                // Only a changed setting is published. ChangeManager receives the adapter's
                // returned setting, the created flag and the originating subscription, and no
                // UserNotifyQueue update is sent for phone settings.
                if (changed) ChangeManager.NotifyPhoneSettings(result, false, created, originatingSubscription);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutPhoneSetting", e);
            }
        }

        #endregion

        #region URL keys, hot keys, ringing sounds

        public ICollection<UrlKeyInfo> GetUrlKeys(int userId, UserProfileDataAdapter.UrlKeyListName name, out int maxCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUrlKeys");
            try
            {
                // The enum is passed as its name string. The adapter fills maxCount through the
                // out parameter, and the caller receives it unchanged.
                return new UserProfileDataAdapter().GetUrlKeys(CheckUserAccess(userId, false), name.ToString(), out maxCount);
            }
            catch (Exception e)
            {
                throw Fault("GetUrlKeys", e);
            }
        }

        public ICollection<UrlKeyInfo> PutUrlKeys(int userId, int maxCount, Guid? originatingSubscription, ICollection<UrlKeyInfo> list, UserProfileDataAdapter.UrlKeyListName name)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutUrlKeys");
            try
            {
                userId = CheckUserAccess(userId, true);
                // Only the list name, user and originating subscription are set here. PutUrlKeys
                // receives the same object, and the update is sent only if its types include
                // UrlKeys afterwards, so the adapter decides both what is sent and whether
                // anything is sent.
                var update = new UserClientDataUpdate { ListName = name.ToString(), UserId = userId, OriginatingSubscription = originatingSubscription };
                List<UrlKeyInfo> result = new UserProfileDataAdapter().PutUrlKeys(userId, maxCount, name.ToString(), list ?? new List<UrlKeyInfo>(), update);
                if (update.ContainedClientDataUpdateTypes.HasFlag(UserClientDataUpdateType.UrlKeys))
                    UserNotifyQueue.NotifyUserClientData(update);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutUrlKeys", e);
            }
        }

        public ICollection<HotKeyInfo> GetHotKeys(int userId, UserProfileDataAdapter.HotKeyListName name, out int numberOfHotKeys)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetHotKeys");
            try
            {
                // The list name goes to the adapter as a string, and numberOfHotKeys is filled by
                // the adapter through the out parameter.
                return new UserProfileDataAdapter().GetHotKeys(CheckUserAccess(userId, false), name.ToString(), out numberOfHotKeys);
            }
            catch (Exception e)
            {
                throw Fault("GetHotKeys", e);
            }
        }

        public ICollection<HotKeyInfo> PutHotKeys(int userId, Guid? originatingSubscription, ICollection<HotKeyInfo> list, UserProfileDataAdapter.HotKeyListName name, int maxCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutHotKeys");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null list is treated as empty. The caller's maxCount is passed to the adapter
                // and is also sent below as HotKeyListLength, without being recounted from the
                // list.
                List<HotKeyInfo> result = new UserProfileDataAdapter().PutHotKeys(userId, name.ToString(), list ?? new List<HotKeyInfo>(), maxCount, out bool updated);
                if (updated)
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                    {
                        ListName = name.ToString(),
                        HotKeys = result,
                        HotKeyListLength = maxCount,
                        UserId = userId,
                        OriginatingSubscription = originatingSubscription,
                        ContainedClientDataUpdateTypes = UserClientDataUpdateType.HotKeys
                    });
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutHotKeys", e);
            }
        }

        public ICollection<RingingSoundInfo> GetRingingSounds(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRingingSounds");
            try
            {
                // The sounds are read for the checked id with read access (false).
                return new UserProfileDataAdapter().GetRingingSoundInfos(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetRingingSounds", e);
            }
        }

        /// <summary>Every sound file must exist among the user's ring tone files; one missing file refuses the whole list.</summary>
        public ICollection<RingingSoundInfo> PutRingingSounds(int userId, Guid? originatingSubscription, ICollection<RingingSoundInfo> incomingRingingSoundInfos, int totalNumber)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutRingingSounds");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null list returns a new empty list without storing or notifying anything,
                // whereas an empty list goes on to the adapter with totalNumber.
                if (incomingRingingSoundInfos == null) return new List<RingingSoundInfo>();

                var platform = new PlatformDataAdatper();
                // Each file name is looked up among this user's files in the RingTones category.
                // The first missing one is named in the exception, and nothing has been stored by
                // then.
                RingingSoundInfo missing = incomingRingingSoundInfos.FirstOrDefault(x => !platform.FileExists(userId, x.FileName, FileEntryCategory.RingTones));
                if (missing != null) throw new SArgumentException("File not found: " + missing.FileName);

                // As in PutUrlKeys, the update starts with only the list, user and subscription,
                // and whether PutRingingSounds sets the RingingSound flag decides if it is sent.
                // The list name is always the default ringing sound list.
                var update = new UserClientDataUpdate { ListName = UserProfileDataAdapter.RingingSoundListName.@default.ToString(), UserId = userId, OriginatingSubscription = originatingSubscription };
                List<RingingSoundInfo> result = new UserProfileDataAdapter().PutRingingSounds(userId, incomingRingingSoundInfos, totalNumber, update);
                if (update.ContainedClientDataUpdateTypes.HasFlag(UserClientDataUpdateType.RingingSound))
                    UserNotifyQueue.NotifyUserClientData(update);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutRingingSounds", e);
            }
        }

        #endregion
    }
}
