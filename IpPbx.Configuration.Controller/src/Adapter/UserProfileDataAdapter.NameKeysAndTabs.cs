/*
 * Reads and writes per-user profile lists through short-lived contexts from
 * CreateUserProfileContext: name key lists chosen by an enum name, and number history lists and
 * tab lists chosen by a name string. Each public method opens its own context and filters by user
 * id and list name. It then either returns the first match or merges the caller's data into it
 * before SaveChanges. Name key entries are matched by NameKeyNumber, history entries by
 * NumberHistoryListEntryId and tabs by TabNumber. SetMaxNameKeyCount and PutTabConfiguration
 * delete entries whose number is at or above a given count. Any exception is passed to
 * HandleException and its result is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Common;

using IpPbxConfigurationDataAdapter=IpPbx.Configuration.Controller.Common.Controller;
using IpPbxConfigurationModel=IpPbx.Configuration.Controller.Model;
using IpPbxConfigurationInfoModel=IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller.Model.Extensions;
using System.Data.Entity.Core.Objects;

namespace IpPbx.Configuration.Controller.Adapter
{
    public partial class UserProfileDataAdapter : IpPbxConfigurationDataAdapter
    {
        /// <summary>
        /// Returns the user's list whose Name equals the enum's text, or null when there is none.
        /// Change detection is off because the result is only read. Include loads the entries now
        /// because the context is disposed before the caller reads them.
        /// </summary>
        public IpPbxConfigurationModel.NameKeyList GetNameKeyList(int userId, IpPbxConfigurationModel.NameKeyListListName name)
        {
            try
            {
                string nameStr = name.ToString();
                using (var db = CreateUserProfileContext())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;

                    var nameKeyList =
                        db.NameKeyLists
                          .Where(x => x.UserId == userId && x.Name == nameStr)
                          .Include(x => x.NameKeyListEntries)
                          .FirstOrDefault();
 
                    return nameKeyList;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Projects only MaxNameKeyCount, so no entries are loaded. When the user has no such list,
        /// FirstOrDefault yields 0, which cannot be told apart from a stored count of 0.
        /// </summary>
        public int GetMaxNameKeyCount(int userId, IpPbxConfigurationModel.NameKeyListListName name)
        {
            try
            {
                string nameStr = name.ToString();
                using (var db = CreateUserProfileContext())
                {
                    int count =
                        db.NameKeyLists
                          .Where(x => x.UserId == userId && x.Name == nameStr)
                          .Select(x => x.MaxNameKeyCount)
                          .FirstOrDefault();
                    return count;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
 
        public void SetMaxNameKeyCount(int userId, IpPbxConfigurationModel.NameKeyListListName name, int maxKeyCount)
        {
            try
            {
                var nameStr = name.ToString();
                using (var db = CreateUserProfileContext())
                {
                    var nameKeyList = db.NameKeyLists.Where(x => x.UserId == userId && x.Name == nameStr)?.Include(x => x.NameKeyListEntries)?.FirstOrDefault();

                    // A missing list is built from the defaults and saved at once, so it exists
                    // with a key before the count is applied. Its Name is replaced with the
                    // requested one instead of default.
                    if (nameKeyList == null)
                    {
                        nameKeyList = GetDefaultNameKeyListInfo(userId);
                        nameKeyList.Name = nameStr;
                        nameKeyList = db.NameKeyLists.Add(nameKeyList);
                        db.SaveChanges();
                    }

                    if (nameKeyList != null)
                    {
                        nameKeyList.MaxNameKeyCount = maxKeyCount;
                        nameKeyList.Updated = DateTime.UtcNow;

                        // removes the NameKeyListEntries beyond the new count
                        var namedKeyListEntriesToRemove = nameKeyList.NameKeyListEntries.Where(x => x.NameKeyNumber >= maxKeyCount).ToList();
                        // Key numbers are compared with >=, so they count from zero. With
                        // maxKeyCount 3, keys 0 to 2 stay and keys 3 and up are deleted; a count
                        // of 0 deletes them all.
                        db.NameKeyEntries.RemoveRange(namedKeyListEntriesToRemove);

                        db.SaveChanges();
                    }
                }

            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Merges the caller's name keys into the stored list by NameKeyNumber. Unknown non-empty
        /// keys are added, known ones take the incoming values, and any entry that ends up empty is
        /// deleted. The out count is the list's maximum after the optional override from
        /// newNameKeyCount. The return value is true only if the final SaveChanges wrote at least
        /// one row.
        /// </summary>
        public bool ReplaceNameKeys(int userId, IpPbxConfigurationModel.NameKeyListListName name, List<IpPbxConfigurationModel.NameKeyListEntry> nameKeyListEntries, int? newNameKeyCount, out List<IpPbxConfigurationModel.NameKeyListEntry> modifiedNameKeyListEntries, out int MaxNameKeyCount)
        {
            // early sanity check
            if (nameKeyListEntries == null || nameKeyListEntries.Count == 0)
            {
                // Both out parameters must be set before returning, so a null or empty request
                // writes nothing and reports a count of 0 and false.
                modifiedNameKeyListEntries = null;
                MaxNameKeyCount = 0;
                return false;
            }

            try
            {
                var nameStr = name.ToString();
                using (var db = CreateUserProfileContext())
                {
                    var nameKeyList = db.NameKeyLists.Where(x => x.UserId == userId && x.Name == nameStr)?.Include(x => x.NameKeyListEntries)?.FirstOrDefault();

                    if (nameKeyList == null)
                    {
                        // A new default list has no entries yet, so every non-empty incoming key
                        // becomes an additional key below. Note that the default list is named
                        // after the requested list name.
                        nameKeyList = GetDefaultNameKeyListInfo(userId);
                        nameKeyList.Name = nameStr;
                        nameKeyList = db.NameKeyLists.Add(nameKeyList);
                        db.SaveChanges();
                    }

                    // A null newNameKeyCount keeps the stored maximum. Unlike SetMaxNameKeyCount,
                    // a new value here deletes no entries above it.
                    if (newNameKeyCount != null)
                    {
                        nameKeyList.MaxNameKeyCount = newNameKeyCount.Value;
                    }

                    MaxNameKeyCount = nameKeyList.MaxNameKeyCount;

                    // handles the additional keys | if we are asked to create a key we do that
                    var additionalKeysSequence = nameKeyListEntries.Where(x => !nameKeyList.NameKeyListEntries.Any(y => x.NameKeyNumber == y.NameKeyNumber)).Where(x => !x.IsEmpty());
                    // The sequence is materialized before any entry is added, so its predicate
                    // compares only against the entries loaded from the database.
                    var additionalKeys = additionalKeysSequence.ToList();
                    additionalKeys.ForEach(x =>
                   {
                       x.NameKeyList = nameKeyList;
                       x.NameKeyListId = nameKeyList.NameKeyListId;
                       // Command is derived from the key number with a fixed offset; for example,
                       // key 5 gets 37006.
                       x.Command = x.NameKeyNumber + 37001;
                       nameKeyList.NameKeyListEntries.Add(x);
                   });

                    // handle exiting keys, that we need to update
                    modifiedNameKeyListEntries = nameKeyList.NameKeyListEntries.Where(x => nameKeyListEntries.Any(y => x.NameKeyNumber == y.NameKeyNumber)).ToList();
                    // The added entries came from the incoming list, so they match here too and
                    // appear in the out list next to the stored keys that were updated. For
                    // duplicate numbers, the first incoming entry supplies the values.
                    modifiedNameKeyListEntries.ForEach(x => x.ApplyValues(nameKeyListEntries.FirstOrDefault(y => y.NameKeyNumber == x.NameKeyNumber)));

                    // removes those that were set to be EMPTY - aka cleared by the web request
                    var emptyKeys = nameKeyList.NameKeyListEntries.Where(x => x.IsEmpty()).ToList();
                    // This runs after ApplyValues, so a stored key that the request cleared is
                    // deleted here, yet it stays in modifiedNameKeyListEntries.
                    db.NameKeyEntries.RemoveRange(emptyKeys);

                    // sets the last updated DateTime of the nameKeyList when any of its entries were added or modified
                    if (db.ChangeTracker.Entries<IpPbxConfigurationModel.NameKeyListEntry>().Any(x => (x.State == EntityState.Modified || x.State == EntityState.Added) && x.Entity.NameKeyListId == nameKeyList.NameKeyListId))
                        nameKeyList.Updated = DateTime.UtcNow;

                    if (db.ChangeTracker.Entries<IpPbxConfigurationModel.LineKeyList>().Any(x => x.State == EntityState.Modified))
                        nameKeyList.Updated = DateTime.UtcNow;

                    // When the list was created above, that insert was already saved, so a call
                    // that only creates an empty list can return false. A changed maximum marks
                    // the list itself as modified, and that change counts.
                    return db.SaveChanges() > 0;

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Builds an unsaved list with both timestamps set to now and DefaultMaxNameKeyCount as its
        /// limit. Both callers overwrite the default Name with the requested list name before
        /// adding it.
        /// </summary>
        private  IpPbxConfigurationModel.NameKeyList GetDefaultNameKeyListInfo(int userId)
        {
            return new IpPbxConfigurationModel.NameKeyList()
            {
                Name = "default",
                Created = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
                UserId = userId,
                MaxNameKeyCount = DefaultMaxNameKeyCount
            };
        }

        /// <summary>
        /// Returns the stored history list with its entries. Otherwise it returns a new list object
        /// that is neither added to the context nor saved, so this call never writes anything.
        /// </summary>
        public IpPbxConfigurationModel.NumberHistoryList GetNumberHistoryList(int userId, string name)
        {
            try
            {
                using (var db = CreateUserProfileContext())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;

                    var list = db.NumberHistoryLists
                          .Where(x => x.UserId == userId && x.Name==name)
                          .Include(x => x.NumberHistoryListEntries)
                          .FirstOrDefault();

                    if (list != null)
                        return list;

                    list = new IpPbxConfigurationModel.NumberHistoryList()
                    {
                        UserId = userId,
                        Name = name,
                        Created = DateTime.UtcNow,
                        Updated = DateTime.UtcNow
                    };

                    return list;

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Makes the stored list mirror the incoming one by NumberHistoryListEntryId: unknown ids
        /// are added, known ids get the incoming scalar values, and stored entries absent from the
        /// request are deleted. MaxHistoryCount becomes the incoming entry count, so three entries
        /// give 3. It returns true whenever no exception occurs, whether or not anything changed.
        /// </summary>
        public bool UpdateNumberHistoryList(IpPbxConfigurationModel.NumberHistoryList numberHistoryList)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.NumberHistoryLists
                        .Where(x => x.UserId == numberHistoryList.UserId && x.Name == numberHistoryList.Name)
                        .Include(x => x.NumberHistoryListEntries)
                        .FirstOrDefault();

                    // A missing list is only added to the context here, not saved, so its
                    // NumberHistoryListId is still unset when entries are attached below. Updated
                    // is filled in right after.
                    if (list == null)
                    {
                        list = context.NumberHistoryLists.Add(new IpPbxConfigurationModel.NumberHistoryList()
                        {
                            UserId = numberHistoryList.UserId,
                            Created = DateTime.UtcNow,
                            Name = numberHistoryList.Name
                        });
                    }

                    list.MaxHistoryCount = numberHistoryList.NumberHistoryListEntries.Count;
                    list.Updated = DateTime.UtcNow;

                    var additionalNumberHistoryEntries = numberHistoryList.NumberHistoryListEntries.Where(x => !list.NumberHistoryListEntries.Any(y => x.NumberHistoryListEntryId == y.NumberHistoryListEntryId)).ToList();
                    additionalNumberHistoryEntries.ForEach(x =>
                    {
                        x.NumberHistoryList = list;
                        // For a list created in this call, the id copied here is not yet
                        // generated. The NumberHistoryList reference is what links the entry when
                        // everything is saved together.
                        x.NumberHistoryListId = list.NumberHistoryListId;
                        list.NumberHistoryListEntries.Add(x);
                    });

                    // Entries just attached are excluded because they are the incoming objects
                    // themselves and need no copy.
                    var modifiedNumberHistoryEntries = list.NumberHistoryListEntries
                        .Where(x => numberHistoryList.NumberHistoryListEntries.Any(y => x.NumberHistoryListEntryId == y.NumberHistoryListEntryId))
                        .Where(x => !additionalNumberHistoryEntries.Contains(x))
                      
                        .ToList();

                    // SetValues copies every scalar column, NumberHistoryListId included, from the
                    // incoming entry onto the tracked one. Added entries are not part of this
                    // set.
                    modifiedNumberHistoryEntries.ForEach(x => context.Entry(x).CurrentValues.SetValues(numberHistoryList.NumberHistoryListEntries.FirstOrDefault(y => y.NumberHistoryListEntryId == x.NumberHistoryListEntryId)));

                    // removes those that are no longer part of the incoming list
                    var nonExistingKeys = list.NumberHistoryListEntries.Where(x => !numberHistoryList.NumberHistoryListEntries.Any(y => x.NumberHistoryListEntryId == y.NumberHistoryListEntryId)).ToList();
                    context.NumberHistoryEntries.RemoveRange(nonExistingKeys);

                    context.SaveChanges();
                    return true;

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Maps the stored tabs to web models. When the user has no tab list of that name, it
        /// returns an empty list instead of null.
        /// </summary>
        public ICollection<IpPbxConfigurationInfoModel.TabInfo> GetTabConfiguration(int userId, TabListName name)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.TabLists.Where(x => x.UserId == userId && x.Name == name.ToString()).Include(x => x.Tabs).FirstOrDefault();

                    if (list == null)
                    {
                        return new List<IpPbxConfigurationInfoModel.TabInfo>();
                    }

                    return list.Tabs.Select(x => x.ToWebModel()).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Upserts incoming tabs by TabNumber, then deletes every stored tab numbered at or above
        /// totalNumber; with totalNumber 4, tabs 0 to 3 are kept. isUpdated and the list's Updated
        /// time are set only when the first save wrote rows, which includes creating the list.
        /// </summary>
        public List<IpPbxConfigurationInfoModel.TabInfo> PutTabConfiguration(int userId, ICollection<IpPbxConfigurationInfoModel.TabInfo> incomingTabs, int totalNumber, TabListName name, out bool isUpdated)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    isUpdated = false;
                    var list = context.TabLists.Where(x => x.UserId == userId && x.Name == name.ToString()).Include(x => x.Tabs).FirstOrDefault(); ;

                    if (list == null)
                    {
                        list = context.TabLists.Add(new IpPbxConfigurationModel.TabList { UserId = userId, Name = name.ToString() , Created = DateTime.UtcNow, Updated = DateTime.UtcNow});
                    }
                    
                    // 1. handle additonal/modified Tabs
                    foreach (var tabInfo in incomingTabs.OrderBy(x => x.TabNumber))
                    {
                        // Tabs are matched by number only. The ascending order fixes the sequence
                        // in which new tabs are added to the context.
                        var tab = list.Tabs.FirstOrDefault(x => x.TabNumber == tabInfo.TabNumber);

                        if (tab != null)
                        {
                            tab.ApplyToModel(tabInfo);
                        }
                        else
                        {
                            context.Tabs.Add(tabInfo.ToModel(list));
                        }
                    }

                    // 2. handle Tabs that should be removed by checking the incoming totalNumber for any values equal or higher
                    context.Tabs.RemoveRange(list.Tabs.Where(x => x.TabNumber >= totalNumber));

                    // Updated is set only after the first save succeeds, so a second SaveChanges
                    // is needed to store it. When nothing was written, the timestamp is left
                    // untouched.
                    if (context.SaveChanges() > 0)
                    {
                        list.Updated = DateTime.UtcNow;
                        context.SaveChanges();
                        isUpdated = true;
                    }

                    // The result is mapped from the list's tab collection after the saves, not
                    // from incomingTabs.
                    return list.Tabs.Select(x => x.ToWebModel()).ToList();
 
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Unlike GetNumberHistoryList, a missing tab list is created here with MaxCount 0 and no
        /// tabs, then saved at once, so the returned object has its database key. Add marks it for
        /// insert even though automatic change detection is off.
        /// </summary>
        public IpPbxConfigurationModel.TabList GetTabList(int userId, string name)
        {
            try
            {
                using (var db = CreateUserProfileContext())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;

                    var tabList = db.TabLists
                          .Where(x => x.UserId == userId && x.Name == name)
                          .Include(x => x.Tabs)
                          .FirstOrDefault();

                    if (tabList != null)
                        return tabList;

                    tabList = new IpPbxConfigurationModel.TabList()
                    {
                        UserId = userId,
                        Name = name,
                        Created = DateTime.UtcNow,
                        Updated = DateTime.UtcNow,
                        MaxCount = 0,
                        Tabs = new List<IpPbxConfigurationModel.Tab>()
                    };

                    db.TabLists.Add(tabList);
                    db.SaveChanges();

                    return tabList;

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
    }
}
