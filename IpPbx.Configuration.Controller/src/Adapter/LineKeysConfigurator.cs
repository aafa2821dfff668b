/*
 * Reads and writes a user's named list of line keys through an Entity Framework context, mapping
 * stored LineKeyListEntry rows to and from IOC.LineKey objects. Each instance is bound to one
 * context, user ID and list name, and its methods load the list through
 * GetLineKeysInfoIncludingEntries. That loader creates the list with four default entries when
 * none exists and fills gaps in the key numbering. The update methods change tracked entities and
 * then call SaveChanges, while CopyLineKeys only adds to the context. A static lock shared by
 * every instance serializes list creation and copying within the process.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Maintenance;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using IOC = IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class LineKeysConfigurator
    {
        /// <summary>
        /// Number of entries a new list gets, and the count reported or applied when no list or no
        /// value exists.
        /// </summary>
        private static readonly int defaultMaxLineKeys = 4;

        // To prevent conflicts because of concurrency conditions when creating new lists
        private static ReaderWriterLockSlim rwLockCreateList = new ReaderWriterLockSlim();

        private readonly string listName;
        private readonly UserProfileContext context;
        private readonly int userId;

        /// <summary>
        /// Binds the instance to one context, user and list name; every method below works on that
        /// combination.
        /// </summary>
        public LineKeysConfigurator(UserProfileContext context, string listName, int userId)
        {
            this.context = context;
            this.userId = userId;
            this.listName = listName;
        }

        /// <summary>
        /// Maps the stored entries in ascending key number, then appends defaults for any index
        /// below MaxLineKeyCount still missing; stored entries at or above the maximum are returned
        /// too. Loading can create the list, so this read may write to the database.
        /// </summary>
        public ICollection<IOC.LineKey> GetLineKeyConfiguration()
        {
            var configurationList = new List<IOC.LineKey>();
            var lineKeysInfo = GetLineKeysInfoIncludingEntries();
            if (lineKeysInfo != null)
            {
                configurationList = GetExistingLineKeysEntries(configurationList, lineKeysInfo);
                configurationList = GetMissingLineKeysEntries(configurationList, lineKeysInfo);
            }
            return configurationList;
        }

        /// <summary>
        /// Matches each incoming key to a stored entry by Index. Unconfigured keys delete the
        /// matching entry, configured ones overwrite it or create it first, and unconfigured keys
        /// with no stored match are ignored. Returns true when an entry was added or removed or the
        /// save wrote any row.
        /// </summary>
        public bool UpdateLineKeyConfiguration(ICollection<IOC.LineKey> lineKeys)
        {
            bool changed = false;
            var lineKeysInfo = GetLineKeysInfoIncludingEntries();
            foreach (var modifiedEntry in lineKeys)
            {
                var toBEEntry = lineKeysInfo.LineKeyListEntries.FirstOrDefault(x => x.LineKeyNumber == modifiedEntry.Index);
                if (!modifiedEntry.IsLineKeyEntryConfigured() && toBEEntry != null)
                {
                    // Removing from the set marks the row for deletion; removing from the
                    // collection keeps a later incoming key with the same Index from finding it
                    // again.
                    context.LineKeyListEntries.Remove(toBEEntry);
                    lineKeysInfo.LineKeyListEntries.Remove(toBEEntry);
                    changed = true;
                }
                else if (modifiedEntry.IsLineKeyEntryConfigured())
                {
                    if (toBEEntry == null)
                    {
                        toBEEntry = new LineKeyListEntry()
                        {
                            LineKeyList = lineKeysInfo,
                            LineKeyNumber = modifiedEntry.Index
                        };
                        // Adding to the tracked parent's collection is enough for the insert,
                        // because change detection was switched on while loading.
                        lineKeysInfo.LineKeyListEntries.Add(toBEEntry);
                        changed = true;
                    }
                    ApplyConfiguration(toBEEntry, modifiedEntry);
                }
            }
            // Stamped on every call, including one with an empty input collection.
            lineKeysInfo.Updated = DateTime.UtcNow;
            changed |= context.SaveChanges() > 0;
            return changed;
        }

        /// <summary>
        /// Uses the lighter lookup that neither loads entries nor creates a list, so a user without
        /// a list gets the default of 4 and nothing is written.
        /// </summary>
        public int GetMaxLineKeyCount()
        {
            var lineKeysInfo = GetLineKeysInfo();
            return (lineKeysInfo != null) ? lineKeysInfo.MaxLineKeyCount : defaultMaxLineKeys;
        }

        /// <summary>
        /// Null resets to the default. Example with a current maximum of 4: a value of 6 adds
        /// entries 4 and 5, and a value of 2 deletes entries 2 and 3. Removal must run before
        /// MaxLineKeyCount is overwritten because it compares against the old value.
        /// </summary>
        public bool SetMaxLineKeyCount(int? maxLineKeyCount)
        {
            var newMaxLineKeyCount = maxLineKeyCount ?? defaultMaxLineKeys;
            var lineKeysInfo = GetLineKeysInfoIncludingEntries();
            AddMissingLineKeyEntries(lineKeysInfo, newMaxLineKeyCount);
            RemoveOutOfIndexEntries(lineKeysInfo, newMaxLineKeyCount);
            lineKeysInfo.MaxLineKeyCount = newMaxLineKeyCount;
            lineKeysInfo.Updated = DateTime.UtcNow;
            return context.SaveChanges() > 0;
        }

        /// <summary>
        /// Plain lookup without entries and without creating anything; returns null when the user
        /// has no list of that name.
        /// </summary>
        private LineKeyList GetLineKeysInfo()
        {
            var lineKeysInfo = context.LineKeyLists.FirstOrDefault(x => x.UserID == userId && x.Name == listName);
            return lineKeysInfo;
        }

        private LineKeyList GetLineKeysInfoIncludingEntries()
        {
            return GetLineKeysInfoIncludingEntriesInternal(context, userId, listName);
        }

        /// <summary>
        /// Double-checked creation: a first read without the lock, and only on a miss a second read
        /// under the write lock before inserting, so two callers in this process cannot both create
        /// the list. A new list gets entries 0 to 3 and is saved at once, then read back with its
        /// entries.
        /// </summary>
        public static LineKeyList GetLineKeysInfoIncludingEntriesInternal(UserProfileContext context, int userId, string name)
        {
            // Needed so that default entries added to loaded collections by the lookup are picked
            // up as inserts on the next save.
            context.Configuration.AutoDetectChangesEnabled = true;

            LineKeyList lineKeyList;
            if (GetExistingLineKeyListInternal(context, userId, name, out LineKeyList existingList))
            {
                lineKeyList = existingList;
            }
            else
            {
                rwLockCreateList.EnterWriteLock();
                try
                {
                    // Read again to prevent dublicates in conditions of concurrency / parallelism
                    if (GetExistingLineKeyListInternal(context, userId, name, out LineKeyList existingList2))
                    {
                        lineKeyList = existingList2;
                    }
                    else
                    {
                        lineKeyList = new LineKeyList()
                        {
                            UserID = userId,
                            Name = name.ToString(),
                            Created = DateTime.UtcNow,
                            Updated = DateTime.UtcNow,
                            MaxLineKeyCount = defaultMaxLineKeys,
                            LineKeyListEntries = new List<LineKeyListEntry>()
                        };
                        context.LineKeyLists.Add(lineKeyList);
                        for (int i = 0; i < defaultMaxLineKeys; i++)
                        {
                            context.LineKeyListEntries.Add(CreateDefaultLineKeyListEntry(i, lineKeyList));
                        }
                        context.SaveChanges();
                        // Re-queried with the entries included, giving the same shape the lookup
                        // path returns.
                        lineKeyList = context.LineKeyLists.Where(x => x.UserID == userId && x.Name == name.ToString()).
                            Include(x => x.LineKeyListEntries).FirstOrDefault();
                    }
                }
                finally
                {
                    rwLockCreateList.ExitWriteLock();
                }
            }
            return lineKeyList;
        }

        /// <summary>
        /// Returns the first list matching user and name with its entries, after adding default
        /// entries in memory for every index below MaxLineKeyCount that has none. Example: maximum
        /// 4 with stored numbers 0 and 2 gets defaults for 1 and 3, which the next SaveChanges on
        /// this context inserts.
        /// </summary>
        private static bool GetExistingLineKeyListInternal(UserProfileContext context, int userId, string name, out LineKeyList lineKeyList)
        {
            var firstEntry = context.LineKeyLists.Where(x => x.UserID == userId &&
                x.Name == name.ToString()).Include(x => x.LineKeyListEntries).FirstOrDefault();
            if (firstEntry != null)
            {
                for (int i = 0; i < firstEntry.MaxLineKeyCount; i++)
                {
                    if (!firstEntry.LineKeyListEntries.Any(x => x.LineKeyNumber == i))
                    {
                        firstEntry.LineKeyListEntries.Add(CreateDefaultLineKeyListEntry(i, firstEntry));
                    }
                }
                lineKeyList = firstEntry;
                return true;
            }
            lineKeyList = null;
            return false;
        }

        /// <summary>
        /// Blank, unflagged entry; the wrap-up timeout of 120 matches the value ApplyDefaultLineKey
        /// reports for missing keys.
        /// </summary>
        private static LineKeyListEntry CreateDefaultLineKeyListEntry(int index, LineKeyList lineKeyList)
        {
            var entry = new LineKeyListEntry()
            {
                LineKeyNumber = index,
                LineKeyList = lineKeyList,
                Label = string.Empty,
                ExtOutByAdmin = false,
                DefaultLine = false,
                ExtensionOutgoing = string.Empty,
                ExtensionsIncomming = string.Empty,
                HideDialNumber = false,
                WrapUpTimeout = 120,
                EnableWrapUpTime = false,
                LineDisabled = false
            };
            return entry;
        }

        /// <summary>
        /// Appends to and returns the same list it was given, with entries mapped in ascending key
        /// number.
        /// </summary>
        private List<IOC.LineKey> GetExistingLineKeysEntries(List<IOC.LineKey> configurationList, LineKeyList lineKeysInfo)
        {
            configurationList.AddRange(lineKeysInfo.LineKeyListEntries.
                OrderBy(x => x.LineKeyNumber).Select(x => GetLineKey(x)));
            return configurationList;
        }

        /// <summary>
        /// Only fills gaps below MaxLineKeyCount. The defaults are appended after all stored
        /// entries, so the result is not sorted by Index when gaps exist.
        /// </summary>
        private List<IOC.LineKey> GetMissingLineKeysEntries(List<IOC.LineKey> configurationList, LineKeyList lineKeysInfo)
        {
            for (int i = 0; i < lineKeysInfo.MaxLineKeyCount; i++)
            {
                if (!configurationList.Any(x => x.Index == i))
                {
                    configurationList.Add(ApplyDefaultLineKey(i));
                }
            }
            return configurationList;
        }

        private void AddMissingLineKeyEntries(LineKeyList lineKeyList, int maxLineKeyCount)
        {
            for (int i = 0; i < maxLineKeyCount; i++)
            {
                if (!lineKeyList.LineKeyListEntries.Any(x => x.LineKeyNumber == i))
                {
                    lineKeyList.LineKeyListEntries.Add(CreateDefaultLineKeyListEntry(i, lineKeyList));
                }
            }
        }

        private void RemoveOutOfIndexEntries(LineKeyList lineKeysInfo, int maxIndex)
        {
            // Only a smaller new count deletes anything. Every entry numbered at or above it is
            // marked for deletion, including any that were already beyond the old maximum.
            if (lineKeysInfo.LineKeyListEntries != null && maxIndex < lineKeysInfo.MaxLineKeyCount)
            {
                var inIndexEntries = lineKeysInfo.LineKeyListEntries.Where(lke => lke.LineKeyNumber >= maxIndex);
                // Materialized first so the query is not enumerated while the set is being
                // changed.
                var toBEReomvedEntries = inIndexEntries.ToList();
                context.LineKeyListEntries.RemoveRange(toBEReomvedEntries);
            }
        }

        /// <summary>
        /// Maps one stored entry to the view model, carrying the row ID as LineKeyConfigurationId.
        /// </summary>
        private static IOC.LineKey GetLineKey(LineKeyListEntry entry)
        {
            return new IOC.LineKey()
            {
                Disabled = entry.LineDisabled,
                ExtensionOutgoing = entry.ExtensionOutgoing,
                ExtensionsIncoming = entry.ExtensionsIncomming,
                LineKeyConfigurationId = entry.LineKeyListEntryID,
                Index = entry.LineKeyNumber,
                IsDefault = entry.DefaultLine,
                IsDialNumberHidden = entry.HideDialNumber,
                IsWrapUpTimeEnabled = entry.EnableWrapUpTime,
                Label = entry.Label,
                WrapUpTimeout = entry.WrapUpTimeout,
                ExtOutByAdmin = entry.ExtOutByAdmin
            };
        }

        /// <summary>
        /// Unsaved placeholder for a missing key; only Index and WrapUpTimeout are set, and the
        /// rest keep the view model's defaults.
        /// </summary>
        private IOC.LineKey ApplyDefaultLineKey(int index)
        {
            return new IOC.LineKey()
            {
                Index = index,
                WrapUpTimeout = 120
            };
        }

        /// <summary>
        /// Copies every field from the view model; the three text fields go through Shorten with
        /// limits of 30, 1024 and 256 before being stored.
        /// </summary>
        private void ApplyConfiguration(LineKeyListEntry toEntry, IOC.LineKey fromEntry)
        {
            toEntry.LineKeyNumber = fromEntry.Index;
            toEntry.DefaultLine = fromEntry.IsDefault;
            toEntry.EnableWrapUpTime = fromEntry.IsWrapUpTimeEnabled;
            toEntry.ExtensionOutgoing = fromEntry.ExtensionOutgoing.Shorten(30);
            toEntry.ExtensionsIncomming = fromEntry.ExtensionsIncoming.Shorten(1024); 
            toEntry.HideDialNumber = fromEntry.IsDialNumberHidden;
            toEntry.Label = fromEntry.Label.Shorten(256); 
            toEntry.LineDisabled = fromEntry.Disabled;
            toEntry.WrapUpTimeout = fromEntry.WrapUpTimeout;
            toEntry.ExtOutByAdmin = fromEntry.ExtOutByAdmin;
        }

        /// <summary>
        /// Under the same lock as creation, gives the target user a copy of the source user's list
        /// of the given name. It does nothing if the source list is missing or the target already
        /// has one. The new list is only added to the context, so the caller's SaveChanges persists
        /// it. When an update event is given, it receives the copied entries and the line-keys
        /// flag.
        /// </summary>
        public static void CopyLineKeys(UserProfileContext context, UserClientDataUpdate updateEvent, int sourceUserId, int targetUserId, string name)
        {
            rwLockCreateList.EnterWriteLock();
            try
            {
                var sourceLineKeyList = context.LineKeyLists.Where(x => x.UserID == sourceUserId && x.Name == name).Include(x => x.LineKeyListEntries).FirstOrDefault();
                if (sourceLineKeyList == null) return;

                var targetLineKeyList = context.LineKeyLists.Where(x => x.UserID == targetUserId && x.Name == name).Include(x => x.LineKeyListEntries).FirstOrDefault();
                if (targetLineKeyList != null) return;

                targetLineKeyList = new LineKeyList()
                {
                    UserID = targetUserId,
                    Created = DateTime.UtcNow,
                    Updated = DateTime.UtcNow,
                    Imported = DateTime.UtcNow,
                    DisplayName = sourceLineKeyList.DisplayName,
                    Name = name,
                    MaxLineKeyCount = sourceLineKeyList.MaxLineKeyCount
                };
                // Each source entry is copied through CopyEntry and attached to the new list.
                targetLineKeyList.LineKeyListEntries = sourceLineKeyList.LineKeyListEntries.Select(x => x.CopyEntry(targetLineKeyList)).ToList();
                context.LineKeyLists.Add(targetLineKeyList);

                if (updateEvent == null) return;
                updateEvent.LineKeys = targetLineKeyList.LineKeyListEntries.Select(x => x.ToWebModel()).ToList();
                // OR-ed in so update types already set on the event are kept.
                updateEvent.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.userLineKeysList;
            }
            finally
            {
                rwLockCreateList.ExitWriteLock();
            }
        }
    }
}
