/*
 * Keeps one shared instance of the public phonebook, user presence and rich presence, all guarded
 * by one ReaderWriterLockSlim, and serves them to clients in full or as deltas. Readers take the
 * upgradeable lock, upgrade to the write lock to call ReloadPublicPhonebook when the entry list is
 * empty or the dirty flag is set, and then select entries whose timestamp is newer than the
 * caller's. A single Interlocked counter stamps every change, and its latest value goes back to
 * clients for their next call. Setters take the write lock, update the status maps, stamp the
 * entry and hand it to the notification queues. Status delivery is filtered through
 * SigRelAuthManager, and web queries add paging, SQL-LIKE-style matching and a presence overlay.
 */
using IpPbx.Web.Controller;
using IpPbx.Web.Controller.Controller;
using IpPbx.Web.Model;
using PresenceStatus = IpPbxCDSSharedServiceLib.CDS.PhonebookStatus;
using IpPbxCDSLib.CDSApi;
using IpPbxCDSSharedLib.PhonbookData;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxSrvRCW;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.FMUtils;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.UserPhoneBook;
using RenviLix.WebSockets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TPBXPhoneBookEnum = RenviLix.Transport.UserPhoneBook.TPBXPhoneBookEnum;

// Warning !!!!!
// Warning !!!!!    PLEASE LOCK THE CORRECT LOCK !!!    OTHERWISE THE PBX WILL SOON HANG !!!
// Warning !!!!!

namespace RenviLix.Server.PhonebookManager
{
    public partial class PhonebookManager
    {
        /// <summary>
        /// Trace source shared by every method here; each call passes the calling method's name as
        /// its first argument.
        /// </summary>
        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.PhonebookManager, typeof(PhonebookManager));

        #region class members
        /// <summary>
        /// Created when the type is initialised; every static entry point works on this one
        /// instance's lists, maps and lock.
        /// </summary>
        private static PhonebookManager ms_Singleton = new PhonebookManager();

        /// <summary>
        /// Reference ID counter; it starts at 0, so the first ID NextRefID hands out is 1.
        /// </summary>
        private static long ms_LastRefEntryID = 0;
        /// <summary>
        /// Shared logical clock for change detection. Each changed entry gets a fresh value, and
        /// clients send back the last value they received so that only entries with a higher stamp
        /// are returned to them.
        /// </summary>
        private static long ms_lTimestamp = 0;

        /// <summary>
        /// Guards the entry list, the deleted-ID map, both status maps and the web lists.
        /// ReaderWriterLockSlim admits only one thread in upgradeable mode at a time, so the reload
        /// check below is serialised while plain readers still run.
        /// </summary>
        private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Cached web view without hidden entries; GetWebPhonebook and GetWebPhonebookEntry read it
        /// under the lock.
        /// </summary>
        private readonly List<WebPhonebookEntry> webPhonebookEntries = new List<WebPhonebookEntry>();
        /// <summary>
        /// Cached web view that also holds hidden entries; GetWebPhonebook uses it only when
        /// includeHidden is true.
        /// </summary>
        private readonly List<WebPhonebookEntry> webPhonebookEntriesIncludeHidden = new List<WebPhonebookEntry>();

        /// <summary>
        /// All public phonebook data entries. A Count of zero triggers a reload, the delta queries
        /// walk its Values, and entries are looked up by entity ID and removed by reference ID.
        /// </summary>
        private PhonebookEntryListEx m_EntryListEx;
        /// <summary>
        /// Maps a timestamp to the reference IDs deleted at that time. SortedList keeps the keys
        /// ascending, which lets readers walk backwards from the newest key and stop early.
        /// </summary>
        private SortedList<long, List<long>> m_dDeletedRefIDMap;
        /// <summary>
        /// Current presence per user, keyed by qualified entity ID; SetPhonebookStatus adds a new
        /// entry or changes an existing one in place.
        /// </summary>
        private Dictionary<QualilifiedEntityID, TPBXPhonebookStatusEntry2> m_dStatusEntityMap;
        /// <summary>
        /// Rich presence per user (away text, forwarding, busy states), maintained the same way by
        /// the rich SetPhonebookStatus overload.
        /// </summary>
        private Dictionary<QualilifiedEntityID, TPBXPhonebookRichStatusEntry> m_dRichStatusEntityMap;
        private SigRelAuthManager m_cSigRelAuthManager;
        /// <summary>
        /// Written by SetDirty without taking rwLock; readers test it under the upgradeable lock
        /// and clear it after a reload.
        /// </summary>
        private bool m_bDirty = false;
        #endregion

        #region constructor/destructor
        /// <summary>
        /// Private!!!! constructor
        /// </summary>
        private PhonebookManager()
        {
            // The capacities are initial sizes only; the collections grow as needed.
            this.m_EntryListEx = new PhonebookEntryListEx(200);
            this.m_dDeletedRefIDMap = new SortedList<long, List<long>>(50);
            this.m_cSigRelAuthManager = new SigRelAuthManager();
            this.m_dStatusEntityMap = new Dictionary<QualilifiedEntityID, TPBXPhonebookStatusEntry2>(200);
            this.m_dRichStatusEntityMap = new Dictionary<QualilifiedEntityID, TPBXPhonebookRichStatusEntry>(200);
        }
        #endregion

        #region Normalerweise private aber fuer Public Watcher auch public!!!!!

        internal static long NextRefID()
        {
            // Interlocked makes each returned ID unique across threads without holding rwLock.
            return Interlocked.Increment(ref ms_LastRefEntryID);
        }

        internal static long NextTimestamp()
        {
            // Lock-free increment, so callers may draw a timestamp either inside or outside
            // rwLock; the values are strictly increasing in the order the increments happen.
            return Interlocked.Increment(ref ms_lTimestamp);
        }

        #endregion

        /// <summary>
        /// Que
        ///     Liefert statisch eine Liste der Oeffentlichen Telefonbucheintraege
        /// </summary>
        /// <param name="bForceReload"></param>
        /// <param name="lClientTimeStamp"></param>
        /// <param name="lTimestamp"></param>
        /// <param name="editableEntries"></param>
        /// <param name="internalNumbers"></param>
        /// <param name="publicNumbers"></param>
        /// <param name="externalNumbers"></param>
        /// <param name="groups"></param>
        /// <param name="users"></param>
        /// <param name="sites"></param>
        /// <param name="userEmailAddresses"></param>
        /// <param name="aDeletedRefIDs"></param>
        public static void GetPublicPhonebook(bool bForceReload, long lClientTimeStamp, out long lTimestamp,
            List<TPBXEditablePhonebookEntryData> editableEntries,
            List<TPBXPhonebookInternalNumberData> internalNumbers,
            List<TPBXPhonebookPublicNumberData> publicNumbers,
            List<TPBXPhonebookExternalNumberData> externalNumbers,
            List<TPBXPhonebookGroupData> groups,
            List<TPBXPhonebookUserData> users,
            List<TPBXPhonebookSiteData> sites,
            List<TPBXPhonebookUserEmailAddressData> userEmailAddresses,
            out long[] aDeletedRefIDs)
        {
            // Fills the caller's typed lists with every entry changed after lClientTimeStamp and
            // returns the reference IDs deleted since then. lTimestamp receives a value to pass
            // back next time. Passing 0 returns every entry, because stamps start at 1.
            ClassTrace.TraceInfo("GetPublicPhonebook", "{0}", bForceReload);

            // Upgradeable mode is needed because the reload below must be able to move up to the
            // write lock without releasing the lock first.
            ms_Singleton.rwLock.EnterUpgradeableReadLock();
            try
            {
                // The non-short-circuit | evaluates all three conditions; any one of an empty
                // list, a forced reload or a dirty flag leads to the write lock.
                if (ms_Singleton.m_EntryListEx.Count == 0 | bForceReload | ms_Singleton.m_bDirty)
                {
                    // Upgrading waits until all plain readers have left, so no reader sees a
                    // half-reloaded list.
                    ms_Singleton.rwLock.EnterWriteLock();
                    try
                    {
                        // Tests the condition again inside the write lock before reloading.
                        if (ms_Singleton.m_EntryListEx.Count == 0 | bForceReload | ms_Singleton.m_bDirty)
                        {
                            ms_Singleton.ReloadPublicPhonebook();
                        }
                        // If ReloadPublicPhonebook throws, this line is skipped and the flag stays
                        // set, so the next caller tries again.
                        ms_Singleton.m_bDirty = false;
                    }
                    finally
                    {
                        ms_Singleton.rwLock.ExitWriteLock();
                    }
                }

                // Assigns the out value early; it is replaced by a second NextTimestamp drawn
                // after the deleted IDs are gathered, and the counter still advances twice per
                // call.
                lTimestamp = NextTimestamp();

                // Jetzt alle aufsuchen, welche als aelter identifiziert werden.
                int entryCount = 0;
                // Each newer entry goes into the list that matches its runtime type. entryCount is
                // raised before the type test, so an entry of any other type is counted in the
                // trace but added to no list.
                foreach (TPBXPhonebookDataEntryBase entry in ms_Singleton.m_EntryListEx.Values)
                {
                    // The test is strict: with a client stamp of 5, an entry stamped 5 is skipped
                    // and one stamped 6 is returned.
                    if (lClientTimeStamp < entry.m_lTimeStamp)
                    {
                        entryCount++;
                        if (entry is TPBXEditablePhonebookEntryData)
                        {
                            editableEntries.Add((TPBXEditablePhonebookEntryData)entry);
                        }
                        else if (entry is TPBXPhonebookInternalNumberData)
                        {
                            internalNumbers.Add((TPBXPhonebookInternalNumberData)entry);
                        }
                        else if (entry is TPBXPhonebookPublicNumberData)
                        {
                            publicNumbers.Add((TPBXPhonebookPublicNumberData)entry);
                        }
                        else if (entry is TPBXPhonebookExternalNumberData)
                        {
                            externalNumbers.Add((TPBXPhonebookExternalNumberData)entry);
                        }
                        else if (entry is TPBXPhonebookGroupData)
                        {
                            groups.Add((TPBXPhonebookGroupData)entry);
                        }
                        else if (entry is TPBXPhonebookUserData)
                        {
                            users.Add((TPBXPhonebookUserData)entry);
                        }
                        else if (entry is TPBXPhonebookSiteData)
                        {
                            sites.Add((TPBXPhonebookSiteData)entry);
                        }
                        else if (entry is TPBXPhonebookUserEmailAddressData)
                        {
                            userEmailAddresses.Add((TPBXPhonebookUserEmailAddressData)entry);
                        }
                    }
                }

                ClassTrace.TraceInfo("GetPublicPhonebook", "Returns {0} entries, {1} timestamp", entryCount, lTimestamp);

                // Walks the sorted keys from the newest down and stops at the first key not above
                // the client stamp. With keys 3, 7 and 9 and a client stamp of 7, only the IDs
                // under 9 are taken.
                List<long> dl = new List<long>(100);
                for (int i = ms_Singleton.m_dDeletedRefIDMap.Count; i > 0; i--)
                {
                    if (ms_Singleton.m_dDeletedRefIDMap.Keys[i - 1] <= lClientTimeStamp) break;
                    dl.AddRange(ms_Singleton.m_dDeletedRefIDMap[ms_Singleton.m_dDeletedRefIDMap.Keys[i - 1]]);
                }

                // The IDs come out newest timestamp first, in the order of the backward walk.
                aDeletedRefIDs = dl.ToArray();

                // Den Clienttimestamp fuer den naechsten Call generieren...
                lTimestamp = NextTimestamp();
            }
            finally
            {
                // Released only after all reads of the shared collections are done, so no writer
                // can change them while the lists are filled.
                ms_Singleton.rwLock.ExitUpgradeableReadLock();
            }
        }

        public static void GetPublicPhonebook(bool bForceReload, long lClientTimeStamp, out long lTimestamp,
            List<PhonebookEntry> editableEntries,
            out long[] aDeletedRefIDs, bool filterHidden)
        {
            // Same delta protocol as the typed overload, but it returns only editable entries,
            // converted into PhonebookEntry objects. With filterHidden set, entries flagged
            // m_bHide are left out.
            ClassTrace.TraceInfo("GetPublicPhonebook", "{0}", bForceReload);

            // Same upgradeable-read-then-write reload pattern as the typed overload above.
            ms_Singleton.rwLock.EnterUpgradeableReadLock();
            try
            {
                if (ms_Singleton.m_EntryListEx.Count == 0 | bForceReload | ms_Singleton.m_bDirty)
                {
                    ms_Singleton.rwLock.EnterWriteLock();
                    try
                    {
                        if (ms_Singleton.m_EntryListEx.Count == 0 | bForceReload | ms_Singleton.m_bDirty)
                        {
                            // Runs under the write lock, so no reader sees the entry list while it
                            // is being rebuilt.
                            ms_Singleton.ReloadPublicPhonebook();
                        }
                        // Cleared even when the inner test was false; if the reload throws, it
                        // stays set for the next caller.
                        ms_Singleton.m_bDirty = false;
                    }
                    finally
                    {
                        ms_Singleton.rwLock.ExitWriteLock();
                    }
                }

                // Replaced at the end of the method by a second timestamp; both draws advance the
                // counter.
                lTimestamp = NextTimestamp();

                // Jetzt alle aufsuchen, welche als aelter identifiziert werden.
                int entryCount = 0;
                foreach (TPBXPhonebookDataEntryBase entry in ms_Singleton.m_EntryListEx.Values)
                {
                    // Strict comparison: entries stamped exactly at the client's timestamp were
                    // already delivered to that client.
                    if (lClientTimeStamp < entry.m_lTimeStamp)
                    {
                        // Entries of every other type are skipped without being counted. When
                        // filterHidden is false, hidden editable entries are returned with Hide
                        // set to true.
                        if (entry is TPBXEditablePhonebookEntryData)
                        {
                            TPBXEditablePhonebookEntryData editableEntry = (TPBXEditablePhonebookEntryData)entry;

                            // we only want visible entries
                            if (!editableEntry.m_bHide || !filterHidden)
                            {
                                // Counts only entries actually added, so the traced total equals
                                // the number returned.
                                entryCount++;
                                // The PhonebookEntry objects are new, so the caller receives no
                                // reference to the cached data entries.
                                editableEntries.Add(new PhonebookEntry
                                {
                                    DialNumber = editableEntry.m_strDialNumber,
                                    DisplayNumber = editableEntry.m_strNumber,
                                    Name = editableEntry.m_strName,
                                    Description = editableEntry.m_strDescription,
                                    EntryReference = editableEntry.m_lRefID,
                                    PhonebookId = editableEntry.m_EntityID.m_iEntityID,
                                    SiteId = editableEntry.m_EntityID.iSiteID,
                                    Hide = editableEntry.m_bHide
                                });
                            }
                        }
                    }
                }

                // Traced before the deleted IDs are collected, so the count excludes deletions.
                ClassTrace.TraceInfo("GetPublicPhonebook", "Returns {0} entries, {1} timestamp", entryCount, lTimestamp);

                List<long> dl = new List<long>(100);
                // Deleted IDs are reported no matter what filterHidden says, because the map holds
                // only reference IDs. The walk stops at the newest key not above the client stamp.
                for (int i = ms_Singleton.m_dDeletedRefIDMap.Count; i > 0; i--)
                {
                    if (ms_Singleton.m_dDeletedRefIDMap.Keys[i - 1] <= lClientTimeStamp) break;
                    dl.AddRange(ms_Singleton.m_dDeletedRefIDMap[ms_Singleton.m_dDeletedRefIDMap.Keys[i - 1]]);
                }

                // The array lists the newest deletions first.
                aDeletedRefIDs = dl.ToArray();

                // Den Clienttimestamp fuer den naechsten Call generieren...
                lTimestamp = NextTimestamp();
            }
            finally
            {
                // Released after all shared collections have been read, including the deleted-ID
                // map.
                ms_Singleton.rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Gibt den aktuellen Status einer Person zurueck
        /// </summary>
        /// <param name="receiverId"></param>
        /// <param name="senderId"></param>
        /// <param name="bOnlyAuthorizedStatusInformation"></param>
        /// <returns></returns>
        internal TPBXPhonebookStatusEntry2 GetStatusEntry(QualilifiedEntityID receiverId, QualilifiedEntityID senderId, bool bOnlyAuthorizedStatusInformation)
        {
            // Takes no lock itself; the callers shown hold rwLock. Returns null when the sender
            // has no status, or when authorisation is required and the receiver may not see the
            // sender. The authorisation check runs only when an entry exists.
            if (m_dStatusEntityMap.TryGetValue(senderId, out TPBXPhonebookStatusEntry2 entry))
            {
                // Je nachdem, ob man befugt ist, muss der Status gefiltert werden
                // Aber nur, wenn nicht gerade beim SLS
                if (bOnlyAuthorizedStatusInformation && !IsUserAAllowedToReceivePhonebookStatusFromUserB(receiverId, senderId))
                {
                    // Denied receivers get null rather than a filtered entry; the web callers then
                    // show Unavailable.
                    return null;
                }
            }
            // When TryGetValue fails, entry holds its default null, so unknown senders also return
            // null.
            return entry;
        }

        internal TPBXPhonebookRichStatusEntry GetRichStatusEntry(QualilifiedEntityID receiverId, QualilifiedEntityID senderId, bool bOnlyAuthorizedStatusInformation)
        {
            // Same rules as GetStatusEntry, applied to the rich status map; it also relies on the
            // caller holding rwLock.
            if (m_dRichStatusEntityMap.TryGetValue(senderId, out TPBXPhonebookRichStatusEntry richEntry))
            {
                // Je nachdem, ob man befugt ist, muss der Status gefiltert werden
                // Aber nur, wenn nicht gerade beim SLS
                if (bOnlyAuthorizedStatusInformation && !IsUserAAllowedToReceivePhonebookStatusFromUserB(receiverId, senderId))
                {
                    // A denied receiver gets no rich data at all, and the web callers then clear
                    // the rich fields.
                    return null;
                }
            }
            // When TryGetValue fails, richEntry is null, so unknown senders also return null.
            return richEntry;
        }

        /// <summary>
        /// Gibt die Liste der Status-Bitbuckets wieder
        /// </summary>
        /// <param name="lClientTimeStamp"></param>
        /// <param name="iReceiverSiteID"></param>
        /// <param name="iReceiverUserID"></param>
        /// <param name="bOnlyAuthorizedStatusInformation"></param>
        /// <returns></returns>
        public static List<TPBXPhonebookStatusEntry2> GetStatusEntriesEx(long lClientTimeStamp, int iReceiverSiteID, int iReceiverUserID,
            bool bOnlyAuthorizedStatusInformation)
        {
            // Copies the status entries under a short read lock and filters the copy after the
            // lock is released. The copy is a new list, but its elements are the map's own entry
            // objects.
            ClassTrace.TraceInfo("GetStatusEntriesEx", "{0},{1},{2}, {3}", lClientTimeStamp, iReceiverSiteID,
                iReceiverUserID, bOnlyAuthorizedStatusInformation);

            ms_Singleton.rwLock.EnterReadLock();
            List<TPBXPhonebookStatusEntry2> lst;
            try
            {
                // Copying the values lets the filtering below run outside rwLock without
                // enumerating the dictionary while a writer adds to it.
                lst = new List<TPBXPhonebookStatusEntry2>(ms_Singleton.m_dStatusEntityMap.Values);
            }
            finally
            {
                ms_Singleton.rwLock.ExitReadLock();
            }

            // Reports the size of the snapshot, not the number of entries that will be returned.
            ClassTrace.TraceVerbose("GetStatusEntries", "There are currently {0} status entries.", lst.Count);

            // Holds the result; 100 is only the starting capacity.
            List<TPBXPhonebookStatusEntry2> dl = new List<TPBXPhonebookStatusEntry2>(100);
            // Die UserStati sind auf jeden Fall ordinar sortiert... dh wir muessen auf jeden Fall alle
            // Eintraege durchsuchen...
            foreach (TPBXPhonebookStatusEntry2 entity in lst)
            {
                // Only entries stamped after the client's timestamp are considered; the map is in
                // no order, so every entry is checked.
                if (lClientTimeStamp < entity.m_lTimeStamp)
                {
                    // Zuerst pruefen, ob der Typ fuer die Uebertragung zugelassen ist
                    if (!bOnlyAuthorizedStatusInformation ||
                        IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID))
                    {
                        // The receiver's site ID is not part of this trace line.
                        ClassTrace.TraceVerbose("GetStatusEntries", "Returning {0},{1},{2},{3}", iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID, entity.m_eStatus);
                        // An authorised receiver gets the shared map entry itself, not a copy.
                        dl.Add(entity);
                    }
                    else
                    {
                        // A receiver without permission still gets an entry for each changed user,
                        // but a new one carrying Unavailable, so the user shows as unavailable
                        // instead of disappearing.
                        dl.Add(new TPBXPhonebookStatusEntry2(entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID, PhonebookStatus.Unavailable));
                    }
                }
            }

            ClassTrace.TraceInfo("GetStatusEntries", "Returning {0} entries", dl.Count);

            // The list may be empty but is never null.
            return dl;
        }

        /// <summary>
        /// Same filtering as GetStatusEntriesEx without taking rwLock; the caller must already hold
        /// it, as GetEmployeePresenceList does with its upgradeable lock.
        /// </summary>
        private static List<TPBXPhonebookStatusEntry2> GetStatusEntriesExNoLock(long lClientTimeStamp, int iReceiverSiteID, int iReceiverUserID,
            bool bOnlyAuthorizedStatusInformation)
        {
            ClassTrace.TraceInfo("GetStatusEntriesEx", "{0},{1},{2}, {3}", lClientTimeStamp, iReceiverSiteID,
                iReceiverUserID, bOnlyAuthorizedStatusInformation);

            // The copy is made under the caller's lock, which keeps this enumeration of the
            // dictionary safe from concurrent writers.
            List<TPBXPhonebookStatusEntry2> lst = new List<TPBXPhonebookStatusEntry2>(ms_Singleton.m_dStatusEntityMap.Values);
            
            ClassTrace.TraceVerbose("GetStatusEntries", "There are currently {0} status entries.", lst.Count);

            // The filtering is the same as in GetStatusEntriesEx, case by case.
            List<TPBXPhonebookStatusEntry2> dl = new List<TPBXPhonebookStatusEntry2>(100);
            // Die UserStati sind auf jeden Fall ordinar sortiert... dh wir muessen auf jeden Fall alle
            // Eintraege durchsuchen...
            foreach (TPBXPhonebookStatusEntry2 entity in lst)
            {
                // Strict comparison: entries stamped exactly at the client stamp are not returned.
                if (lClientTimeStamp < entity.m_lTimeStamp)
                {
                    // Zuerst pruefen, ob der Typ fuer die Uebertragung zugelassen ist
                    if (!bOnlyAuthorizedStatusInformation ||
                        IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID))
                    {
                        // Traced under the same "GetStatusEntries" name as the locking variant.
                        ClassTrace.TraceVerbose("GetStatusEntries", "Returning {0},{1},{2},{3}", iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID, entity.m_eStatus);
                        // An authorised receiver gets the shared map entry itself.
                        dl.Add(entity);
                    }
                    else
                    {
                        // Unauthorised receivers see changed users as Unavailable, as in the
                        // locking variant.
                        dl.Add(new TPBXPhonebookStatusEntry2(entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID, PhonebookStatus.Unavailable));
                    }
                }
            }

            // The count includes the Unavailable placeholders.
            ClassTrace.TraceInfo("GetStatusEntries", "Returning {0} entries", dl.Count);

            // Returned while the caller still holds rwLock.
            return dl;
        }

        /// <summary>
        /// Rich delta query. An entry is selected when its own stamp is newer, or when its ID is in
        /// entityIdsWithChangedStatus, so a user whose base status changed gets their rich data
        /// too. Unlike the plain status query, unauthorised entries are dropped entirely.
        /// </summary>
        public static List<TPBXPhonebookRichStatusEntry> GetRichStatusEntries(long lClientTimeStamp, int iReceiverSiteID, int iReceiverUserID,
            bool bOnlyAuthorizedStatusInformation, List<QualilifiedEntityID> entityIdsWithChangedStatus)
        {
            ClassTrace.TraceInfo("GetRichStatusEntries", "{0},{1},{2}, {3}", lClientTimeStamp, iReceiverSiteID,
                iReceiverUserID, bOnlyAuthorizedStatusInformation);

            // Held only long enough to copy the rich map's values.
            ms_Singleton.rwLock.EnterReadLock();
            List<TPBXPhonebookRichStatusEntry> lst;
            try
            {
                // The copy holds the map's own entry objects; only the list is new.
                lst = new List<TPBXPhonebookRichStatusEntry>(ms_Singleton.m_dRichStatusEntityMap.Values);
            }
            finally
            {
                ms_Singleton.rwLock.ExitReadLock();
            }

            // Reports the snapshot size before filtering.
            ClassTrace.TraceVerbose("GetRichStatusEntries", "There are currently {0} rich status entries.", lst.Count);

            List<TPBXPhonebookRichStatusEntry> dl = new List<TPBXPhonebookRichStatusEntry>(100);
            // Die UserStati sind auf jeden Fall ordinar sortiert... dh wir muessen auf jeden Fall alle
            // Eintraege durchsuchen...
            foreach (TPBXPhonebookRichStatusEntry entity in lst)
            {
                // List.Contains is a linear scan, so the cost grows with the number of rich
                // entries times the number of changed IDs.
                if (entityIdsWithChangedStatus.Contains(entity.m_EntityID) || lClientTimeStamp < entity.m_lTimeStamp)
                {
                    // Zuerst pruefen, ob der Typ fuer die Uebertragung zugelassen ist
                    if (!bOnlyAuthorizedStatusInformation ||
                        IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID))
                    {
                        // The trace leaves out the rich fields.
                        ClassTrace.TraceVerbose("GetRichStatusEntries", "Returning {0},{1},{2},...", iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID);
                        // The shared map entry itself is returned.
                        dl.Add(entity);
                    }
                }
            }

            // Counts only the authorised rich entries returned.
            ClassTrace.TraceInfo("GetRichStatusEntries", "Returning {0} entries", dl.Count);

            // The caller gets a new list that shares the map's entry objects.
            return dl;
        }

        /// <summary>
        /// Lock-free twin of GetRichStatusEntries; the caller must hold rwLock before this copies
        /// the dictionary values.
        /// </summary>
        private static List<TPBXPhonebookRichStatusEntry> GetRichStatusEntriesNoLock(long lClientTimeStamp, int iReceiverSiteID, int iReceiverUserID,
            bool bOnlyAuthorizedStatusInformation, List<QualilifiedEntityID> entityIdsWithChangedStatus)
        {
            ClassTrace.TraceInfo("GetRichStatusEntries", "{0},{1},{2}, {3}", lClientTimeStamp, iReceiverSiteID,
                iReceiverUserID, bOnlyAuthorizedStatusInformation);

            // Safe to enumerate only because the caller holds rwLock.
            List<TPBXPhonebookRichStatusEntry> lst = new List<TPBXPhonebookRichStatusEntry>(ms_Singleton.m_dRichStatusEntityMap.Values);
            
            // Reports the snapshot size before filtering.
            ClassTrace.TraceVerbose("GetRichStatusEntries", "There are currently {0} rich status entries.", lst.Count);

            // 100 is an initial capacity, not a limit.
            List<TPBXPhonebookRichStatusEntry> dl = new List<TPBXPhonebookRichStatusEntry>(100);
            // Die UserStati sind auf jeden Fall ordinar sortiert... dh wir muessen auf jeden Fall alle
            // Eintraege durchsuchen...
            foreach (TPBXPhonebookRichStatusEntry entity in lst)
            {
                // Changed IDs from the status query make an entry eligible even when its rich
                // stamp is older than the client stamp.
                if (entityIdsWithChangedStatus.Contains(entity.m_EntityID) || lClientTimeStamp < entity.m_lTimeStamp)
                {
                    // Zuerst pruefen, ob der Typ fuer die Uebertragung zugelassen ist
                    if (!bOnlyAuthorizedStatusInformation ||
                        IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID))
                    {
                        // The trace omits the rich details.
                        ClassTrace.TraceVerbose("GetRichStatusEntries", "Returning {0},{1},{2},...", iReceiverUserID, entity.m_EntityID.iSiteID, entity.m_EntityID.iEntityID);
                        // Adds the shared rich entry object.
                        dl.Add(entity);
                    }
                }
            }

            // Counts the authorised entries returned.
            ClassTrace.TraceInfo("GetRichStatusEntries", "Returning {0} entries", dl.Count);

            // Returned while the caller still holds rwLock.
            return dl;
        }

        /// <summary>
        /// Merges status and rich status changed since lClientTimeStamp into one EmployeePresence
        /// per user. The whole merge runs under the upgradeable lock, which is why the NoLock query
        /// variants are used. Authorisation filtering is always on here, whatever value
        /// bOnlyAuthorizedStatusInformation has.
        /// </summary>
        public static ICollection<EmployeePresence> GetEmployeePresenceList(long lClientTimeStamp, int iReceiverSiteId, int iReceiverUserId,
            bool bOnlyAuthorizedStatusInformation)
        {
            // Zuerst eine Lese-Shared-Berechtigung sichern.
            ms_Singleton.rwLock.EnterUpgradeableReadLock();
            // Everything up to the return runs while the upgradeable lock is held.
            try
            {
                // Wurde das PB noch nicht einmal geladen, wird dies erzwungen!
                if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                {
                    // Takes the write lock only to reload; the merge below runs with upgradeable
                    // access alone, which still excludes writers.
                    ms_Singleton.rwLock.EnterWriteLock();
                    try
                    {
                        // Checked again inside the write lock before reloading.
                        if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                        {
                            ms_Singleton.ReloadPublicPhonebook();
                        }
                        // Cleared after the reload; if the reload throws, this is skipped and the
                        // flag stays set.
                        ms_Singleton.m_bDirty = false;
                    }
                    finally
                    {
                        ms_Singleton.rwLock.ExitWriteLock();
                    }
                }

                // Unauthorised users come back here as Unavailable placeholders.
                List<TPBXPhonebookStatusEntry2> statusEntries = GetStatusEntriesExNoLock(lClientTimeStamp, iReceiverSiteId, iReceiverUserId, true);
                // Their IDs pull in rich entries for the same users. Example: client stamp 8,
                // status stamped 10, rich stamped 4 — the status is selected, so the rich entry is
                // included despite its older stamp.
                List<QualilifiedEntityID> entityIdsWithChangedStatus = statusEntries.Select(x => x.m_EntityID).ToList();
                // Unauthorised rich entries are dropped, so a user shown as Unavailable gets no
                // away text or busy data.
                List<TPBXPhonebookRichStatusEntry> richStatusEntries = GetRichStatusEntriesNoLock(lClientTimeStamp, iReceiverSiteId, iReceiverUserId, true, entityIdsWithChangedStatus);

                // Keyed by entity ID, so each user appears once even when both a status and a rich
                // entry changed.
                Dictionary<QualilifiedEntityID, EmployeePresence> employees = new Dictionary<QualilifiedEntityID, EmployeePresence>();
                // Each changed status starts a presence record with no forwarding and an empty
                // text; rich data may overwrite these below.
                foreach (TPBXPhonebookStatusEntry2 entry in statusEntries)
                {
                    // Add throws on a repeated key, so this relies on each status entry carrying a
                    // distinct entity ID.
                    employees.Add(entry.m_EntityID, new EmployeePresence
                    {
                        EmployeeId = entry.m_EntityID.m_iEntityID,
                        SiteId = entry.m_EntityID.m_iSiteID,
                        Presence = new Presence
                        {
                            IsForwardingEnabled = false,
                            Status = entry.m_eStatus,
                            StatusText = ""
                        }
                    });
                }

                // Merges each selected rich entry into the presence record for the same user.
                foreach (TPBXPhonebookRichStatusEntry innerEntry in richStatusEntries)
                {
                    // Handles a rich entry whose user had no newer status: the current status is
                    // read straight from the map.
                    if (!employees.TryGetValue(innerEntry.m_EntityID, out EmployeePresence employee))
                    {
                        // Rich entries for users with no known status are skipped.
                        if (!ms_Singleton.m_dStatusEntityMap.TryGetValue(innerEntry.m_EntityID, out TPBXPhonebookStatusEntry2 entry))
                        {
                            // With no known status, no presence record can be built for this user.
                            continue;
                        }

                        // Built with the current status from the map; the rich fields set here are
                        // assigned again just below.
                        employee = new EmployeePresence
                        {
                            EmployeeId = innerEntry.m_EntityID.m_iEntityID,
                            SiteId = innerEntry.m_EntityID.m_iSiteID,
                            Presence = new Presence
                            {
                                IsForwardingEnabled = innerEntry.m_bUnconditionalForwarding | innerEntry.m_bUnconditionalForwardingToVoiceMail,
                                Status = entry.m_eStatus,
                                StatusText = "",
                                CurrentBusyInfo = innerEntry.m_eCurrentBusyState == 0 ? null : new BusyInfo
                                {
                                    State = innerEntry.m_eCurrentBusyState,
                                    Till = innerEntry.m_dCurrentBusyStateTill
                                },
                                NextBusyInfo = innerEntry.m_eNextBusyState == 0 ? null : new BusyInfo
                                {
                                    State = innerEntry.m_eNextBusyState ?? 0,
                                    Till = innerEntry.m_dNextBusyStateTill
                                }
                            }
                        };

                        // Registered so that any later rich entry for the same ID would update
                        // this record instead of creating another.
                        employees.Add(innerEntry.m_EntityID, employee);
                    }

                    // Runs for both old and new records, so rich data always overrides the
                    // placeholder values set from the plain status.
                    employee.Presence.StatusText = innerEntry.m_sAwayText;
                    employee.Presence.IsForwardingEnabled = innerEntry.m_bUnconditionalForwarding | innerEntry.m_bUnconditionalForwardingToVoiceMail;
                    // A current busy state of 0 means no busy info is reported.
                    employee.Presence.CurrentBusyInfo = innerEntry.m_eCurrentBusyState == 0 ? null : new BusyInfo
                    {
                        State = innerEntry.m_eCurrentBusyState,
                        Till = innerEntry.m_dCurrentBusyStateTill
                    };
                    // A null next state is not equal to 0, so it produces a BusyInfo whose State
                    // is 0 through the ?? 0.
                    employee.Presence.NextBusyInfo = innerEntry.m_eNextBusyState == 0 ? null : new BusyInfo
                    {
                        State = innerEntry.m_eNextBusyState ?? 0,
                        Till = innerEntry.m_dNextBusyStateTill
                    };
                }

                // Returns the Values view of a local dictionary, so later changes to the status
                // maps do not reach the caller's collection.
                return employees.Values;
            }
            finally
            {
                // Released only after the merge is finished.
                ms_Singleton.rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Turns a SQL LIKE pattern into a case-insensitive regex: the input is escaped first, %
        /// becomes lazy .*?, _ becomes a single character, and escaped [, ] and ^ are restored so
        /// bracket classes work. The regex is not anchored, so pattern "ai_r" becomes "ai.r" and
        /// matches "Maier".
        /// </summary>
        internal static bool IsSqlLikeMatch(string input, string pattern)
        {
            // Escaping first stops other regex metacharacters in the pattern from being
            // interpreted.
            pattern = Regex.Escape(pattern);
            pattern = pattern.Replace("%", ".*?").Replace("_", ".");
            pattern = pattern.Replace("\\[", "[").Replace("\\]", "]").Replace("\\^", "^");
            // The pattern is traced after it has been turned into a regex.
            ClassTrace.TraceVerbose("IsSqlLikeMatch", "intput: {0}, pattern: {1}", input, pattern);
            return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
        }

        private WebPhonebookEntry CreateWebPhonebookEntry(DataSetPBXPhoneBook.ixtenex_getPBXPhoneBookElementUsersRow row, QualilifiedEntityID id)
        {
            // The nested Employee = { ... } initializer has no new, so it sets properties on the
            // Employee instance WebPhonebookEntry already holds. A database null chat ID becomes
            // an empty string.
            WebPhonebookEntry entry = new WebPhonebookEntry
            {
                UserEntitiy = id,
                Employee =
                {
                    EmployeeId = id.m_iEntityID,
                    Name = row.Name,
                    SiteId = id.m_iSiteID,
                    ChatUserId = row.IsChatUserIdNull() ? string.Empty : row.ChatUserId,
                }
            };

            // The bitmap is looked up by the row's own site and user IDs with the bitmap entity
            // type, so bitmap entries must already be in m_EntryListEx for a bitmap to be found.
            QualilifiedEntityID bitmapId = new QualilifiedEntityID(row.iSiteID, row.UserID, QualilifiedEntityType.eQUET_UserBitmap);
            TPBXPhonebookUserBitmapData bitmapData = m_EntryListEx.GetEntry(bitmapId) as TPBXPhonebookUserBitmapData;
                
            // A missing bitmap entry, or one of another type, gives a null Bitmap.
            if (bitmapData != null)
            {
                // Only file metadata is copied into BitmapInfo, not the image data.
                entry.Employee.Bitmap = new BitmapInfo
                {
                    FileId = bitmapData.FileId,
                    FileName = bitmapData.FileName,
                    Compressed = bitmapData.Compressed,
                    LastModificationTimeUTC = bitmapData.LastModificationTime
                };
            }
            else
            {
                // Set explicitly, so the employee has no bitmap when none is stored.
                entry.Employee.Bitmap = null;
            }

            // The new entry has no presence data.
            return entry;
        }

        internal static void AddEmployeeNumber(Dictionary<QualilifiedEntityID, WebPhonebookEntry> entryMap, QualilifiedEntityID id, string number, EmployeeNumberType numberType)
        {
            // IDs not present in entryMap are ignored without error.
            if (!entryMap.TryGetValue(id, out WebPhonebookEntry entry))
            {
                return;
            }
                    
            // The number goes into both the plain Telephone list and the typed AllEmployeeNumbers
            // list, and duplicates are not checked.
            entry.Telephone.Add(number);
            entry.Employee.AllEmployeeNumbers.Add(new EmployeeNumber
            {
                Number = number,
                NumberType = numberType
            });
        }

        /// <summary>
        /// Returns one page of the cached web phonebook, optionally searched and overlaid with
        /// presence the receiver is allowed to see.
        /// </summary>
        internal static List<WebPhonebookEntry> GetWebPhonebook(QualilifiedEntityID reveiverId, int paginationIndex, int paginationCount, string search, bool includePresence, bool includeHidden = false)
        {
            // A page size of 0 means 50; a negative size returns nothing, because the TakeWhile
            // test fails at once.
            if (paginationCount == 0)
            {
                paginationCount = 50;
            }

            // Null or blank searches become empty, which returns the unfiltered page.
            if (string.IsNullOrWhiteSpace(search))
            {
                search = string.Empty;
            }
            else
            {
                search = search.Trim();
            }

            // One trailing and one leading '*' are removed, so "*mei*" searches for "mei". A lone
            // "*" becomes empty and therefore lists everything.
            if (search.EndsWith("*"))
            {
                search = search.Substring(0, search.Length - 1);
            }

            if (search.StartsWith("*"))
            {
                search = search.Substring(1);
            }

            // Same lazy reload as the other readers, followed by a downgrade to a read lock.
            ms_Singleton.rwLock.EnterUpgradeableReadLock();
            try
            {
                // Reloads when the list is empty or the dirty flag is set.
                if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                {
                    // Upgrading waits for plain readers to leave before the reload.
                    ms_Singleton.rwLock.EnterWriteLock();
                    try
                    {
                        if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                        {
                            ms_Singleton.ReloadPublicPhonebook();
                        }
                        // Cleared after a successful reload; an exception leaves the flag set.
                        ms_Singleton.m_bDirty = false;
                    }
                    finally
                    {
                        ms_Singleton.rwLock.ExitWriteLock();
                    }
                }

                // A thread in upgradeable mode may enter read mode, which is what allows this
                // downgrade.
                ms_Singleton.rwLock.EnterReadLock();
            }
            finally
            {
                // The upgradeable lock is released once the read lock is held, so the entries and
                // their Presence objects below are used under the read lock.
                ms_Singleton.rwLock.ExitUpgradeableReadLock();
            }

            // The matching finally releases the read lock taken above.
            try
            {

            // The cached list is used directly; the presence is written into copies of its entries.
            List<WebPhonebookEntry> allEntries = includeHidden ? ms_Singleton.webPhonebookEntriesIncludeHidden : ms_Singleton.webPhonebookEntries;

            // Copied into a local that the TakeWhile lambda decrements, which makes TakeWhile act
            // like Take. With a size of 2: 2>0 and 1>0 pass, then 0>0 stops.
            int count = paginationCount;
            List<WebPhonebookEntry> entries;
            // At least three characters are needed to search. Skip with a negative index behaves
            // like Skip(0).
            if (search.Length >= 3)
            {
                // Paging counts matching entries only, so index 50 means the 51st match.
                entries = allEntries.Where(x => x.Match(search)).Skip(paginationIndex).TakeWhile(x => count-- > 0).ToList();
            }
            else if (search.Length > 0)
            {
                // nothing found to maybe skip the loop.
                entries = new List<WebPhonebookEntry>(0);
            }
            else
            {
                // With no search, the page is taken from the whole cached list in its stored
                // order.
                entries = allEntries.Skip(paginationIndex).TakeWhile(x => count-- > 0).ToList();
            }

            // Without includePresence, the returned list holds the cached entry objects
            // themselves.
            if (includePresence)
            {
                // The copies are needed because the loop below writes Presence on every entry.
                entries = entries.Select(x => x.WithOwnPresence()).ToList();
                foreach (WebPhonebookEntry entry in entries)
                {
                    // Je nachdem, ob man befugt ist, muss der Status gefiltert werden
                    TPBXPhonebookStatusEntry2 statusEntry = ms_Singleton.GetStatusEntry(reveiverId, entry.UserEntitiy, true);
                    // A null result covers both an unknown user and a denied receiver.
                    if (statusEntry != null)
                    {
                        // The receiver may see this user, so the real status is copied.
                        entry.Employee.Presence.Status = statusEntry.m_eStatus;
                    }
                    else
                    {
                        // Unknown and unauthorised users both show as Unavailable.
                        entry.Employee.Presence.Status = PresenceStatus.Unavailable;
                    }

                    // Looked up with authorisation required, the same as the plain status.
                    TPBXPhonebookRichStatusEntry richStatusEntry = ms_Singleton.GetRichStatusEntry(reveiverId, entry.UserEntitiy, true);
                    if (richStatusEntry != null)
                    {
                        // Forwarding counts as enabled if either forwarding to a number or
                        // forwarding to voicemail is set.
                        entry.Employee.Presence.IsForwardingEnabled = richStatusEntry.m_bUnconditionalForwarding | richStatusEntry.m_bUnconditionalForwardingToVoiceMail;
                        entry.Employee.Presence.StatusText = richStatusEntry.m_sAwayText;
                        // A current busy state of 0 means no current busy info.
                        entry.Employee.Presence.CurrentBusyInfo = richStatusEntry.m_eCurrentBusyState == 0 ? null : new BusyInfo
                        {
                            State = richStatusEntry.m_eCurrentBusyState,
                            Till = richStatusEntry.m_dCurrentBusyStateTill
                        };

                        // A null next state is not equal to 0 and yields a BusyInfo with State 0.
                        entry.Employee.Presence.NextBusyInfo = richStatusEntry.m_eNextBusyState == 0 ? null : new BusyInfo
                        {
                            State = richStatusEntry.m_eNextBusyState ?? 0,
                            Till = richStatusEntry.m_dNextBusyStateTill
                        };
                    }
                    else
                    {
                        // Resets all rich fields so no values are left over on the copy.
                        entry.Employee.Presence.StatusText = string.Empty;
                        entry.Employee.Presence.IsForwardingEnabled = false;
                        entry.Employee.Presence.CurrentBusyInfo = null;
                        entry.Employee.Presence.NextBusyInfo = null;
                    }
                }
            }

            // The read lock is released in the finally after this return value has been computed.
            return entries;
            }
            finally
            {
                // Ends the read access entered during the downgrade above.
                ms_Singleton.rwLock.ExitReadLock();
            }
        }

        internal static WebPhonebookEntry GetWebPhonebookEntry(QualilifiedEntityID reveiverId, QualilifiedEntityID entryId, bool includePresence)
        {
            // Looks up one user by site and entity ID only, ignoring the entity type, and holds
            // the upgradeable lock for the whole lookup and overlay. Only the list without hidden
            // entries is searched, so a hidden user returns null.
            ms_Singleton.rwLock.EnterUpgradeableReadLock();
            try
            {
                // Same lazy reload condition as the other readers.
                if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                {
                    // Upgraded only to reload.
                    ms_Singleton.rwLock.EnterWriteLock();
                    try
                    {
                        if (ms_Singleton.m_EntryListEx.Count == 0 || ms_Singleton.m_bDirty)
                        {
                            ms_Singleton.ReloadPublicPhonebook();
                        }
                        // Cleared after the reload; if the reload throws, it stays set.
                        ms_Singleton.m_bDirty = false;
                    }
                    finally
                    {
                        ms_Singleton.rwLock.ExitWriteLock();
                    }
                }

                // A linear search returning the first match, or null.
                WebPhonebookEntry entry = ms_Singleton.webPhonebookEntries.FirstOrDefault(x => x.UserEntitiy.m_iEntityID == entryId.m_iEntityID && x.UserEntitiy.m_iSiteID == entryId.m_iSiteID);
                // The non-short-circuit & is harmless here, because both operands are plain bools.
                if (entry != null & includePresence)
                {
                    // Works on a copy with its own Presence, so the cached entry is not changed;
                    // without includePresence the cached object is returned.
                    entry = entry.WithOwnPresence();
                    // Je nachdem, ob man befugt ist, muss der Status gefiltert werden
                    TPBXPhonebookStatusEntry2 statusEntry = ms_Singleton.GetStatusEntry(reveiverId, entry.UserEntitiy, true);
                    // Null means the user is unknown or the receiver is not allowed to see them.
                    if (statusEntry != null)
                    {
                        // The receiver is authorised, so the stored status is copied.
                        entry.Employee.Presence.Status = statusEntry.m_eStatus;
                    }
                    else
                    {
                        // Unknown or unauthorised users are reported as Unavailable.
                        entry.Employee.Presence.Status = PresenceStatus.Unavailable;
                    }

                    // Authorisation is applied to rich data as well.
                    TPBXPhonebookRichStatusEntry richStatusEntry = ms_Singleton.GetRichStatusEntry(reveiverId, entry.UserEntitiy, true);
                    if (richStatusEntry != null)
                    {
                        // Forwarding to a number or to voicemail both count as enabled.
                        entry.Employee.Presence.IsForwardingEnabled = richStatusEntry.m_bUnconditionalForwarding | richStatusEntry.m_bUnconditionalForwardingToVoiceMail;
                        entry.Employee.Presence.StatusText = richStatusEntry.m_sAwayText;

                        // A current busy state of 0 means no busy info is reported.
                        entry.Employee.Presence.CurrentBusyInfo = richStatusEntry.m_eCurrentBusyState == 0 ? null : new BusyInfo
                        {
                            State = richStatusEntry.m_eCurrentBusyState,
                            Till = richStatusEntry.m_dCurrentBusyStateTill
                        };

                        // A null next state is not 0, so it gives a BusyInfo with State 0.
                        entry.Employee.Presence.NextBusyInfo = richStatusEntry.m_eNextBusyState == 0 ? null : new BusyInfo
                        {
                            State = richStatusEntry.m_eNextBusyState ?? 0,
                            Till = richStatusEntry.m_dNextBusyStateTill
                        };
                    }
                    else
                    {
                        // Clears the rich fields when none may be shown.
                        entry.Employee.Presence.StatusText = string.Empty;
                        entry.Employee.Presence.IsForwardingEnabled = false;
                        entry.Employee.Presence.CurrentBusyInfo = null;
                        entry.Employee.Presence.NextBusyInfo = null;
                    }
                }

                // Null when no matching visible user exists.
                return entry;
            }
            finally
            {
                // The upgradeable lock covers the lookup and the presence overlay.
                ms_Singleton.rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Sets the status of a user
        /// </summary>
        /// <param name="iSiteID"></param>
        /// <param name="iUserID"></param>
        /// <param name="eStatus"></param>
        public static void SetPhonebookStatus(int iSiteID, int iUserID, PhonebookStatus eStatus)
        {
            // Records a user's basic presence. A known user whose status is unchanged causes no
            // notification and no new timestamp.
            ClassTrace.TraceInfo("SetPhonebookStatus", "{0},{1},{2}", iSiteID, iUserID, eStatus.ToString());

            // Always keyed as a user entity, which matches the IDs the authorisation check
            // accepts.
            QualilifiedEntityID qeid = new QualilifiedEntityID(iSiteID, iUserID, QualilifiedEntityType.eQUET_User);

            // Locking notwendig, da man fuer den SysDial-Prefix schreiben muss...
            ms_Singleton.rwLock.EnterWriteLock();
            // The write lock covers the map update, the notification queue call and the push
            // notification.
            try
            {
                if (ms_Singleton.m_dStatusEntityMap.ContainsKey(qeid))
                {
                    // Equal statuses end here without any side effect.
                    if (ms_Singleton.m_dStatusEntityMap[qeid].m_eStatus != eStatus)
                    {
                        ms_Singleton.m_dStatusEntityMap[qeid].m_eStatus = eStatus;
                        // The queue receives the map's own entry object; its new timestamp is set
                        // only after this call.
                        UserNotifyQueue.NotifyPhonebookChanged(ms_Singleton.m_dStatusEntityMap[qeid], false, false);
                        var tpsd = ms_Singleton.m_dStatusEntityMap[qeid];

                        // The new stamp makes delta queries with an older client stamp return this
                        // entry.
                        tpsd.m_lTimeStamp = NextTimestamp();

                        // Push subscribers are told about every real change, while still inside
                        // the write lock.
                        PushNotificationEndpoint.NotifyPhonebookStatusChanged(new UserPresence { UserId = iUserID, SiteId = iSiteID, PresenceStatus = eStatus });
                    }
                }
                else
                {
                    // Der Status ist aktuell noch nicht bekannt, daher ist auf jedel den Notify zu generieren!
                    ms_Singleton.m_dStatusEntityMap.Add(qeid, new TPBXPhonebookStatusEntry2(iSiteID, iUserID, eStatus));
                    // For a new user the third argument is true. The entry's stamp is whatever the
                    // constructor sets, because NextTimestamp is not called on this path.
                    UserNotifyQueue.NotifyPhonebookChanged(ms_Singleton.m_dStatusEntityMap[qeid], false, true);
                    // Pushed for every first-time status, the same as for a change.
                    PushNotificationEndpoint.NotifyPhonebookStatusChanged(new UserPresence { UserId = iUserID, SiteId = iSiteID, PresenceStatus = eStatus });
                }
            }
            finally
            {
                // Also released if a notification throws.
                ms_Singleton.rwLock.ExitWriteLock();
            }
            ClassTrace.TraceInfo("SetPhonebookStatus", "done");
        }

        /// <summary>
        /// Sets the status of a user
        /// </summary>
        /// <param name="iSiteID"></param>
        /// <param name="iUserID"></param>
        /// <param name="cRichStatus"></param>
        public static void SetPhonebookStatus(int iSiteID, int iUserID, UserPhonebookRichStatus cRichStatus)
        {
            // Records a user's rich presence. Unlike the basic status, an existing entry is
            // overwritten and restamped on every call, even when nothing changed, and no push
            // notification is sent.
            ClassTrace.TraceInfo("SetPhonebookStatus", "{0},{1},{2},{3},{4},{5},{6}", iSiteID, iUserID, cRichStatus.bFwdToVoiceMail, cRichStatus.bFwdToNumber, cRichStatus.sFwdNumber, cRichStatus.sAwayText, cRichStatus.eCurrentBusyState);

            // Keyed as a user entity, the same as the basic status.
            QualilifiedEntityID qeid = new QualilifiedEntityID(iSiteID, iUserID, QualilifiedEntityType.eQUET_User);

            // Locking notwendig, da man fuer den SysDial-Prefix schreiben muss...
            ms_Singleton.rwLock.EnterWriteLock();
            // Every field update and the notification happen under the write lock.
            try
            {
                if (ms_Singleton.m_dRichStatusEntityMap.ContainsKey(qeid))
                {
                    // Each field is overwritten from the incoming status.
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_bUnconditionalForwarding = cRichStatus.bFwdToNumber;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_sAwayText = cRichStatus.sAwayText;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_bUnconditionalForwardingToVoiceMail = cRichStatus.bFwdToVoiceMail;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_sForwardingNumber = cRichStatus.sFwdNumber;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_eCurrentBusyState = cRichStatus.eCurrentBusyState;
                    // Offsets are converted to local DateTime when updating; a null offset stays
                    // null.
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_dCurrentBusyStateTill = cRichStatus.dCurrentBusyStateTill?.LocalDateTime;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_eNextBusyState = cRichStatus.eNextBusyState;
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_dNextBusyStateTill = cRichStatus.dNextBusyStateTill?.LocalDateTime;
                    // Restamped so every delta query with an older client stamp returns this
                    // entry.
                    ms_Singleton.m_dRichStatusEntityMap[qeid].m_lTimeStamp = NextTimestamp();

                    // Sent for every update, changed or not.
                    UserNotifyQueue.NotifyPhonebookChanged(ms_Singleton.m_dRichStatusEntityMap[qeid], false, false);
                }
                else
                {
                    // Der Status ist aktuell noch nicht bekannt, daher ist auf jedel den Notify zu generieren!
                    ms_Singleton.m_dRichStatusEntityMap.Add(qeid,
                        new TPBXPhonebookRichStatusEntry(iSiteID, iUserID, cRichStatus.sAwayText, cRichStatus.bFwdToNumber, cRichStatus.sFwdNumber, cRichStatus.bFwdToVoiceMail,
                            cRichStatus.eCurrentBusyState, cRichStatus.dCurrentBusyStateTill, cRichStatus.eNextBusyState, cRichStatus.dNextBusyStateTill));

                    // For a new entry the third argument is true.
                    UserNotifyQueue.NotifyPhonebookChanged(ms_Singleton.m_dRichStatusEntityMap[qeid], false, true);
                }
            }
            finally
            {
                // Also released if the notification throws.
                ms_Singleton.rwLock.ExitWriteLock();
            }
            ClassTrace.TraceInfo("SetPhonebookStatus", "done");
        }

        /// <summary>
        /// Marks the phonebook for reload on the next read and always queues an update of the user
        /// and group signalling data.
        /// </summary>
        public static void SetDirty()
        {
            ClassTrace.TraceInfo("SetDirty", "()");
            // No data is reloaded here; the next reader that takes the upgradeable lock sees the
            // flag and reloads.
            ms_Singleton.m_bDirty = true;
            SyncManager.SyncManager.UpdateUserGroupSignallingDataAction.Enqueue();
        }

        /// <summary>
        /// The same as SetDirty(), except the signalling update is queued only when
        /// bIncludePresMgrUpdate is true.
        /// </summary>
        public static void SetDirty(bool bIncludePresMgrUpdate)
        {
            ClassTrace.TraceInfo("SetDirty", "()");
            // The next reader sees the flag and reloads.
            ms_Singleton.m_bDirty = true;
            if (bIncludePresMgrUpdate)
            {
                SyncManager.SyncManager.UpdateUserGroupSignallingDataAction.Enqueue();
            }
        }

        /// <summary>
        /// Applies one email address change to the entry list. The data object is built outside the
        /// lock with this server's site ID, then merged or inserted under the write lock. IsNew is
        /// used only in the trace.
        /// </summary>
        internal static void NotifyUserEmailAddressChanged(TUserEmailAddress config, bool IsRemoved = false, bool IsNew = false)
        {
            ClassTrace.TraceInfo("NotifyUserEmailAddressChanged", "(User: {0}, Address: {1}, deleted: {2}, created: {3})",
                config.UserID, config.Address, IsRemoved, IsNew);

            // A fresh object; when an entry already exists, its data is copied onto that entry and
            // this object is discarded.
            TPBXPhonebookUserEmailAddressData contact = new TPBXPhonebookUserEmailAddressData();
            contact.m_cUserID = new QualilifiedEntityID(SyncManager.SyncManager.iSideID, config.UserID, QualilifiedEntityType.eQUET_User);
            contact.m_EntityID = new QualilifiedEntityID(SyncManager.SyncManager.iSideID, config.EntryID, QualilifiedEntityType.eQUET_UserEmailAddress);
            contact.m_iType = config.Type;
            contact.m_strAddress = config.Address;

            ms_Singleton.rwLock.EnterWriteLock();
            try
            {
                // The timestamp is drawn after the write lock is taken.
                contact.m_lTimeStamp = NextTimestamp();

                // Despite its name, newContact holds the entry already stored, if there is one.
                TPBXPhonebookUserEmailAddressData newContact = ms_Singleton.m_EntryListEx.GetEntry(contact.m_EntityID) as TPBXPhonebookUserEmailAddressData;
                if (newContact != null)
                {
                    // Keeps the stored reference ID, so clients see an update of the same entry
                    // rather than a new one.
                    contact.m_lRefID = newContact.m_lRefID;

                    // A removed entry is taken out of the list by reference ID and notified with
                    // true.
                    if (IsRemoved)
                    {
                        ms_Singleton.m_EntryListEx.Remove(newContact.m_lRefID);
                        newContact.Notify(true);
                    }

                    // Runs on removal too, so the detached object carries the final data including
                    // the new timestamp.
                    newContact.SetData(contact);

                    ClassTrace.TraceInfo("NotifyUserEmailAddressChanged", "Entry updated");
                }
                else
                {
                    // A new entry gets a fresh reference ID and the timestamp drawn above, so
                    // delta queries return it.
                    contact.m_lRefID = NextRefID();

                    // Added under the write lock, so readers never see it half initialised.
                    ms_Singleton.m_EntryListEx.Add(contact);
                    // Notified with false as a new or updated entry.
                    contact.Notify(false);

                    ClassTrace.TraceInfo("NotifyUserEmailAddressChanged", "Entry added");
                }
            }
            finally
            {
                // Also released if a lookup or notification throws.
                ms_Singleton.rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Updates the chat user ID on the stored user entry for this server's site; unknown users
        /// are ignored. The entry's timestamp is not changed, so phonebook delta queries do not
        /// return it for this change.
        /// </summary>
        internal static void NotifyChatUserIdChangedChanged(int userId, string chatUserId)
        {
            ClassTrace.TraceInfo("NotifyChatUserIdChangedChanged", string.Format("(User: {0}, ChatUserId: {1}", userId, chatUserId));

            // The user is looked up as a user entity on this server's own site.
            QualilifiedEntityID entityId = new QualilifiedEntityID(SyncManager.SyncManager.iSideID, userId, QualilifiedEntityType.eQUET_User);

            ms_Singleton.rwLock.EnterWriteLock();
            try
            {
                // The typed GetEntry returns the entry as TPBXPhonebookUserData; a null result
                // means no such user is stored.
                TPBXPhonebookUserData userData = ms_Singleton.m_EntryListEx.GetEntry<TPBXPhonebookUserData>(entityId);
                if (userData != null)
                {
                    // Changed in place under the write lock, so readers holding rwLock never see a
                    // half-applied change.
                    userData.m_strChatUserId = chatUserId;
                    // Only the chat-ID notification queue is told about the change.
                    UserNotifyQueue.NotifyChatUserIdChanged(userData, false, false);

                    ClassTrace.TraceInfo("NotifyUserEmailAddressChanged", "Entry updated");
                }
            }
            finally
            {
                // Also released if the notification throws.
                ms_Singleton.rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Checks whether user A may receive phonebook status from user B by delegating to
        /// SigRelAuthManager with the phonebook status signal type.
        /// </summary>
        internal static bool IsUserAAllowedToReceivePhonebookStatusFromUserB(int iUserASiteID, int iUserAID,
            int iUserBSiteID, int iUserBID)
        {
            EntityID ui_UserA = new EntityID(iUserASiteID, iUserAID);
            EntityID ui_UserB = new EntityID(iUserBSiteID, iUserBID);

            // The site and user IDs are wrapped into plain EntityIDs before the check.
            bool bRet = ms_Singleton.m_cSigRelAuthManager.IsUserAAllowedToReceiveStatusFromUserB(ui_UserA, ui_UserB, SignalType.ST_PhonebookStatusProvider);

            // Traced at verbose level with both IDs and the result.
            ClassTrace.TraceVerbose("IsUserAAllowedToReceivePhonebookStatusFromUserB", "({0},{1}) = {2}", ui_UserA, ui_UserB, bRet);

            // True only when SigRelAuthManager grants A the phonebook status signal from B.
            return (bRet);
        }

        internal static bool IsUserAAllowedToReceivePhonebookStatusFromUserB(QualilifiedEntityID userA, QualilifiedEntityID userB)
        {
            // Any ID that is not a user entity is refused and logged as an error before
            // SigRelAuthManager is asked.
            if(userA.eQualilifiedEntityType != QualilifiedEntityType.eQUET_User)
            {
                ClassTrace.TraceError("IsUserAAllowedToReceivePhonebookStatusFromUserB", "user id A is not a user id");
                return false;
            }

            // The same check applied to user B.
            if (userB.eQualilifiedEntityType != QualilifiedEntityType.eQUET_User)
            {
                ClassTrace.TraceError("IsUserAAllowedToReceivePhonebookStatusFromUserB", "user id B is not a user id");
                return false;
            }

            // Both IDs are users at this point, so the question goes to SigRelAuthManager with the
            // phonebook status signal type.
            bool bRet = ms_Singleton.m_cSigRelAuthManager.IsUserAAllowedToReceiveStatusFromUserB(userA, userB, SignalType.ST_PhonebookStatusProvider);

            // Traced at verbose level with both IDs and the result.
            ClassTrace.TraceVerbose("IsUserAAllowedToReceivePhonebookStatusFromUserB", "({0},{1}) = {2}", userA, userB, bRet);

            // False whenever SigRelAuthManager denies the signal.
            return (bRet);
        }

        /// <summary>
        /// Orders phonebook enum entries by m_Name, ignoring case and using the invariant culture,
        /// for both generic and non-generic sorting.
        /// </summary>
        internal sealed class TPBXPhonebookEnumEntryComparer : IComparer<TPBXPhoneBookEnum.TPBXPhoneBookEntry>, System.Collections.IComparer
        {
            /// <summary>
            /// Private, so instances come only from the Ordinal property.
            /// </summary>
            private TPBXPhonebookEnumEntryComparer() { }
            /// <summary>
            /// Each access creates a new instance. The comparison it provides ignores case, so
            /// "anna" and "Anna" sort as equal.
            /// </summary>
            public static TPBXPhonebookEnumEntryComparer Ordinal => new TPBXPhonebookEnumEntryComparer();
            /// <summary>
            /// Compares only m_Name.
            /// </summary>
            public int Compare(TPBXPhoneBookEnum.TPBXPhoneBookEntry x, TPBXPhoneBookEnum.TPBXPhoneBookEntry y)
                => string.Compare(x.m_Name, y.m_Name, true, CultureInfo.InvariantCulture);

            /// <summary>
            /// The non-generic path converts both objects with as and uses the generic comparison.
            /// </summary>
            int System.Collections.IComparer.Compare(object x, object y)
                => Compare(x as TPBXPhoneBookEnum.TPBXPhoneBookEntry, y as TPBXPhoneBookEnum.TPBXPhoneBookEntry);
        }
    }
}
