/*
 * Reads and writes a user's profile data, each call through a fresh user-profile context: line-key
 * lists handed to LineKeysConfigurator, a default outgoing internal number, and named key/value
 * lists stored as ClientUserDataList rows whose entries point to ClientUserDataKey rows. Apart
 * from the connection string, no state outlives a call, because every method opens and disposes
 * its own context. Most methods pass any exception to HandleException and throw what it returns.
 * The put methods find or create the list, reuse or create key rows, report each differing value
 * through onChange, save, and return only the entries that changed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;
using SWConfigDataSharedLib.Extensions;

namespace IpPbx.Configuration.Controller.Adapter
{
    public partial class UserProfileDataAdapter : Common.Controller
    {
        private const int DefaultMaxNameKeyCount = 60;
        public UserProfileDataAdapter()
        {
        }

        /// <summary>
        /// The base constructor gets the connection string, and ConnectionString is then set again
        /// here, so the property holds this value whatever the base did with it.
        /// </summary>
        public UserProfileDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds a configurator for this user and list, then returns its configuration while the
        /// context is still open.
        /// </summary>
        public ICollection<LineKey> GetLineKeyConfiguration(int userId, LineKeyListName name)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    // name.ToString() gives the enum member's name, and that text is the list name
                    // the configurator works on.
                    var lineKeysConfigurator = new LineKeysConfigurator(context, name.ToString(), userId);
                    return lineKeysConfigurator.GetLineKeyConfiguration();
                }
            }
            catch (Exception exception)
            {
                // HandleException turns the caught exception into the one that is thrown, so
                // callers see its result rather than the raw exception.
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Writes the given line keys and then reads them back through the same configurator, so
        /// the returned list shows the state after the update; changed is whatever the
        /// configurator's update reported.
        /// </summary>
        public List<LineKey> PutLineKeyConfiguration(int userId, LineKeyListName name, ICollection<LineKey> lineKeys, out bool changed)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var lineKeysConfigurator = new LineKeysConfigurator(context, name.ToString(), userId);
                    changed = lineKeysConfigurator.UpdateLineKeyConfiguration(lineKeys);
                    // ToList runs inside the using block, so the result is fully built before the
                    // context is disposed.
                    return lineKeysConfigurator.GetLineKeyConfiguration().ToList();
                }
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Returns the configurator's maximum line-key count for this user and list, through the
        /// same context-per-call pattern.
        /// </summary>
        public int GetMaxLineKeyCount(int userId, LineKeyListName name)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var lineKeysConfigurator = new LineKeysConfigurator(context, name.ToString(), userId);
                    return lineKeysConfigurator.GetMaxLineKeyCount();
                }
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// The nullable count is passed to the configurator unchanged, and its boolean result is
        /// returned as is.
        /// </summary>
        public bool SetMaxLineKeyCount(int userId, LineKeyListName name, int? maxLineKeyCount)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var lineKeysConfigurator = new LineKeysConfigurator(context, name.ToString(), userId);
                    return lineKeysConfigurator.SetMaxLineKeyCount(maxLineKeyCount);
                }
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Has no try/catch, so exceptions reach the caller directly rather than through
        /// HandleException; returns null when the user has no row, since FirstOrDefault on a string
        /// projection yields null.
        /// </summary>
        public string GetDefaultOutgoingInternalNumber(int userId)
        {
            using (var context = CreateUserProfileContext())
            {
                return context.UserDefaultCallingInternals
                    .Where(x => x.UserID == userId)
                    .Select(x => x.DefaultOutgoingInternal)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Merges the given entries into the user's named list, creating the list, entries and key
        /// rows as needed, and returns only the entries whose value differed from what was stored.
        /// </summary>
        public List<KeyValuePairInfo> PutKeyValuePairs(int userId, KeyValuePairListName name, ICollection<ProfileEntry> keyValuePairs, Action<ChangeInfo> onChange)
        {
            Debug.WriteLine("PutKeyValuePairs: " + name);
            try
            {
                var updatedKeyValuePairs = new List<ProfileEntry>();
                var nameStr = name.ToString();

                // Create the user data
                using (var context = CreateUserProfileContext())
                {
                    // Get the existing key value pairs list. Create when does not exist
                    var keyValuePairList = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr)
                        .Include(x => x.ClientUserDataListEntries)
                        .FirstOrDefault();

                    // A missing list is created with both timestamps set to the current UTC time
                    // and is saved together with its entries at the end.
                    if (keyValuePairList == null)
                    {
                        keyValuePairList = new ClientUserDataList
                        {
                            UserID = userId,
                            Name = nameStr,
                            Updated = DateTime.UtcNow,
                            Created = DateTime.UtcNow
                        };
                        context.KeyValuePairLists.Add(keyValuePairList);
                    }
                    else
                    {
                        // An existing list gets Updated stamped on every call, even when no entry
                        // value changes.
                        keyValuePairList.Updated = DateTime.UtcNow;
                    }

                    // All key rows are loaded once so each incoming key can be matched in memory;
                    // a key created later in the loop is not in this list, but a repeated key
                    // still finds its entry among the list's entries.
                    var keys = context.Keys.ToList();

                    // Update key value pairs
                    foreach (var keyValuePair in keyValuePairs)
                    {
                        // Matches the stored entry by the name of its key row, not by key id.
                        var keyValuePairToUpdate = keyValuePairList.ClientUserDataListEntries.Where(x => x.ClientUserDataKey.Name == keyValuePair.Key).FirstOrDefault();
                        if (keyValuePairToUpdate == null)
                        {
                            keyValuePairToUpdate = new ClientUserDataListEntry { ClientUserDataList = keyValuePairList };
                            var key = keys.Where(x => x.Name == keyValuePair.Key).FirstOrDefault();
                            if (key == null)
                            {
                                key = new ClientUserDataKey { Name = keyValuePair.Key };
                                context.Keys.Add(key);
                            }
                            keyValuePairToUpdate.ClientUserDataKey = key;
                            keyValuePairList.ClientUserDataListEntries.Add(keyValuePairToUpdate);
                        }

                        // When ValueInt is present only the integer is compared; the string
                        // comparison below is skipped for that entry.
                        if (keyValuePair.ValueInt.HasValue)
                        {
                            // Example: stored 0, incoming 1 gives one onChange call with OldValue
                            // "0" and NewValue "1", and one returned entry carrying only the
                            // integer.
                            if (keyValuePairToUpdate.ValueInt != keyValuePair.ValueInt)
                            {
                                onChange(new ChangeInfo
                                {
                                    ItemAttributeName = keyValuePair.Key,
                                    Type = KindOfChange.Modified,
                                    ParentName = keyValuePairList.DisplayName,
                                    NewValue = keyValuePair.ValueInt.ToString(),
                                    OldValue = keyValuePairToUpdate.ValueInt.ToString()
                                });
                                updatedKeyValuePairs.Add(new ProfileEntry
                                {
                                    Key = keyValuePair.Key,
                                    ValueInt = keyValuePair.ValueInt
                                });
                            }
                            // The integer is written even when equal; the assignment is harmless
                            // then and keeps new entries filled.
                            keyValuePairToUpdate.ValueInt = keyValuePair.ValueInt.Value;
                        }
                        else
                        {
                            // CompareOrdinal is exact and case-sensitive; two nulls compare equal,
                            // but null against an empty string counts as a change.
                            if (string.CompareOrdinal(keyValuePairToUpdate.ValueString, keyValuePair.ValueString) != 0)
                            {
                                onChange(new ChangeInfo
                                {
                                    ItemAttributeName = keyValuePair.Key,
                                    Type = KindOfChange.Modified,
                                    ParentName = keyValuePairList.DisplayName,
                                    NewValue = keyValuePair.ValueString,
                                    OldValue = keyValuePairToUpdate.ValueString
                                });
                                updatedKeyValuePairs.Add(new ProfileEntry
                                {
                                    Key = keyValuePair.Key,
                                    ValueString = keyValuePair.ValueString
                                });
                            }
                        }
                        // The string is written for every incoming entry, including integer ones,
                        // so an integer entry with no string clears the stored string without any
                        // change being reported.
                        keyValuePairToUpdate.ValueString = keyValuePair.ValueString;
                    }
                    // A single save commits the new list, new key rows and all entry values
                    // together.
                    context.SaveChanges();
                }
                // An empty list comes back when nothing differed; unchanged entries are never
                // included.
                return updatedKeyValuePairs.Select(x => x.ToClientModel()).ToList();
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Returns the stored values for the requested keys, filling in defaults for keys the list
        /// does not hold.
        /// </summary>
        public ICollection<ProfileEntry> GetKeyValuePairs(int userId, KeyValuePairListName name, ICollection<string> keys)
        {
            Debug.WriteLine("GetKeyValuePairs: " + name);
            try
            {
                var ret = new List<ProfileEntry>();
                var nameStr = name.ToString();

                using (var context = CreateUserProfileContext())
                {
                    // Get the existing key value pairs list
                    var keyValuePairList = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr)
                        .Include(x => x.ClientUserDataListEntries)
                        .FirstOrDefault();

                    // When the user has no such list the result is empty, even for requested keys,
                    // so no defaults are produced in that case.
                    if (keyValuePairList != null)
                    {
                        // A null or empty key collection means every key stored in the list.
                        if (keys == null || keys.Count == 0)
                        {
                            keys = keyValuePairList.ClientUserDataListEntries.Select(x => x.ClientUserDataKey.Name).ToList();
                        }
                        foreach (var key in keys)
                        {
                            var keyValuePair = keyValuePairList.ClientUserDataListEntries.Where(x => x.ClientUserDataKey.Name == key).FirstOrDefault();

                            if (keyValuePair != null)
                            {
                                var p = new ProfileEntry
                                {
                                    Key = key,
                                    ValueInt = keyValuePair.ValueInt,
                                    ValueString = keyValuePair.ValueString
                                };

                                ret.Add(p);
                            }
                            else
                            {
                                // A missing key gets an empty string and ValueInt 1 if it matches
                                // the name of ALLOW_AUTO_PLAY_CALL_RECORDINGS or LICENSE_VM_TOOLS,
                                // else 0; for example a missing LICENSE_VM_TOOLS reads as 1.
                                ret.Add(new ProfileEntry { Key = key, ValueInt = (key.Equals(Permission.ALLOW_AUTO_PLAY_CALL_RECORDINGS.ToString()) || key.Equals(Permission.LICENSE_VM_TOOLS.ToString())) ? 1 : 0, ValueString = string.Empty });
                            }
                        }
                    }
                }
                return ret;
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Returns every entry of the named list converted by ToClientModel, or an empty list when
        /// the user has no such list.
        /// </summary>
        public ICollection<KeyValuePairInfo> GetClientKeyValuePairs(int userId, KeyValuePairListName name)
        {
            Debug.WriteLine("GetClientKeyValuePairs: " + name);
            try
            {
                var ret = new List<ProfileEntry>();
                var nameStr = name.ToString();

                using (var context = CreateUserProfileContext())
                {
                    // Get the existing key value pairs list
                    var keyValuePairList = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr)
                        .Include(x => x.ClientUserDataListEntries)
                        .FirstOrDefault();

                    if (keyValuePairList != null)
                    {
                        var results = keyValuePairList.ClientUserDataListEntries.Select(x => x.ToClientModel()).ToList();

                        return results;
                    }
                    return new List<KeyValuePairInfo>();
                }
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Same merge as PutKeyValuePairs with three differences: an existing list's Updated is
        /// stamped only after something was saved, stored strings go through Shorten(256), and a
        /// string is written only when it differed.
        /// </summary>
        public List<KeyValuePairInfo> PutClientKeyValuePairs(int userId, KeyValuePairListName name, ICollection<KeyValuePairInfo> keyValuePairs, Action<ChangeInfo> onChange)
        {
            Debug.WriteLine("PutKeyValuePairs: " + name);
            try
            {
                var updatedKeyValuePairs = new List<ProfileEntry>();
                var nameStr = name.ToString();

                // Create the user data
                using (var context = CreateUserProfileContext())
                {
                    // Get the existing key value pairs list. Create when does not exist
                    var keyValuePairList = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr)
                        .Include(x => x.ClientUserDataListEntries)
                        .FirstOrDefault();

                    if (keyValuePairList == null)
                    {
                        keyValuePairList = new ClientUserDataList
                        {
                            UserID = userId,
                            Name = nameStr,
                            Updated = DateTime.UtcNow,
                            Created = DateTime.UtcNow
                        };
                        context.KeyValuePairLists.Add(keyValuePairList);
                    }

                    var keys = context.Keys.ToList();

                    // Update key value pairs
                    foreach (var keyValuePair in keyValuePairs)
                    {
                        var keyValuePairToUpdate = keyValuePairList.ClientUserDataListEntries.Where(x => x.ClientUserDataKey.Name == keyValuePair.Key).FirstOrDefault();
                        if (keyValuePairToUpdate == null)
                        {
                            keyValuePairToUpdate = new ClientUserDataListEntry { ClientUserDataList = keyValuePairList };
                            var key = keys.Where(x => x.Name == keyValuePair.Key).FirstOrDefault();
                            if (key == null)
                            {
                                key = new ClientUserDataKey { Name = keyValuePair.Key };
                                context.Keys.Add(key);
                            }
                            keyValuePairToUpdate.ClientUserDataKey = key;
                            keyValuePairList.ClientUserDataListEntries.Add(keyValuePairToUpdate);
                        }

                        if (keyValuePair.ValueInt.HasValue)
                        {
                            if (keyValuePairToUpdate.ValueInt != keyValuePair.ValueInt)
                            {
                                onChange(new ChangeInfo
                                {
                                    ItemAttributeName = keyValuePair.Key,
                                    Type = KindOfChange.Modified,
                                    ParentName = keyValuePairList.DisplayName,
                                    NewValue = keyValuePair.ValueInt.ToString(),
                                    OldValue = keyValuePairToUpdate.ValueInt.ToString()
                                });
                                updatedKeyValuePairs.Add(new ProfileEntry
                                {
                                    Key = keyValuePair.Key,
                                    ValueInt = keyValuePair.ValueInt
                                });
                            }
                            keyValuePairToUpdate.ValueInt = keyValuePair.ValueInt.Value;
                        }
                        else
                        {
                            if (string.CompareOrdinal(keyValuePairToUpdate.ValueString, keyValuePair.ValueString) != 0)
                            {
                                onChange(new ChangeInfo
                                {
                                    ItemAttributeName = keyValuePair.Key,
                                    Type = KindOfChange.Modified,
                                    ParentName = keyValuePairList.DisplayName,
                                    NewValue = keyValuePair.ValueString,
                                    OldValue = keyValuePairToUpdate.ValueString
                                });
                                updatedKeyValuePairs.Add(new ProfileEntry
                                {
                                    Key = keyValuePair.Key,
                                    ValueString = keyValuePair.ValueString
                                });
                                // Only the stored value is shortened; the change record and the
                                // returned entry keep the full incoming string.
                                keyValuePairToUpdate.ValueString = keyValuePair.ValueString.Shorten(256);
                            }

                        }
                    }
                    // SaveChanges returns the number of rows written, so Updated is stamped and
                    // saved a second time only when the first save changed something; a newly
                    // created list counts, so its Updated is set again.
                    if (context.SaveChanges() > 0)
                    {
                        keyValuePairList.Updated = DateTime.UtcNow;
                        context.SaveChanges();
                    }
                }
                return updatedKeyValuePairs.Select(x => x.ToClientModel()).ToList();
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Returns the key names held by the user's named list, or an empty list when that list
        /// does not exist.
        /// </summary>
        public ICollection<string> GetAllKeys(int userId, KeyValuePairListName name)
        {
            Debug.WriteLine("GetKeyValuePairs: " + name);
            try
            {
                var nameStr = name.ToString();

                ClientUserDataList keyValuePairList;
                using (var context = CreateUserProfileContext())
                {
                    // Get the existing key value pairs list
                    keyValuePairList = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr)
                        .Include(x => x.ClientUserDataListEntries)
                        .FirstOrDefault();

                    if (keyValuePairList != null)
                    {
                        return keyValuePairList.ClientUserDataListEntries.Select(x => x.ClientUserDataKey.Name).ToList();
                    }
                }
                return new List<string>();
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }

        /// <summary>
        /// Reads one key's value from the named list using three separate queries rather than
        /// loading the list and its entries.
        /// </summary>
        public ProfileEntry GetKeyValuePair(int userId, KeyValuePairListName name, string key)
        {
            Debug.WriteLine("GetKeyValuePairs: " + name);
            try
            {
                var ret = new List<ProfileEntry>();
                var nameStr = name.ToString();

                using (var context = CreateUserProfileContext())
                {
                    // Change detection is switched off because this method only reads and saves
                    // nothing.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Query for key and list by name, leverage in query
                    var keyId = context.Keys.Where(x => x.Name == key).Select(x => x.ClientUserDataKeyID).FirstOrDefault();
                    var listId = context.KeyValuePairLists.Where(x => x.UserID == userId && x.Name == nameStr).Select(x => x.ClientUserDataListID).FirstOrDefault();

                    var value = context.KeyValuePairs.Where(x => x.ClientUserDataListID == listId && x.UserDataKey == keyId)
                        .Select(entry => new ProfileEntry
                        {
                            Key = key,
                            ValueInt = entry.ValueInt,
                            ValueString = entry.ValueString
                        }).FirstOrDefault();

                    // Null when no entry matches the list and key ids, unlike GetKeyValuePairs,
                    // which fills in a default.
                    return value;
                }
            }
            catch (Exception exception)
            {
                throw HandleException(exception);
            }
        }
    }
}
