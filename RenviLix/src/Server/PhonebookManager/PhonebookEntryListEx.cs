/*
 * Stores phonebook entries keyed by reference ID and keeps two side indexes keyed by qualified
 * entity ID: one holding a single primary entry per entity, the other every reference ID added
 * under that entity. Add and Remove update the base dictionary and both indexes together under one
 * lock, and lookups go from an entity ID through its reference-ID list back to the base
 * dictionary. MergeList reconciles the whole store against a fresh array of entries, and
 * GetAllEntries groups each primary entry with the other entries that share its entity ID.
 */
using System;
using System.Data.SqlClient;
using RenviLix.Server.SharedImpl;
using IpPbxCDSLib.SharedDBAccess;
using IpPbxCDSSharedLib.SharedDataStructures;
using IpPbxCDSSharedServiceLib.CommonModules;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using ObreZaUtils;
using RenviLix;

namespace RenviLix.Server.PhonebookManager
{
    internal class PhonebookEntryListEx : Dictionary<long, TPBXPhonebookDataEntryBase>
    {
        #region Private attributes
        /// <summary>
        /// Primary entry per entity, filled only by group, user and editable entries; a later Add
        /// for the same entity replaces the earlier one.
        /// </summary>
        private Dictionary<QualilifiedEntityID, TPBXPhonebookDataEntryBase> m_dEntityMap;
        /// <summary>
        /// Every reference ID added under an entity, in insertion order; an entity's list is
        /// dropped once it becomes empty.
        /// </summary>
        private Dictionary<QualilifiedEntityID, List<long>> m_dEntityElementsMap;
        /// <summary>
        /// Guards the base dictionary and both indexes. Monitor locks are reentrant, so MergeList
        /// can call Add and Remove while it already holds this lock.
        /// </summary>
        private Object m_Lock = new Object();
        #endregion
        /// <summary>
        /// Only the base dictionary is given capacity 100; the two indexes start with default
        /// capacity.
        /// </summary>
        public PhonebookEntryListEx()
          : base(100)
        {
            m_dEntityMap = new Dictionary<QualilifiedEntityID, TPBXPhonebookDataEntryBase>();
            m_dEntityElementsMap = new Dictionary<QualilifiedEntityID, List<long>>();
        }
        public PhonebookEntryListEx(int capacity)
          : base(capacity)
        {
            m_dEntityMap = new Dictionary<QualilifiedEntityID, TPBXPhonebookDataEntryBase>(capacity);
            m_dEntityElementsMap = new Dictionary<QualilifiedEntityID, List<long>>(capacity);
        }
        public void Add(TPBXPhonebookDataEntryBase entry)
        {
            lock (m_Lock)
            {
                PhonebookManager.ClassTrace.TraceVerbose("Add", "([{0},{1}]", entry.m_EntityID.ToString(), entry.GetType().Name);
                // A duplicate m_lRefID makes base.Add throw here, before either index is touched,
                // so the three dictionaries stay in step.
                base.Add(entry.m_lRefID, entry);
                if (entry is TPBXPhonebookGroupData
                       || entry is TPBXPhonebookUserData
                       || entry is TPBXEditablePhonebookEntryData)
                {
                    if (m_dEntityMap.ContainsKey(entry.m_EntityID))
                    {
                        m_dEntityMap[entry.m_EntityID] = entry;
                    }
                    else
                    {
                        m_dEntityMap.Add(entry.m_EntityID, entry);
                    }

                }
                if (!m_dEntityElementsMap.ContainsKey(entry.m_EntityID))
                {
                    // Starts each entity with room for three reference IDs.
                    m_dEntityElementsMap.Add(entry.m_EntityID, new List<long>(3));
                }
                m_dEntityElementsMap[entry.m_EntityID].Add(entry.m_lRefID);
            }
        }
        public List<long> GetEntryRefIDByUserID(int iSiteID, int iUserID)
        {
            lock (m_Lock)
            {
                // Only user entities are looked up. On a hit the index's own list is returned, so
                // later Add, Remove or Clear calls change what the caller holds.
                QualilifiedEntityID e = new QualilifiedEntityID(iSiteID, iUserID, QualilifiedEntityType.eUser);
                if (m_dEntityElementsMap.ContainsKey(e))
                    return m_dEntityElementsMap[e];
                else
                    return new List<long>(0);
            }
        }
        public void Remove(TPBXPhonebookDataEntryBase entry)
        {
            lock (m_Lock)
            {
                base.Remove(entry.m_lRefID);
                if (entry is TPBXPhonebookGroupData
                   || entry is TPBXPhonebookUserData
                   || entry is TPBXEditablePhonebookEntryData)
                {
                    TPBXPhonebookDataEntryBase mappedEntry;
                    // The mapping is removed only if it still points at this reference ID. If
                    // entry 5 was replaced by entry 9 for the same entity, removing 5 keeps 9 as
                    // the primary entry.
                    if (m_dEntityMap.TryGetValue(entry.m_EntityID, out mappedEntry) && mappedEntry.m_lRefID == entry.m_lRefID)
                    {
                        m_dEntityMap.Remove(entry.m_EntityID);
                    }
                }
                if (m_dEntityElementsMap.ContainsKey(entry.m_EntityID))
                {
                    m_dEntityElementsMap[entry.m_EntityID].Remove(entry.m_lRefID);
                    // Dropping empty lists keeps ContainsKey meaning that the entity has at least
                    // one entry.
                    if (m_dEntityElementsMap[entry.m_EntityID].Count == 0)
                    {
                        m_dEntityElementsMap.Remove(entry.m_EntityID);
                    }
                }

            }
        }
        public void Clear()
        {
            lock (m_Lock)
            {
                base.Clear();
                m_dEntityMap.Clear();
                // Emptying each list also empties any list a caller got from
                // GetEntryRefIDByUserID.
                foreach (List<long> RefIDList in m_dEntityElementsMap.Values)
                {
                    RefIDList.Clear();
                }
                m_dEntityElementsMap.Clear();
            }
        }
        /// <summary>
        /// Returns the first entry in insertion order whose stored entity ID still equals entryID,
        /// or null if there is none.
        /// </summary>
        public TPBXPhonebookDataEntryBase GetEntry(QualilifiedEntityID entryID)
        {
            lock (m_Lock)
            {
                List<long> EntryRefIDsByEntityID;
                if (m_dEntityElementsMap.TryGetValue(entryID, out EntryRefIDsByEntityID))
                {
                    foreach (long lRefID in EntryRefIDsByEntityID)
                    {
                        TPBXPhonebookDataEntryBase pbEntry;
                        if (TryGetValue(lRefID, out pbEntry) && pbEntry.m_EntityID.Equals(entryID))
                        {
                            return pbEntry;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Matches only the exact runtime type T, not subclasses. On no match it returns
        /// default(T), which is null for reference types.
        /// </summary>
        public T GetEntry<T>(QualilifiedEntityID entryID)
        {
            lock (m_Lock)
            {
                List<long> EntryRefIDsByEntityID;
                if (m_dEntityElementsMap.TryGetValue(entryID, out EntryRefIDsByEntityID))
                {
                    foreach (long lRefID in EntryRefIDsByEntityID)
                    {
                        TPBXPhonebookDataEntryBase pbEntry;
                        if (TryGetValue(lRefID, out pbEntry) && pbEntry.m_EntityID.Equals(entryID) && pbEntry.GetType() == typeof(T))
                        {
                            return (T)(object)pbEntry;
                        }
                    }
                }
            }
            return default(T);
        }
        /// <summary>
        /// Every current reference ID starts as a deletion candidate. Each incoming entry is
        /// compared with the entries of its entity: a match is kept and updated through SetData,
        /// and an unmatched entry is added. The candidates left over are then removed. For example,
        /// with refs 1, 2 and 3 and a merge list matching 1 and 3 plus one new entry, ref 2 is
        /// removed, aDeletedRefIDs is [2], and the method returns true. It returns true only when
        /// something was added; removals and updates alone return false.
        /// </summary>
        public bool MergeList(TPBXPhonebookDataEntryBase[] aMergeList, out List<long> aDeletedRefIDs)
        {
            bool bChanded = false;
            // The value repeats the key so that the Values collection can be copied into
            // aDeletedRefIDs.
            Dictionary<long, long> RemoveRefIDs = new Dictionary<long, long>(Count);
            lock (m_Lock)
            {
                foreach (TPBXPhonebookDataEntryBase Entry in Values)
                {
                    RemoveRefIDs.Add(Entry.m_lRefID, Entry.m_lRefID);
                }
            }
            // The lock is taken again for each item, so other threads can run between items.
            foreach (TPBXPhonebookDataEntryBase newEntry in aMergeList)
            {
                lock (m_Lock)
                {
                    bool bFoundInMap = false;
                    if (m_dEntityElementsMap.ContainsKey(newEntry.m_EntityID))
                    {
                        foreach (long refID in m_dEntityElementsMap[newEntry.m_EntityID])
                        {
                            // The entry types' own Equals decides whether an incoming entry
                            // matches an existing one.
                            if (this[refID].Equals(newEntry))
                            {
                                RemoveRefIDs.Remove(refID);
                                bFoundInMap = true;
                                this[refID].SetData(newEntry);
                                break;
                            }
                        }
                    }
                    if (!bFoundInMap)
                    {
                        // New Entry -> add it
                        Add(newEntry);
                        newEntry.Notify(false);
                        bChanded = true;
                    }
                }
            }
            foreach (long lRefID in RemoveRefIDs.Keys)
            {
                lock (m_Lock)
                {
                    // The entry may have been removed by another thread between the lock sections,
                    // so it is checked before this[lRefID] is read.
                    if (ContainsKey(lRefID))
                    {
                        TPBXPhonebookDataEntryBase entry = this[lRefID];
                        Remove(entry);
                    }
                }
            }
            aDeletedRefIDs = new List<long>(RemoveRefIDs.Values);
            PhonebookManager.ClassTrace.TraceInfo("MergeList", "{0} new or old entries, {1} removed entries", aMergeList.Length, aDeletedRefIDs.Count);

            return bChanded;
        }
        /// <summary>
        /// Only entities that have a primary entry appear in the result. Each result is paired with
        /// the other entries stored under the same entity.
        /// </summary>
        public PBXPhonebookDataEntry2[] GetAllEntries()
        {
            lock (m_Lock)
            {
                List<PBXPhonebookDataEntry2> entryList = new List<PBXPhonebookDataEntry2>(m_dEntityMap.Count);
                foreach (TPBXPhonebookDataEntryBase pbEntry in m_dEntityMap.Values)
                {
                    if (m_dEntityElementsMap.ContainsKey(pbEntry.m_EntityID))
                    {
                        List<TPBXPhonebookDataEntryBase> itemList = new List<TPBXPhonebookDataEntryBase>(m_dEntityElementsMap[pbEntry.m_EntityID].Count);
                        foreach (long lRefID in m_dEntityElementsMap[pbEntry.m_EntityID])
                        {
                            // Leaves out the entry that Equals the primary one, so the primary
                            // entry is not repeated among its own items.
                            if (!this[lRefID].Equals(pbEntry))
                            {
                                itemList.Add(this[lRefID]);
                            }
                        }
                        entryList.Add(new PBXPhonebookDataEntry2(pbEntry, itemList.ToArray()));
                    }
                }
                return entryList.ToArray();
            }
        }
    }
}
