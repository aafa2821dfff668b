/*
 * Reads and writes a user's phone key lists (hot keys, URL keys, line keys) and per-phone-type
 * settings through a user-profile Entity Framework context. Each method opens its own context,
 * loads the user's rows by user ID plus list name or phone type, and reconciles them with the
 * incoming data by adding, updating or removing entries before calling SaveChanges. Changes are
 * reported either through a bool result or by filling a caller-supplied update object
 * (UserClientDataUpdate or PhoneSettingUpdate). Except for UpdatePhoneSettings, which clears its
 * lists afterwards, that object is only filled when something was actually saved or changed. Every
 * exception is passed to HandleException and its result is thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Extensions;
using IpPbx.Configuration.Model.Info;
// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable InconsistentNaming

namespace IpPbx.Configuration.Controller.Adapter
{
    public partial class UserProfileDataAdapter : Common.Controller
    {
        /// <summary>
        /// Syncs a user's named hot key list with updateList, matching entries by
        /// HotKeyListEntryId, and returns true when SaveChanges wrote at least one row. Example:
        /// stored ids {1,2} and incoming ids {2,3} give 3 added, 2 overwritten with the incoming
        /// values and 1 deleted.
        /// </summary>
        public bool UpdateHotKeyList(Model.HotKeyList updateList)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.HotKeyLists
                        .Where(x => x.UserId == updateList.UserId && x.Name == updateList.Name)
                        .Include(x => x.HotKeyListEntries)
                        .FirstOrDefault();

                    // No stored list for this user and name yet, so a new one is attached to the
                    // context and filled below.
                    if (list == null)
                        list = context.HotKeyLists.Add(new Model.HotKeyList { UserId = updateList.UserId, Created = DateTime.Now, Name = updateList.Name });

                    // The maximum is set to the number of incoming entries, so an empty updateList
                    // gives zero and removes every stored entry.
                    list.MaxHotKeyCount = updateList.HotKeyListEntries.Count;

                    // This runs before the update step, so the added entries are already in
                    // list.HotKeyListEntries when entriesToUpdate is built. entriesToUpdate
                    // therefore leaves them out.
                    var entriesToAdd = updateList.HotKeyListEntries.Where(x => !list.HotKeyListEntries.Any(y => x.HotKeyListEntryId == y.HotKeyListEntryId)).ToList();
                    // Each new entry is linked to the list both by navigation property and by key
                    // before being put into its collection.
                    entriesToAdd.ForEach(x =>
                    {
                        x.HotKeyList = list;
                        x.HotKeyListId = list.HotKeyListId;
                        list.HotKeyListEntries.Add(x);
                    });

                    var entriesToUpdate = list.HotKeyListEntries.Where(x => !entriesToAdd.Contains(x) && updateList.HotKeyListEntries.Any(y => x.HotKeyListEntryId == y.HotKeyListEntryId)).ToList();
                    // SetValues copies the scalar values of the first incoming entry with the same
                    // id onto the tracked entry; only values that differ mark it Modified.
                    entriesToUpdate.ForEach(x =>
                        context.Entry(x).CurrentValues.SetValues(updateList.HotKeyListEntries.FirstOrDefault(y => y.HotKeyListEntryId == x.HotKeyListEntryId)));

                    // Added entries come from updateList, so they always match themselves here and
                    // are never removed.
                    var entriesToRemove = list.HotKeyListEntries.Where(x => !updateList.HotKeyListEntries.Any(y => x.HotKeyListEntryId == y.HotKeyListEntryId)).ToList();

                    context.HotKeyListEntries.RemoveRange(entriesToRemove);

                    // Updated is only stamped when an entry of this list is pending as added,
                    // modified or deleted.
                    if (context.ChangeTracker.Entries<Model.HotKeyListEntry>().Any(x => (x.State == EntityState.Deleted || x.State == EntityState.Modified || x.State == EntityState.Added)
                                                                                        && x.Entity.HotKeyListId == list.HotKeyListId))
                    {
                        list.Updated = DateTime.UtcNow;
                    }

                    // A change on the list row itself, such as a new MaxHotKeyCount, also stamps
                    // Updated.
                    if (context.ChangeTracker.Entries<Model.HotKeyList>().Any(x => x.State == EntityState.Modified))
                        list.Updated = DateTime.UtcNow;

                    return context.SaveChanges() > 0;

                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's named URL key entries as client models, with the list's stored
        /// maximum in maxCount.
        /// </summary>
        public ICollection<UrlKeyInfo> GetUrlKeys(int userId, string name, out int maxCount)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    // Change detection is turned off because the found list is only read; the Add
                    // further down still marks the new list as Added.
                    context.Configuration.AutoDetectChangesEnabled = false;
                
                    var list = context.UrlKeyLists
                        .Where(x => x.UserId == userId && x.Name == name)
                        .Include(x => x.UrlKeyListEntries)
                        .FirstOrDefault();

                    if (list != null)
                    {
                        maxCount = list.MaxUrlKeyCount;
                        return list.UrlKeyListEntries.Select(x => x.ToClientModel()).ToList();
                    }

                    // When the list does not exist yet it is created empty and saved with a
                    // maximum of 0, so later calls find it; this call returns an empty collection
                    // and maxCount 0.
                    var newUrlKeyList = new Model.UrlKeyList
                    {
                        UserId = userId,
                        Name = name,
                        Created = DateTime.UtcNow,
                        Updated = DateTime.UtcNow,
                        MaxUrlKeyCount = 0,
                        UrlKeyListEntries = new List<Model.UrlKeyListEntry>()
                    };
                    context.UrlKeyLists.Add(newUrlKeyList);
                    context.SaveChanges();
                    maxCount = newUrlKeyList.MaxUrlKeyCount;
                    return new List<UrlKeyInfo>();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Merges incoming URL keys into the user's named list by UrlKeyNumber and sets its maximum
        /// to maxCount. On any saved change it also fills userClientDataUpdate.
        /// </summary>
        public List<UrlKeyInfo> PutUrlKeys(int userId, int maxCount, string name, ICollection<UrlKeyInfo> incomingEntries, UserClientDataUpdate userClientDataUpdate)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.UrlKeyLists
                        .Where(x => x.UserId == userId && x.Name == name)
                        .Include(x => x.UrlKeyListEntries)
                        .FirstOrDefault();

                    if (list == null)
                    {
                        list = context.UrlKeyLists.Add(new Model.UrlKeyList
                        {
                            UserId = userId,
                            Name = name,
                            Created = DateTime.UtcNow,
                            Updated = DateTime.UtcNow,
                            MaxUrlKeyCount = maxCount,
                            UrlKeyListEntries = new List<Model.UrlKeyListEntry>()
                        });
                    }

                    list.MaxUrlKeyCount = maxCount;

                    // Entries are handled in ascending UrlKeyNumber order, and each is matched
                    // against the stored entries by key number, not by id.
                    foreach (var incomingEntry in incomingEntries.OrderBy(x => x.UrlKeyNumber))
                    {
                        var existingEntry = list.UrlKeyListEntries.FirstOrDefault(x => x.UrlKeyNumber == incomingEntry.UrlKeyNumber);
                        if (existingEntry != null)
                        {
                            // An incoming entry that is empty acts as a delete for the stored key
                            // with that number; an empty one with no stored match is ignored.
                            if (!incomingEntry.IsEmpty())
                                existingEntry.ApplyToModel(incomingEntry);
                            else
                                context.UrlKeyListEntries.Remove(existingEntry);
                        }
                        else if (!incomingEntry.IsEmpty())
                        {
                            context.UrlKeyListEntries.Add(incomingEntry.ToModel(list));
                        }
                    }
                    // Keys numbered above the new maximum are dropped. Example: with maxCount 4
                    // and stored keys 1 to 6, keys 5 and 6 are removed.
                    var deletedEntries = list.UrlKeyListEntries.Where(x => x.UrlKeyNumber > maxCount).ToList();
                    deletedEntries.ForEach(x => context.UrlKeyListEntries.Remove(x));
                    // The client update and the Updated stamp happen only if the first save wrote
                    // rows, and the stamp needs the second SaveChanges to be stored.
                    if (context.SaveChanges() > 0)
                    {
                        userClientDataUpdate.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.UrlKeyLists;
                        userClientDataUpdate.UrlKeys = list.UrlKeyListEntries.Select(x => x.ToClientModel()).ToList();
                        userClientDataUpdate.UrlKeyListLength = list.MaxUrlKeyCount;
                        list.Updated = DateTime.UtcNow;
                        context.SaveChanges();
                    }
                    return list.UrlKeyListEntries.Select(x => x.ToClientModel()).ToList();
                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns every phone setting of the user with its programmable keys, as DTOs.
        /// </summary>
        public List<PhoneSettingDto> GetPhoneSettings(int userId)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // ToList runs the query first so that ToModelDto is applied in memory to the
                    // loaded entities.
                    return context.PhoneSettings
                        .Where(x => x.UserId == userId)
                        .Include(x => x.PhoneSettingProgKeys)
                        .ToList()
                        .Select(x => x.ToModelDto()).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Makes the user's stored phone settings match updateList by PhoneType. Types not stored
        /// are added, stored types present in the list are updated, and all others are deleted. An
        /// empty updateList deletes every setting.
        /// </summary>
        public bool UpdatePhoneSettings(int userId, CPhoneSettings[] updateList, PhoneSettingUpdate update)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.PhoneSettings
                        .Where(x => x.UserId == userId)
                        .Include(x => x.PhoneSettingProgKeys)
                        .ToList();

                    var entriesToAdd = updateList.Where(x => !list.Any(y => x.PhoneType == y.PhoneType)).ToList();
                    entriesToAdd.ForEach(x =>
                    {
                        var added = context.PhoneSettings.Add(x.ToModel(userId));
                        // Each added row is recorded in update.Added as a DTO built right after
                        // Add.
                        update.Added.Add(added.ToModelDto());
                    });

                    var entriesToUpdate = list.Where(x => updateList.Any(y => x.PhoneType == y.PhoneType)).ToList();
                    entriesToUpdate.ForEach(x =>
                    {
                        // The first incoming item with the same PhoneType is applied, and the row
                        // is recorded in update.Updated whether or not any value actually changes.
                        x.ApplyToModel(context, updateList.FirstOrDefault(y => y.PhoneType == x.PhoneType));
                        update.Updated.Add(x.ToModelDto());
                    });

                    var entriesToRemove = list.Where(x => !updateList.Any(y => x.PhoneType == y.PhoneType)).ToList();

                    // The DTOs of removed rows are taken before RemoveRange so the update still
                    // describes them.
                    update.Removed = entriesToRemove.Select(x => x.ToModelDto()).ToList();
                    context.PhoneSettings.RemoveRange(entriesToRemove);

                    // If nothing was written, all three lists are emptied so the caller sees no
                    // change; the method still returns true.
                    if (context.SaveChanges() == 0)
                    {
                        update.Removed.Clear();
                        update.Added.Clear();
                        update.Updated.Clear();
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
        /// Creates or updates one phone setting, found by user and PhoneType, and returns its DTO.
        /// created reports that no row existed before, and changed reports that SaveChanges wrote
        /// rows.
        /// </summary>
        public PhoneSettingDto UpdatePhoneSetting(int userId, PhoneSettingDto phoneSetting, out bool changed, out bool created)
        {
            // Both out values are set before the try, so they start as false on every path.
            changed = false;
            created = false;
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var phoneSettings = context.PhoneSettings
                        .Where(x => x.UserId == userId && x.PhoneType == phoneSetting.PhoneType)
                        .Include(x => x.PhoneSettingProgKeys).FirstOrDefault();

                    if (phoneSettings == null)
                    {
                        phoneSettings = context.PhoneSettings.Add(phoneSetting.ToModel(userId));
                        created = true;
                    }
                    else
                    {
                        phoneSettings.ApplyToModelFromDto(context, phoneSetting);
                    }

                    if (context.SaveChanges() > 0)
                    {
                        changed = true;
                        return phoneSettings.ToModelDto();
                    }
                    return phoneSettings.ToModelDto();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Loads the user's line key list for the given name, with its entries, through
        /// LineKeysConfigurator's static helper.
        /// </summary>
        public Model.LineKeyList GetLineKeyList(int userId, LineKeyListName name)
        {
            try
            {
                using (UserProfileContext context = this.CreateUserProfileContext())
                    return LineKeysConfigurator.GetLineKeysInfoIncludingEntriesInternal(context, userId, name.ToString());
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// Updates a user's line key list and its key count. Returns false if name does not parse
        /// as a LineKeyListName or nothing changed; otherwise it fills update and returns true.
        /// </summary>
        public bool UpdateLineKeyList(int userId, string name, int lineKeyCount, CLineKeySetting[] lineKeyUpdateList, UserClientDataUpdate update)
        {
            try
            {
                if (!Enum.TryParse(name, out LineKeyListName lineKeyListName))
                    return false;
                using (UserProfileContext context = this.CreateUserProfileContext())
                {
                    LineKeysConfigurator lineKeysConfigurator = new LineKeysConfigurator(context, name.ToString(), userId);
                    bool flag1 = false;
                    // The maximum is only written when it differs from the stored count; flag1
                    // then holds the result of that call.
                    if (lineKeysConfigurator.GetMaxLineKeyCount() != lineKeyCount)
                        flag1 = lineKeysConfigurator.SetMaxLineKeyCount(new int?(lineKeyCount));
                    int index = 0;
                    // index is captured by the lambda and increases per element, so the keys are
                    // numbered 0, 1, 2 in array order; ToList runs the projection right away.
                    bool flag2 = lineKeysConfigurator.UpdateLineKeyConfiguration(lineKeyUpdateList.Select(x => x.ToWebModel(index++)).ToList());
                    // If neither the count nor the key configuration changed, update is left
                    // untouched.
                    if (!(flag1 | flag2))
                        return false;
                    update.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.LineKeys;
                    update.ListName = name;
                    // The client update carries the configuration as read back from the
                    // configurator after both changes.
                    update.LineKeys = lineKeysConfigurator.GetLineKeyConfiguration().ToList();
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
