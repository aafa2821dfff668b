/*
 * Reads and rewrites a user's profile lists through a context created for each call: the
 * callback-on-busy list, the default ringing sound list and key/value pairs. It also derives
 * functional permissions from those pairs and copies profile lists from one user to another. Both
 * update methods load the list with its items, create the list if it is missing, merge the
 * incoming items, and save. Only when that save reports changes do they fill the shared
 * UserClientDataUpdate and stamp the list's Updated time in a second save. The copy helpers only
 * add to the shared context, so CopyUserProfile's single SaveChanges writes them all.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;

namespace IpPbx.Configuration.Controller.Adapter
{
    public partial class UserProfileDataAdapter : Common.Controller
    {
        /// <summary>
        /// Makes the stored list with this user and name match updateList, pairing entries by
        /// ItemId, and returns true unless an exception is raised, which HandleException turns into
        /// the thrown one.
        /// </summary>
        public bool UpdateCallbackOnBusyList(int userId, string name, CCallbackOnBusyItem[] updateList,
            UserClientDataUpdate userClientDataUpdate)
        {
            try
            {
                using (var updateContext = CreateUserProfileContext())
                {
                    // check if user already has callback list        
                    CallbackOnBusyList list =
                            updateContext.CallbackOnBusyLists.Where(x => (x.UserId == userId && x.Name == name))
                                .Include(x => x.CallbackOnBusyItems).FirstOrDefault();
                    // if not then create list. If incoming list is not empty
                    if ((list == null) && updateList.Length == 0)
                        return true;
                    if (list == null)
                    {
                        list =
                            updateContext.CallbackOnBusyLists.Add(new CallbackOnBusyList { UserId = userId,
                                Created = DateTime.UtcNow,
                                Updated = DateTime.UtcNow,
                                Name = name 
                            });
                    }

                    // MaxCount follows the incoming count, e.g. three incoming items give MaxCount
                    // 3, or 0 when an existing list is being emptied.
                    list.MaxCount = updateList.Length;
                    // Save new items 
                    var newNameKeys = updateList.Where(x=> list.CallbackOnBusyItems.All(y => x.ItemId != y.ItemId)).ToList();
                    newNameKeys.ForEach(x => { list.CallbackOnBusyItems.Add(x.ToModel(list)); });
                    // Update items that have been provided through client settings update 
                    var updatedNameKeys = list.CallbackOnBusyItems.Where(x => updateList.Any(y => x.ItemId == y.ItemId)).ToList();
                    updatedNameKeys.ForEach(x =>
                    {
                        var updatedNameKey = updateList.FirstOrDefault(y => y.ItemId == x.ItemId);
                        if (updatedNameKey != null) x.ApplyToModel(updatedNameKey);
                    });
                    // delete items not longer used
                    var deletedKeys = list.CallbackOnBusyItems.Where(x => updatedNameKeys.All(y => x.ItemId != y.ItemId)).ToList();
                    // Removed from the DbSet so the context deletes the rows, and from the
                    // collection so the renumbering and the client models below leave them out.
                    updateContext.CallbackOnBusyItems.RemoveRange(deletedKeys);
                    deletedKeys.ForEach(x => list.CallbackOnBusyItems.Remove(x));
                    // Set correct sort order for items
                    var index = 0;
                    // Numbers follow ascending ItemId, not incoming order: ItemIds 7, 2 and 5
                    // become 2→0, 5→1, 7→2.
                    foreach (var nameKey in list.CallbackOnBusyItems.OrderBy(x => x.ItemId).ToList())
                        nameKey.CallbackOnBusyItemNumber = index++;
                    // Save and create update event if something has changed 
                    if (updateContext.SaveChanges() > 0)
                    {
                        // OR-ing the flag keeps update types already set on the shared event by
                        // other calls.
                        userClientDataUpdate.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.CallbackOnBusy;
                        userClientDataUpdate.CallbackOnBusyRequests =
                            list.CallbackOnBusyItems.Select(x => x.ToClientModel()).ToList();
                        list.Updated = DateTime.UtcNow;
                        updateContext.SaveChanges();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Only the list named after RingingSoundListName.@default is read; a user without one gets
        /// an empty collection rather than null.
        /// </summary>
        public ICollection<RingingSoundInfo> GetRingingSoundInfos(int userId)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    // check if user already has ringing sound list        
                    RingingSoundSettingList list =
                        context.RingingSoundList.Where(x => x.UserId == userId && (x.Name == RingingSoundListName.@default.ToString()))
                            .Include(x => x.RingingSoundSettings).FirstOrDefault();
                    if (list == null)
                        return new List<RingingSoundInfo>();
                    return list.RingingSoundSettings.Select(x => x.ToClientModel()).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Merges incoming ringing sounds into the user's default list by
        /// RingingSoundSettingNumber, trims entries numbered at or above totalNumber, and returns
        /// the list's entries as client models whether or not anything changed.
        /// </summary>
        public List<RingingSoundInfo> PutRingingSounds(int userId, ICollection<RingingSoundInfo> incomingRingingSounds, int totalNumber,
            UserClientDataUpdate userClientDataUpdate)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.RingingSoundList.Where(x => x.UserId == userId && (x.Name == RingingSoundListName.@default.ToString()))
                        .Include(x => x.RingingSoundSettings).FirstOrDefault();
                    if (list == null)
                    {
                        // The new list is only tracked here and is written by the SaveChanges
                        // below together with its entries.
                        list = context.RingingSoundList.Add(new RingingSoundSettingList
                        {
                            UserId = userId,
                            Name =  RingingSoundListName.@default.ToString(),
                            Created = DateTime.UtcNow,
                            Updated = DateTime.UtcNow
                        });
                    }

                    // New entries are given indexes counting on from the current entry count: with
                    // 2 stored entries, the first unmatched incoming sound gets 2 and the next 3.
                    var lastIndex = list.RingingSoundSettings.Count;
                    // Sorting by number makes lastIndex run in the same order as the incoming
                    // numbers.
                    foreach (var ringingSound in incomingRingingSounds.OrderBy(x => x.RingingSoundSettingNumber))
                    {
                        var model =
                            list.RingingSoundSettings.FirstOrDefault(x => x.RingingSoundSettingNumber == ringingSound.RingingSoundSettingNumber);
 
                        // An incoming sound whose number matches a stored entry updates it in
                        // place; otherwise a new entry is created for the list.
                        if (model != null)
                        {
                            ringingSound.ApplyToModel(model);
                        }
                        else
                        {
                            context.RingingSounds.Add(ringingSound.ToModel(list, lastIndex++));
                        }
                    }

                    // remove exceeding model entries
                    context.RingingSounds.RemoveRange(list.RingingSoundSettings.Where(x => x.RingingSoundSettingNumber >= totalNumber).ToList());

                    if (context.SaveChanges() > 0)
                    {
                        userClientDataUpdate.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.RingingSound;
                        userClientDataUpdate.RingingSounds =
                            list.RingingSoundSettings.Select(x => x.ToClientModel()).ToList();
                        // The total is reported with the changed entries so the event carries the
                        // intended list size.
                        userClientDataUpdate.TotalNumberOfRingingSounds = totalNumber;
                        // Updated is stamped only after the first save reported changes, and needs
                        // this second save to be stored.
                        list.Updated = DateTime.UtcNow;
                        context.SaveChanges();
                    }
                    return list.RingingSoundSettings.Select(x => x.ToClientModel()).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the current pairs of the named list, overlays the values taken from the BLOB user
        /// settings, and writes them back with PutClientKeyValuePairs, which is handed onChange;
        /// there is no try block, so failures come straight from those calls.
        /// </summary>
        public List<KeyValuePairInfo> UpdateKeyValuePairs(int userId, KeyValuePairListName name, IpPbxBLOB.UserSettings userSettings, Action<ChangeInfo> onChange)
        {
            var pairs = GetClientKeyValuePairs(userId, name).ToList();
            pairs.FromBlobUserSettings(userSettings);
            return PutClientKeyValuePairs(userId, name,pairs, onChange);
        }

        /// <summary>
        /// Grants a permission when its entry in the Main key/value list has ValueInt above 0;
        /// Cloud is also granted when the list has no entry for it. With no entries at all, only
        /// Cloud is returned.
        /// </summary>
        public ICollection<Permission> GetFunctionalPermissions(int userId)
        {
            List<Permission> permissions = new List<Permission>();
            List<string> validEnums = new List<string>();
            // InvalidPermission is left out of the requested keys; it is also not Cloud, so the
            // second loop never grants it.
            foreach (Permission permission in Enum.GetValues(typeof(Permission)))
            {
                if (permission == Permission.InvalidPermission)
                    continue;
                validEnums.Add(permission.ToString());
            }

            // ToDictionary throws if GetKeyValuePairs returns the same key twice.
            Dictionary<string, ProfileEntry> profileEntries = GetKeyValuePairs(userId, KeyValuePairListName.Main, validEnums.ToArray())
                .ToDictionary(x => x.Key);

            foreach (var e in Enum.GetValues(typeof(Permission)))
            {
                var permission = (Permission) e;
                if (profileEntries.ContainsKey(permission.ToString()) && profileEntries[permission.ToString()].ValueInt > 0)
                    permissions.Add(permission);
                else if (!profileEntries.ContainsKey(permission.ToString()) && permission == Permission.Cloud)
                    permissions.Add(permission);

            }

            return permissions;
        }

        /// <summary>
        /// Copies the source user's line keys, key/value pairs, hot keys, name keys, URL keys and
        /// phone settings to the target user through one shared context, so a single SaveChanges at
        /// the end writes all of them.
        /// </summary>
        public void CopyUserProfile(int sourceUserId, int targetUserId, UserClientDataUpdate updateEvent)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    LineKeysConfigurator.CopyLineKeys(context, updateEvent, sourceUserId, targetUserId, LineKeyListName.@default.ToString());
                    CopyKeyValuePairs(context, updateEvent, sourceUserId, targetUserId, KeyValuePairListName.Main.ToString());
                    // The Mobile key/value list is copied with a null event, so it is not reported
                    // to the client.
                    CopyKeyValuePairs(context, null, sourceUserId, targetUserId, KeyValuePairListName.Mobile.ToString());
                    CopyHotKeys(context, updateEvent, sourceUserId, targetUserId, HotKeyListName.@default.ToString());
                    CopyNameKeys(context, updateEvent, sourceUserId, targetUserId, NameKeyListListName.@default.ToString());
                    // The mobile name key list is copied without being reported in the update
                    // event as well.
                    CopyNameKeys(context, null, sourceUserId, targetUserId, NameKeyListListName.mobile.ToString());
                    CopyUrlKeys(context, updateEvent, sourceUserId, targetUserId, UrlKeyListName.@default.ToString());
                    CopyPhoneSettings(context, sourceUserId, targetUserId);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Copies the named key/value list only when the source user has it and the target user
        /// does not; an existing target list is left as it is.
        /// </summary>
        private static void CopyKeyValuePairs(UserProfileContext context, UserClientDataUpdate updateEvent, int sourceUserId,
            int targetUserId, string name)
        {
            ClientUserDataList sourceList =
                context.KeyValuePairLists.Include(x => x.ClientUserDataListEntries).FirstOrDefault(x => x.UserID == sourceUserId && x.Name == name);
            if (sourceList == null)
                return;
            var targetList = context.KeyValuePairLists.Include(x => x.ClientUserDataListEntries).FirstOrDefault(x => x.UserID == targetUserId && x.Name == name);
            if (targetList != null)
                return;
            // The new list gets fresh timestamps but keeps the source's display name, filter and
            // maximum count.
            targetList = new ClientUserDataList
            {
                UserID = targetUserId,
                Created = DateTime.UtcNow,
                Imported = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
                Name = name,
                DisplayName = sourceList.DisplayName,
                Filter = sourceList.Filter,
                MaxCount = sourceList.MaxCount

            };
            // copy all entries 
            targetList.ClientUserDataListEntries = sourceList.ClientUserDataListEntries.Select(x=> x.CopyEntry(targetList)).ToList();
            // Only tracked here; the caller's SaveChanges writes the list and its copied entries.
            context.KeyValuePairLists.Add(targetList);

            // A null event means the copy is made without telling the client about it.
            if (updateEvent == null)
                return;
            // add created entries to update event
            updateEvent.KeyValuePairs =
                targetList.ClientUserDataListEntries.Select(x => x.ToClientModel()).ToList();
            updateEvent.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.KeyValuePair;
        }

        /// <summary>
        /// Copies the named hot key list the same way: nothing happens if the source list is
        /// missing or the target already has one with that name, and the new list is left for the
        /// caller to save.
        /// </summary>
        private static void CopyHotKeys(UserProfileContext context, UserClientDataUpdate updateEvent, int sourceUserId,
            int targetUserId, string name)
        {
            IpPbx.Configuration.Controller.Model.HotKeyList sourceList =
                context.HotKeyLists.Include(x => x.HotKeyListEntries).FirstOrDefault(x => x.UserId == sourceUserId && x.Name == name);
            if (sourceList == null)
                return;
            var targetList = context.HotKeyLists.Include(x => x.HotKeyListEntries).FirstOrDefault(x => x.UserId == targetUserId && x.Name == name);
            if (targetList != null)
                return;

            targetList = new IpPbx.Configuration.Controller.Model.HotKeyList
            {
                UserId = targetUserId,
                Created = DateTime.UtcNow,
                Imported = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
                Name = name,
                DisplayName = sourceList.DisplayName,
                MaxHotKeyCount = sourceList.MaxHotKeyCount
            };
            // Entries are cloned through CopyEntry against the new target list, and the maximum
            // count is taken from the source list.
            targetList.HotKeyListEntries = sourceList.HotKeyListEntries.Select(x=> x.CopyEntry(targetList)).ToList();
            context.HotKeyLists.Add(targetList);
            if (updateEvent == null)
                return;
            updateEvent.HotKeys = targetList.HotKeyListEntries.Select(x =>x.ToClientModel()).ToList();
            updateEvent.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.KeyValuePair;
        }
    }
}
