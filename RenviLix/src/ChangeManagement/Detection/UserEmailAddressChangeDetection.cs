/*
 * Detects added, changed and removed user e-mail addresses and passes each one to the phonebook
 * manager, the federated identity importer and the user change log. Constructors snapshot every
 * existing address row by entry ID. They also build the removal list from the transport enum's
 * deleted users and deleted address entries, keeping only IDs that have a snapshot. DetectChanges
 * then walks the current rows: unknown IDs go to the new list, and known ones are copied onto
 * their snapshot under a change tracker. Changed, removed and new addresses are then reported in
 * that order, and the pending lists are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.UserSync;
using RenviLix.Transport.Users;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    public class UserEmailAddressChangeDetection
    {
        /// <summary>
        /// Filled only by the constructors and emptied by the first DetectChanges call, so each
        /// removal is reported once per instance.
        /// </summary>
        private List<Transport.TUserEmailAddress> RemovedList;
        /// <summary>
        /// Empty after construction. It collects addresses whose entry ID has no snapshot and is
        /// cleared after they are reported.
        /// </summary>
        private List<Transport.TUserEmailAddress> NewList;
        /// <summary>
        /// Keyed by entry ID. Its values are the snapshots that changedUserEmailAddressConfig
        /// overwrites in place.
        /// </summary>
        private Dictionary<int, Transport.TUserEmailAddress> OriginalsMap;
        private UserChangeLog changeLog;


        public UserEmailAddressChangeDetection(DataSetUser ds, TUserEnum tUserEnum, UserChangeLog changeLog)
        {
            this.changeLog = changeLog;

            // Set capacity to avoid over-allocation in the list/dictionaries.
            OriginalsMap = new Dictionary<int, Transport.TUserEmailAddress>(ds.Users.Count);
            foreach (DataSetUser.UsersRow user in ds.Users)
            {
                // Every user is registered with the change log, including users without any
                // address.
                this.changeLog.AddUserName(user.UserID, user.Name);

                foreach (DataSetUser.UserEmailAddressesRow emailAddress in user.GetUserEmailAddressesRows())
                {
                    // Add throws on a duplicate entry ID, so each address row must have a distinct
                    // ID.
                    OriginalsMap.Add(emailAddress.EntryID, getConfig(emailAddress));
                }
            }

            int count;
            TUserEmailAddressesEnum.TUserEmailAddressesEntry[] deletedEmailAddress;


            RemovedList = new List<Transport.TUserEmailAddress>(tUserEnum.UsersDeletedEntries.Length);
            foreach (TUserEnum.TUserEntry user in tUserEnum.UsersDeletedEntries)
            {
                // For a deleted user, both its remaining address entries and its deleted address
                // entries count as removed. IDs without a snapshot are skipped.
                foreach (TUserEmailAddressesEnum.TUserEmailAddressesEntry emailAddress in user.m_TUserEmailAddressesEnum.UserEmailAddressesEntries)
                {
                    if (OriginalsMap.ContainsKey(emailAddress.m_EntryID))
                    {
                        RemovedList.Add(OriginalsMap[emailAddress.m_EntryID]);
                    }
                }
                count = user.m_TUserEmailAddressesEnum.UserEmailAddressesDeletedEntries.Length;
                deletedEmailAddress = user.m_TUserEmailAddressesEnum.UserEmailAddressesDeletedEntries;
                for (int i = 0; i < count; i++)
                {
                    if (OriginalsMap.ContainsKey(deletedEmailAddress[i].m_EntryID))
                    {
                        RemovedList.Add(OriginalsMap[deletedEmailAddress[i].m_EntryID]);
                    }
                }
            }
            // For users that remain, only their explicitly deleted address entries count as
            // removed.
            foreach (TUserEnum.TUserEntry user in tUserEnum.UsersEntries)
            {
                count = user.m_TUserEmailAddressesEnum.UserEmailAddressesDeletedEntries.Length;
                deletedEmailAddress = user.m_TUserEmailAddressesEnum.UserEmailAddressesDeletedEntries;
                for (int i = 0; i < count; i++)
                {
                    if (OriginalsMap.ContainsKey(deletedEmailAddress[i].m_EntryID))
                    {
                        RemovedList.Add(OriginalsMap[deletedEmailAddress[i].m_EntryID]);
                    }
                }
            }


            NewList = new List<Transport.TUserEmailAddress>();
        }


        public UserEmailAddressChangeDetection(DataSetUser.UsersRow userRow, TUserEnum.TUserEntry entry, UserChangeLog changeLog)
        {
            this.changeLog = changeLog;

            // Only this user's address rows are snapshotted; the braces below only form a scope.
            OriginalsMap = new Dictionary<int, Transport.TUserEmailAddress>(userRow.GetUserEmailAddressesRows().Length);
            {
                this.changeLog.AddUserName(userRow.UserID, userRow.Name);

                foreach (DataSetUser.UserEmailAddressesRow entryRow in userRow.GetUserEmailAddressesRows())
                {
                    OriginalsMap.Add(entryRow.EntryID, getConfig(entryRow));
                }
            }

            int index;

            RemovedList = new List<Transport.TUserEmailAddress>();
            // Removal comes only from the enum's deleted entries; an address row missing later is
            // not treated as removed.
            TUserEmailAddressesEnum.TUserEmailAddressesEntry[] deletedEntries = entry.m_TUserEmailAddressesEnum.UserEmailAddressesDeletedEntries;
            for (index = 0; index < deletedEntries.Length; index++)
            {
                if (OriginalsMap.ContainsKey(deletedEntries[index].m_EntryID))
                {
                    RemovedList.Add(OriginalsMap[deletedEntries[index].m_EntryID]);
                }
            }


            NewList = new List<Transport.TUserEmailAddress>();
        }


        /// <summary>
        /// Example: snapshots exist for entries 5 and 7, and the row holds 7 with a new address
        /// plus 9. Entry 7 is copied onto its snapshot and reported as changed, and 9 is reported
        /// as new. Entry 5 is reported only if the constructor put it on the removal list.
        /// </summary>
        public void DetectChanges(DataSetUser.UsersRow userRow)
        {
            // Check for changes to items in the originals.
            // Use a list to avoid modifying a collection while it is being iterated.
            List<Transport.TUserEmailAddress> ChangeList = new List<Transport.TUserEmailAddress>();

            foreach (DataSetUser.UserEmailAddressesRow entryRow in userRow.GetUserEmailAddressesRows())
            {
                // New entries are not added to OriginalsMap, so a later call on this instance
                // would report them as new again.
                if (!OriginalsMap.ContainsKey(entryRow.EntryID))
                {
                    NewList.Add(getConfig(entryRow));
                }
                else
                {
                    // Detect changes to this TUserEmailAddress
                    if (changedUserEmailAddressConfig(OriginalsMap[entryRow.EntryID], entryRow))
                    {
                        // The stored snapshot, now holding the row's values, is what gets
                        // reported.
                        ChangeList.Add(OriginalsMap[entryRow.EntryID]);
                    }
                }
            }


            // Lookups and deletions pass the current principal's name together with the address's
            // user ID.
            foreach (Transport.TUserEmailAddress emailEntry in ChangeList)
            {
                PhonebookManager.NotifyUserEmailAddressChanged(emailEntry);
                FederatedIdentityImporter.LookUpUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), emailEntry.UserID, emailEntry.Address);
            }
            ChangeList.Clear();

            // Check for removals from dataModel that were in original
            foreach (Transport.TUserEmailAddress entry in RemovedList)
            {
                // Here the removal is logged before notifying; the data-set overload notifies
                // first.
                changeLog.LogUserEmailAddressRemoved(entry);
                PhonebookManager.NotifyUserEmailAddressChanged(entry, IsRemoved: true);
                FederatedIdentityImporter.OnDeleteUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), entry.UserID);
            }
            RemovedList.Clear();

            // Check for any additions to the DataModel
            foreach (Transport.TUserEmailAddress user in NewList)
            {
                changeLog.LogUserEmailAddressAdded(user);
                PhonebookManager.NotifyUserEmailAddressChanged(user, IsNew: true);
                FederatedIdentityImporter.LookUpUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), user.UserID, user.Address);
            }
            // Clearing keeps a repeated call from reporting the same additions twice.
            NewList.Clear();
        }

        /// <summary>
        /// Works like the single-user overload but walks the address rows of every user in the data
        /// set.
        /// </summary>
        public void DetectChanges(DataSetUser ds)
        {
            // Check for changes to items in the originals.
            // Use a list to avoid modifying a collection while it is being iterated.
            List<Transport.TUserEmailAddress> ChangeList = new List<Transport.TUserEmailAddress>();

            foreach (DataSetUser.UsersRow userRow in ds.Users)
            {
                foreach (DataSetUser.UserEmailAddressesRow entryRow in userRow.GetUserEmailAddressesRows())
                {
                    if (!OriginalsMap.ContainsKey(entryRow.EntryID))
                    {
                        NewList.Add(getConfig(entryRow));
                    }
                    else
                    {
                        // Detect changes to this TUserEmailAddress
                        if (changedUserEmailAddressConfig(OriginalsMap[entryRow.EntryID], entryRow))
                        {
                            ChangeList.Add(OriginalsMap[entryRow.EntryID]);
                        }
                    }
                }
            }


            foreach (Transport.TUserEmailAddress emailEntry in ChangeList)
            {
                PhonebookManager.NotifyUserEmailAddressChanged(emailEntry);
                FederatedIdentityImporter.LookUpUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), emailEntry.UserID, emailEntry.Address);
            }
            ChangeList.Clear();

            // Check for removals from dataModel that were in original
            foreach (Transport.TUserEmailAddress entry in RemovedList)
            {
                PhonebookManager.NotifyUserEmailAddressChanged(entry, IsRemoved: true);
                changeLog.LogUserEmailAddressRemoved(entry);
                FederatedIdentityImporter.OnDeleteUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), entry.UserID);
            }
            RemovedList.Clear();

            // Check for any additions to the DataModel
            foreach (Transport.TUserEmailAddress user in NewList)
            {
                PhonebookManager.NotifyUserEmailAddressChanged(user, IsNew: true);
                changeLog.LogUserEmailAddressAdded(user);
                FederatedIdentityImporter.LookUpUserEmailAddress(SWSSecurityManager.GetCurrentPrincipalName(), user.UserID, user.Address);
            }
            NewList.Clear();
        }

        internal static Transport.TUserEmailAddress getConfig(DataSetUser.UserEmailAddressesRow row)
        {
            var tConfig = new Transport.TUserEmailAddress();
            applyUserEmailAddress(tConfig, row);
            return tConfig;
        }

        private static void applyUserEmailAddress(Transport.TUserEmailAddress config, DataSetUser.UserEmailAddressesRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        /// <summary>
        /// The snapshot is changed in place. Only property changes raised while the row is being
        /// applied count, because the tracker is detached right afterwards. Unlike the fax checks,
        /// the log is not cleared first. Its name comes from the address row's parent user row.
        /// </summary>
        internal bool changedUserEmailAddressConfig(Transport.TUserEmailAddress config, DataSetUser.UserEmailAddressesRow row)
        {
            var tracker = new ChangeTracker(false);

            changeLog.CurrentID = config.UserID;
            changeLog.CurrentName = row.UsersRow.Name;
            config.Log = changeLog;

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyUserEmailAddress(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            config.StopLog();

            return tracker.HasBeenChanged;
        }


    }
}
