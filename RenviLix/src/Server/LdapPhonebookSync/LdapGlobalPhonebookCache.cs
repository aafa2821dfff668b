/*
 * Keeps in-memory copies of the phonebook (user, group, editable and external entries) as
 * LdapPhonebookEntry objects and pushes them to an LDAP directory through LdapSynchronizer. A
 * 40-second timer started by the constructor delays setup until the server type can be read. On a
 * non-standby system it then creates the synchronizer and, depending on its credential state,
 * loads everything at once and/or schedules an hourly full reload. Between reloads, the
 * ChangeManagement* methods patch single cache entries and sync or remove only those entries in
 * LDAP. These methods call the synchronizer without a null check, so they expect initialization to
 * have created it (see IsLdapSynchronizerInitialized).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Data;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.DirRestApi.Model;
using IpPbxCDSSharedWCFProxiesLib;
using Newtonsoft.Json;

namespace RenviLix.Server.LdapPhonebookSync
{
    public partial class LdapGlobalPhonebookCache
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.CDS_CSA_CHNG_MGMT, typeof(LdapGlobalPhonebookCache));

        /// <summary>
        /// Created lazily by Instance; the constructor is public, so other instances can still be
        /// made, each with its own init timer.
        /// </summary>
        private static LdapGlobalPhonebookCache _singleton;
        /// <summary>
        /// Hourly full-reload timer; it stays null until initialization finds usable or pending
        /// credentials.
        /// </summary>
        private System.Timers.Timer _reloadDataCache;
        /// <summary>
        /// Init timer; it is unhooked and disabled once the server type has been read, whatever
        /// that type is.
        /// </summary>
        private System.Timers.Timer _initSynchronizer;

        /// <summary>
        /// User entries keyed by UserId; several database rows for one user merge into a single
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<int, LdapPhonebookEntry> _ldapGlobalPhonebookEntryDict = new ConcurrentDictionary<int, LdapPhonebookEntry>();
        /// <summary>
        /// Editable entries keyed by EntryId.
        /// </summary>
        private readonly ConcurrentDictionary<int, LdapPhonebookEntry> _ldapEditablePhonebookEntryDict = new ConcurrentDictionary<int, LdapPhonebookEntry>();
        /// <summary>
        /// Group entries keyed by GroupId, merged the same way as user entries.
        /// </summary>
        private readonly ConcurrentDictionary<int, LdapPhonebookEntry> _ldapGroupPhonebookEntryDict = new ConcurrentDictionary<int, LdapPhonebookEntry>();
        /// <summary>
        /// Not readonly because ReloadExternalPhoneBookEntries swaps in a fresh dictionary and may
        /// swap the old one back.
        /// </summary>
        private ConcurrentDictionary<ExternalUserKey, LdapPhonebookEntry> _ldapExternalPhonebookEntryDict = new ConcurrentDictionary<ExternalUserKey, LdapPhonebookEntry>();
        /// <summary>
        /// Set by LoadExternalPhoneBookEntries and read right afterwards by
        /// ReloadExternalPhoneBookEntries to decide whether to keep the new dictionary.
        /// </summary>
        private bool _externalLoadFailed;

        private LdapSynchronizer _ldapSynchronizer;

        /// <summary>
        /// Read only when the init timer fires. While it is true, that handler returns without
        /// stopping the timer, so the check repeats every 40 seconds.
        /// </summary>
        public static bool Disabled { get; set; } = false;

        public LdapGlobalPhonebookCache()
        {
            ClassTrace.TraceVerbose(nameof(LdapGlobalPhonebookCache), "Initializing.", String.Empty);
            // 40000 ms is 40 seconds; System.Timers.Timer repeats by default, so this handler
            // keeps firing until it is disabled.
            _initSynchronizer = new System.Timers.Timer(40000);
            _initSynchronizer.Elapsed += OnInitLdapSynchronizer;
            _initSynchronizer.Enabled = true;
        }

        private void OnInitLdapSynchronizer(object sender, ElapsedEventArgs e)
        {
            try
            {
                ClassTrace.TraceVerbose(nameof(OnInitLdapSynchronizer), "()", String.Empty);
                if (Disabled)
                {
                    ClassTrace.Trace("Disbaled -> Do not perform Ldap phonebook synchronization.");
                    return;
                }

                // Until the server type can be read, the timer is left running, so initialization
                // is retried on the next tick.
                if (!GetServerType(out var serverType))
                {
                    ClassTrace.TraceWarning("Cannot get server type. Retrying in another 40 seconds.");
                    _initSynchronizer.Start();
                    return;
                }
                
                // abort timer for synchronizer init
                _initSynchronizer.Elapsed -= OnInitLdapSynchronizer;
                _initSynchronizer.Enabled = false;
                
                // A server type of 2 is treated as standby: no synchronizer is created,
                // IsLdapSynchronizerInitialized stays false, and no reload is ever scheduled.
                if (serverType == 2)
                {
                    ClassTrace.Trace("Detected a standby system -> Do not perform Ldap phonebook synchronization.");
                    return;
                }

                ClassTrace.TraceVerbose("Master/Standalone system detected -> Initialize LdapSynchronizer");
                _ldapSynchronizer = new LdapSynchronizer();
                // With validated credentials, the cache is filled and synced right away on this
                // timer thread, then refreshed hourly.
                if (_ldapSynchronizer.AreCredentialsValidated)
                {
                    OnReloadDataCache(this, null);
                    ScheduleReloadDataCache();
                }
                else if (_ldapSynchronizer.IsPasswordSet && _ldapSynchronizer.IsServerUnreachable)
                {
                    ScheduleReloadDataCache();
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceException(ex, true);
            }
        }

        private void ScheduleReloadDataCache()
        {
            // 60 * 60 * 1000 = 3,600,000 ms, one hour; the timer repeats, so OnReloadDataCache
            // runs every hour.
            _reloadDataCache = new System.Timers.Timer(60 * 60 * 1000);
            _reloadDataCache.Elapsed += OnReloadDataCache;
            _reloadDataCache.Enabled = true;
        }

        public static LdapGlobalPhonebookCache Instance
        {
            // Not synchronized, so two threads reading it at the same time can each construct an
            // instance.
            get { return _singleton ?? (_singleton = new LdapGlobalPhonebookCache()); }
        }

        public void UpdateLdapConfiguration()
        {
            // Null-conditional, so this is a no-op before initialization or on a standby system.
            _ldapSynchronizer?.UpdateConfiguration();
        }

        public void ReloadExternalPhoneBookEntries()
        {
            ClassTrace.TraceVerbose("Reloading external phonebook entries...");
            // The old dictionary is kept so it can be restored on failure and compared against
            // afterwards for deletions.
            var oldExternals = _ldapExternalPhonebookEntryDict;
            _ldapExternalPhonebookEntryDict = new ConcurrentDictionary<ExternalUserKey, LdapPhonebookEntry>();
            LoadExternalPhoneBookEntries();
            if (_externalLoadFailed)
            {
                ClassTrace.TraceWarning("Loading external phonebook entries failed. Keeping previous entries.");
                // A failed load would otherwise leave a partial or empty dictionary, and the
                // cleanup below would remove every external entry from LDAP.
                _ldapExternalPhonebookEntryDict = oldExternals;
                return;
            }
            // Stale and renamed entries are removed first; the sync then writes the current set,
            // recreating renamed entries under their new names.
            CleanupDeletedExternalPhonebookEntries(oldExternals);
            // Only the external entries are synced here; the other three dictionaries are synced
            // by PerformLdapSynchronization.
            _ldapSynchronizer.PerformPhonebookSync(_ldapExternalPhonebookEntryDict.Values);
            ClassTrace.TraceVerbose("Reloading external phonebook entries done!");
        }

        private void LoadExternalPhoneBookEntries()
        {
            ClassTrace.TraceVerbose("Loading external phonebook entries...");
            // Reset on every call so a failure from an earlier run does not linger.
            _externalLoadFailed = false;
            try
            {
                // The sort is deferred and runs while StoreExternalPhonebookEntriesToCache
                // enumerates, so sorting errors also land in the catch. The store keeps the first
                // non-empty number per key, so the descending order picks the number that sorts
                // highest: of "200" and "100" for one owner, "200" is stored.
                var allExternalPhonebookEntries = new ExternalPhonebookAdapter().GetExternalNumList()
                    .OrderBy(x => x.OwnerId).ThenByDescending(x => x.TelephoneNumber);

                ClassTrace.TraceVerbose("Loading ordered entries!");
                StoreExternalPhonebookEntriesToCache(allExternalPhonebookEntries);
            }
            catch (Exception ex)
            {
                // Entries stored before the exception stay in the new dictionary, but the caller
                // discards that dictionary when this flag is set.
                _externalLoadFailed = true;
                ClassTrace.TraceException(ex, true);
            }

            ClassTrace.TraceVerbose("Loading external phonebook entries done!");
        }
        
        /// <summary>
        /// Merges rows into the user and group dictionaries. A row with both UserId and GroupId
        /// updates both. Existing entries keep their Name, and numbers are only added, never
        /// removed; callers clear numbers first when they need a rebuild.
        /// </summary>
        private void StoreGlobalPhonebookEntriesToCache(IEnumerable<GlobalPhonebookEntry> globalPhonebookEntries)
        {
            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Store entries.");
            
            foreach (GlobalPhonebookEntry databaseEntry in globalPhonebookEntries)
            {
                LdapPhonebookEntry ldapEntry;
                // Example for user 7, with row A (internal "100", no public number) then row B
                // (internal "101", public "5551"). Row A creates the entry with IpPhone "100". For
                // row B, IpPhone is already set, so "101" goes to OtherIpPhone. TelephoneNumber is
                // still empty, so it becomes "5551".
                if (databaseEntry.UserId != null)
                {
                    ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "This is a user entry. UserId = {0}.", databaseEntry.UserId.Value);
                    if (_ldapGlobalPhonebookEntryDict.TryGetValue(databaseEntry.UserId.Value, out ldapEntry))
                    {
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Entry with UserId = {0} already exists. Execute Modify.", databaseEntry.UserId.Value);
                        if (string.IsNullOrEmpty(ldapEntry.IpPhone))
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "IpPhone number not yet set -> set InternalNumber as IpPhone number = {0}.", databaseEntry.InternalNumber);
                            ldapEntry.IpPhone = databaseEntry.InternalNumber;
                        }
                        else if (ldapEntry.OtherIpPhone.All(x => !x.Equals(databaseEntry.InternalNumber)) && ldapEntry.IpPhone != databaseEntry.InternalNumber)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add InternalNumber as OtherIpPhone number = {0}.", databaseEntry.InternalNumber);
                            ldapEntry.OtherIpPhone.Add(databaseEntry.InternalNumber);
                        }

                        if (string.IsNullOrEmpty(ldapEntry.TelephoneNumber) && databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber as TelephoneNumber = {0}.", databaseEntry.PublicNumber);
                            ldapEntry.TelephoneNumber = databaseEntry.PublicNumber;
                        }
                        else if (databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber to other telephone numbers = {0}.", databaseEntry.PublicNumber);
                            ldapEntry.OtherTelephone.Add(databaseEntry.PublicNumber);
                        }
                    }
                    else
                    {
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Adding user entry with UserId = {0}.", databaseEntry.UserId.Value);
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add Username = {0}.", databaseEntry.Username);
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add InternalNumber = {0}.", databaseEntry.InternalNumber);
                        
                        var newLdapEntry = new LdapPhonebookEntry
                        {
                            Name = databaseEntry.Username,
                            IpPhone = databaseEntry.InternalNumber
                        };

                        if (databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber = {0}.", databaseEntry.PublicNumber);
                            newLdapEntry.TelephoneNumber = databaseEntry.PublicNumber;
                        }
                        _ldapGlobalPhonebookEntryDict.TryAdd(databaseEntry.UserId.Value, newLdapEntry);
                    }
                }

                if (databaseEntry.GroupId != null)
                {
                    ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "This is a group entry. GroupId = {0}.", databaseEntry.GroupId.Value);
                    if (_ldapGroupPhonebookEntryDict.TryGetValue(databaseEntry.GroupId.Value, out ldapEntry))
                    {
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Entry with GroupId = {0} already exists. Execute Modify.", databaseEntry.GroupId.Value);
                        if (string.IsNullOrEmpty(ldapEntry.IpPhone))
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "IpPhone number not yet set -> set InternalNumber as IpPhone number = {0}.", databaseEntry.InternalNumber);
                            ldapEntry.IpPhone = databaseEntry.InternalNumber;
                        }

                        // This is a separate if, not an else-if as in the user branch, but when
                        // IpPhone was just set to this number the second condition is false, so
                        // the result is the same.
                        if (ldapEntry.OtherIpPhone.Any(x => x == databaseEntry.InternalNumber) == false && ldapEntry.IpPhone != databaseEntry.InternalNumber)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add InternalNumber = {0}.", databaseEntry.InternalNumber);
                            ldapEntry.OtherIpPhone.Add(databaseEntry.InternalNumber);
                        }
                        
                        if (string.IsNullOrEmpty(ldapEntry.TelephoneNumber) && databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber as TelephoneNumber = {0}.", databaseEntry.PublicNumber);
                            ldapEntry.TelephoneNumber = databaseEntry.PublicNumber;
                        }
                        else if (databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber = {0}.", databaseEntry.PublicNumber);
                            ldapEntry.OtherTelephone.Add(databaseEntry.PublicNumber);
                        }
                    }
                    else
                    {
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Adding group entry with GroupId = {0}.", databaseEntry.GroupId.Value);
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add GroupName = {0}.", databaseEntry.GroupName);
                        ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add InternalNumber = {0}.", databaseEntry.InternalNumber);

                        var newLdapEntry = new LdapPhonebookEntry
                        {
                            Name = databaseEntry.GroupName,
                            IpPhone = databaseEntry.InternalNumber
                        };

                        if (databaseEntry.PublicNumber != null)
                        {
                            ClassTrace.TraceVerbose(nameof(StoreGlobalPhonebookEntriesToCache), "Add PublicNumber = {0}.", databaseEntry.PublicNumber);
                            newLdapEntry.TelephoneNumber = databaseEntry.PublicNumber;
                        }

                        _ldapGroupPhonebookEntryDict.TryAdd(databaseEntry.GroupId.Value, newLdapEntry);
                    }
                }

            }
        }

        /// <summary>
        /// Each editable entry holds a single number: a repeated EntryId overwrites
        /// TelephoneNumber, so the last row wins, while Name stays as first stored.
        /// </summary>
        private void StoreEditablePhonebookEntriesToCache(IEnumerable<EditablePhonebookEntry> editablePhonebookEntries)
        {
            ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Store entries.");

            foreach (EditablePhonebookEntry databaseEntry in editablePhonebookEntries)
            {
                if (_ldapEditablePhonebookEntryDict.TryGetValue(databaseEntry.EntryId, out LdapPhonebookEntry ldapEntry))
                {
                    ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Entry with EntryId = {0} already exists. Execute Modify.", databaseEntry.EntryId);
                    ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Add Number as TelephoneNumber = {0}.", databaseEntry.Number);
                    ldapEntry.TelephoneNumber = databaseEntry.Number;
                }
                else
                {
                    ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Adding user entry with EntryId = {0}.", databaseEntry.EntryId);
                    ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Add Username = {0}.", databaseEntry.Name);
                    ClassTrace.TraceVerbose(nameof(StoreEditablePhonebookEntriesToCache), "Add TelephoneNumber = {0}.", databaseEntry.Number);

                    var newLdapEntry = new LdapPhonebookEntry
                    {
                        Name = databaseEntry.Name,
                        TelephoneNumber = databaseEntry.Number
                    };

                    _ldapEditablePhonebookEntryDict.TryAdd(databaseEntry.EntryId, newLdapEntry);
                }
            }
        }

        /// <summary>
        /// Merges rows per (ConnectedSite, OwnerId, OwnerType) key; only the first non-empty
        /// TelephoneNumber for a key is kept, and later numbers are ignored.
        /// </summary>
        private void StoreExternalPhonebookEntriesToCache(IEnumerable<ExternalPhonebookEntry> externalPhonebookEntries)
        {
            ClassTrace.TraceVerbose(nameof(StoreExternalPhonebookEntriesToCache), "Store entries.");

            foreach (var databaseEntry in externalPhonebookEntries)
            {
                ClassTrace.TraceVerbose(
                    nameof(StoreExternalPhonebookEntriesToCache),
                    $"This is a user entry. UserId = {databaseEntry.OwnerId}, ConnectedSite = {databaseEntry.ConnectedSite}, OwnerType = {databaseEntry.OwnerType}.");
                
                if (_ldapExternalPhonebookEntryDict.TryGetValue(
                    new ExternalUserKey
                    {
                        ConnectedSite = databaseEntry.ConnectedSite,
                        OwnerId = databaseEntry.OwnerId,
                        OwnerType = databaseEntry.OwnerType
                    }, out var ldapEntry))
                {
                    ClassTrace.TraceVerbose(nameof(StoreExternalPhonebookEntriesToCache), $"Entry with UserId = {databaseEntry.UserId} already exists. Execute Modify.");
                    if (string.IsNullOrEmpty(ldapEntry.TelephoneNumber))
                    {
                        ClassTrace.TraceVerbose(nameof(StoreExternalPhonebookEntriesToCache), $"TelephoneNumber number not yet set -> set external number as TelephoneNumber number = {databaseEntry.TelephoneNumber}.");
                        ldapEntry.TelephoneNumber = databaseEntry.TelephoneNumber;
                    }
                }
                else
                {
                    // A key whose first row has no number creates no entry, so a later row with a
                    // number for the same key can still create it.
                    if (string.IsNullOrEmpty(databaseEntry.TelephoneNumber))
                    {
                        continue;
                    }
                    ClassTrace.TraceVerbose(nameof(StoreExternalPhonebookEntriesToCache),
                        $"Adding user entry with UserId = {databaseEntry.OwnerId}, ConnectedSite ID = {databaseEntry.ConnectedSite}," +
                        $" OwnerType = {databaseEntry.OwnerType}, Name = {databaseEntry.Name}, TelephoneNumber = {databaseEntry.TelephoneNumber}");

                    var newLdapEntry = new LdapPhonebookEntry
                    {
                        Name = databaseEntry.Name,
                        TelephoneNumber = databaseEntry.TelephoneNumber
                    };

                    var key = new ExternalUserKey
                    {
                        ConnectedSite = databaseEntry.ConnectedSite,
                        OwnerId = databaseEntry.OwnerId,
                        OwnerType = databaseEntry.OwnerType
                    };

                    _ldapExternalPhonebookEntryDict.TryAdd(key, newLdapEntry);
                }
            }

        }

        /// <summary>
        /// Pushes every cached entry in a fixed order: users, editable, groups, then externals.
        /// </summary>
        public void PerformLdapSynchronization()
        {
            ClassTrace.TraceVerbose(nameof(PerformLdapSynchronization), "Perform sync.", String.Empty);
            _ldapSynchronizer.PerformPhonebookSync(_ldapGlobalPhonebookEntryDict.Values);
            _ldapSynchronizer.PerformPhonebookSync(_ldapEditablePhonebookEntryDict.Values);
            _ldapSynchronizer.PerformPhonebookSync(_ldapGroupPhonebookEntryDict.Values);
            _ldapSynchronizer.PerformPhonebookSync(_ldapExternalPhonebookEntryDict.Values);
            ClassTrace.TraceVerbose(nameof(PerformLdapSynchronization), "Perform sync done.", String.Empty);
        }

        public bool IsLdapSynchronizerInitialized()
        {
            return (_ldapSynchronizer != null);
        }

        /// <summary>
        /// Handles only deletions and renames. A created user is not added here; it enters the
        /// cache when its numbers change or on the next full reload.
        /// </summary>
        public void ChangeManagementUserStaticChanged(int userId, TUserStatic config, bool deleted, bool created)
        {
            ClassTrace.TraceVerbose(nameof(ChangeManagementUserStaticChanged), "(UserId = {0}, Deleted = {1}, Created = {2})", userId, deleted, created);

            if (deleted)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementUserStaticChanged), "User was deleted.");
                if (_ldapGlobalPhonebookEntryDict.TryRemove(userId, out LdapPhonebookEntry entry))
                {
                    ClassTrace.TraceVerbose(nameof(ChangeManagementUserStaticChanged), "Perform Ldap Removal...");
                    // LDAP entries are removed by name, so the cached Name is what identifies the
                    // directory entry.
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(entry.Name, false);
                }
                return;
            }

            if (!created)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementUserStaticChanged), "User was modified.");
                if (_ldapGlobalPhonebookEntryDict.TryGetValue(userId, out LdapPhonebookEntry entry))
                {
                    if (entry.Name.Equals(config.Name)) return;
                    
                    ClassTrace.TraceVerbose(nameof(ChangeManagementUserStaticChanged), "Username changed.");
                    // The old-name entry must be removed before Name is overwritten; after that,
                    // nothing would remember the name of the directory entry to delete.
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(entry.Name, false);
                    entry.Name = config.Name;
                    _ldapSynchronizer.PerformPhonebookSync(entry);
                }
            }
            
        }

        /// <summary>
        /// Resolves the internal number and routes to the user or group handler. When both a UserID
        /// and a GroupID are positive, the user wins. A missing number, or ids that are null or 0,
        /// do nothing.
        /// </summary>
        public void ChangeManagementPublicNumberChanged(int internalNumberId)
        {
            var internalNumber = new InternalNumberDataAdapter().GetInternalNumber(internalNumberId);
            if (internalNumber == null)
            {
                return;
            }

            if (internalNumber.UserID != null 
                && internalNumber.UserID > 0)
            {
                ChangeManagementInternalNumberChanged(internalNumber.UserID.Value);
            }
            else if (internalNumber.GroupID != null 
                     && internalNumber.GroupID > 0)
            {
                ChangeManagementGroupNumberChanged(internalNumber.GroupID.Value);
            }
        }

        public void ChangeManagementInternalNumberChanged(int userId)
        {
            ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), $"Id = {userId}");
            // Reloads all rows for this user, so the entry can be rebuilt instead of patched.
            var globalPhonebookEntries = new GlobalPhonebookAdapter().GetGlobalPhonebookEntriesByUserId(userId);

            ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), $"globalPhonebookEntries {globalPhonebookEntries.Count}");

            // No rows left means the user has no numbers in the phonebook, so the entry is dropped
            // from both the cache and LDAP.
            if (globalPhonebookEntries.Any() == false)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), $"No remaining global phonebook entries for user with id {userId} -> remove from phonebook cache and ldap directory");
                if (_ldapGlobalPhonebookEntryDict.TryRemove(userId, out LdapPhonebookEntry ldapEntry))
                {
                    ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Perform Ldap Removal...");
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(ldapEntry.Name, false);
                }
                return;
            }

            if (_ldapGlobalPhonebookEntryDict.TryGetValue(userId, out LdapPhonebookEntry ldapNumberChangedEntry))
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Clear all numbers of cached phonebook entry...");
                // Clearing is needed because the store step only adds numbers; without it, removed
                // numbers would stay on the entry.
                ldapNumberChangedEntry.ClearNumbers();
            }

            // Also creates the entry if the user was not cached yet. Rows that carry a GroupId
            // update the group dictionary too, but only the user entry is synced below.
            StoreGlobalPhonebookEntriesToCache(globalPhonebookEntries);

            if (_ldapGlobalPhonebookEntryDict.TryGetValue(userId, out ldapNumberChangedEntry))
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Synchronize phonebook entry with user id {0} to Ldap directory...", userId);
                _ldapSynchronizer.PerformPhonebookSync(ldapNumberChangedEntry);
            }
        }

        public void ChangeManagementGroupNumberChanged(int groupId)
        {
            ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), $"GroupId = {groupId}");
            // Mirrors ChangeManagementInternalNumberChanged for the group dictionary.
            var globalPhonebookEntries = new GlobalPhonebookAdapter().GetGlobalPhonebookEntriesByGroupId(groupId);

            ClassTrace.TraceVerbose(nameof(ChangeManagementGroupNumberChanged), $"globalPhonebookEntries {globalPhonebookEntries.Count}");
            
            if (globalPhonebookEntries.Any() == false)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementGroupNumberChanged), $"No remaining global phonebook entries for group with id {groupId} -> remove from phonebook cache and ldap directory");
                if (_ldapGroupPhonebookEntryDict.TryRemove(groupId, out LdapPhonebookEntry ldapEntry))
                {
                    ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Perform Ldap Removal...");
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(ldapEntry.Name, false);
                }
                return;
            }

            if (_ldapGroupPhonebookEntryDict.TryGetValue(groupId, out LdapPhonebookEntry ldapNumberChangedEntry))
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Clear all numbers of cached phonebook entry...");
                ldapNumberChangedEntry.ClearNumbers();
            }

            StoreGlobalPhonebookEntriesToCache(globalPhonebookEntries);

            if (_ldapGroupPhonebookEntryDict.TryGetValue(groupId, out ldapNumberChangedEntry))
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementInternalNumberChanged), "Synchronize phonebook entry with group id {0} to Ldap directory...", groupId);
                _ldapSynchronizer.PerformPhonebookSync(ldapNumberChangedEntry);
            }
        }

        /// <summary>
        /// As with users, only deletions and renames are handled; a created group appears after a
        /// number change or a full reload.
        /// </summary>
        public void ChangeManagementGroupChanged(int groupId, TGroup config, bool deleted, bool created)
        {
              ClassTrace.TraceVerbose(nameof(ChangeManagementGroupChanged), "(GroupId = {0}, Deleted = {1}, Created = {2})", groupId, deleted, created);

            if (deleted)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementGroupChanged), "Group was deleted.");
                if (_ldapGroupPhonebookEntryDict.TryRemove(groupId, out LdapPhonebookEntry entry))
                {
                    ClassTrace.TraceVerbose(nameof(ChangeManagementGroupChanged), "Perform Ldap Removal...");
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(entry.Name, false);
                }
            }

            // After a deletion this condition is false, so the deleted path ends here even without
            // a return.
            if (!deleted && !created)
            {
                ClassTrace.TraceVerbose(nameof(ChangeManagementGroupChanged), "Group was modified.");
                if (_ldapGroupPhonebookEntryDict.TryGetValue(groupId, out LdapPhonebookEntry entry))
                {
                    if (entry.Name.Equals(config.Name)) return;
                    
                    ClassTrace.TraceVerbose(nameof(ChangeManagementGroupChanged), "Group name changed.");
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(entry.Name, false);
                    entry.Name = config.Name;
                    _ldapSynchronizer.PerformPhonebookSync(entry);
                }
            }
            
        }

        /// <summary>
        /// Handles create, modify and delete the same way: drop the cached and LDAP entry under its
        /// old name, then re-add it from the database if the entry still exists.
        /// </summary>
        public void ChangeManagementEditablePhonebookEntryChanged(int entryId, DataModification dataModification)
        {
            ClassTrace.TraceVerbose(nameof(ChangeManagementEditablePhonebookEntryChanged),
                "(entryId = {0})", entryId);
            
            var editablePhonebookEntry = new GlobalPhonebookAdapter().GetEditablePhonebookEntriesByEntryId(entryId).FirstOrDefault();
            
            // For a newly created entry nothing is cached yet, so the removal fails and only a
            // warning is written.
            if (_ldapEditablePhonebookEntryDict.TryRemove(entryId, out LdapPhonebookEntry entry))
            {
                ClassTrace.TraceVerbose("Perform Ldap Removal...");
                _ldapSynchronizer.RemoveLdapPhonebookEntry(entry.Name, false);
            }
            else
            {
                ClassTrace.TraceWarning("Removal failed...");
            }

            // A null result means the entry was deleted, so after the removal above nothing is
            // re-added.
            if (editablePhonebookEntry != null)
            {
                StoreEditablePhonebookEntriesToCache(new[] {editablePhonebookEntry});

                if (_ldapEditablePhonebookEntryDict.TryGetValue(entryId, out LdapPhonebookEntry ldapEntry))
                {
                    ClassTrace.TraceVerbose(nameof(ChangeManagementEditablePhonebookEntryChanged), "Synchronize editable phonebook entry with id {0} to Ldap directory...", entryId);
                    _ldapSynchronizer.PerformPhonebookSync(ldapEntry);
                }
            }
        }
        
        /// <summary>
        /// The internal dictionaries are cleared and refilled before syncing, which drops state
        /// from earlier incremental changes. An exception in any step is logged, and the remaining
        /// steps, including the external reload, are skipped.
        /// </summary>
        private void OnReloadDataCache(Object source, ElapsedEventArgs e)
        {
            try
            {
                ClassTrace.TraceVerbose(nameof(OnReloadDataCache), "Reloading data cache.", String.Empty);
                _ldapGlobalPhonebookEntryDict.Clear();
                _ldapEditablePhonebookEntryDict.Clear();
                _ldapGroupPhonebookEntryDict.Clear();
                LoadDataCache();
                PerformLdapSynchronization();

                // Runs last, using its own swap-and-restore instead of the Clear above, so
                // external entries survive a failed load.
                ReloadExternalPhoneBookEntries();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceException(ex, true);
            }
        }

        /// <summary>
        /// An old entry is removed from LDAP when its key is gone from the new dictionary or its
        /// name changed, because LDAP removal goes by name.
        /// </summary>
        private void CleanupDeletedExternalPhonebookEntries(ConcurrentDictionary<ExternalUserKey, LdapPhonebookEntry> oldExternals)
        {
            ClassTrace.TraceVerbose(nameof(CleanupDeletedExternalPhonebookEntries), "Cleaning up old external LDAP entries.", String.Empty);
            
            if (oldExternals == null)
            {
                return;
            }
            foreach (var oldExternal in oldExternals)
            {
                if (!_ldapExternalPhonebookEntryDict.TryGetValue(oldExternal.Key, out var current) 
                    || oldExternal.Value.Name != current.Name)
                {
                    _ldapSynchronizer.RemoveLdapPhonebookEntry(oldExternal.Value.Name, true);
                }

            }
            
        }

    }
}
