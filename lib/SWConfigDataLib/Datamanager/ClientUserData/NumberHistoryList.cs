/*
 * Data contracts for a user's history of dialed numbers; the list holds its entries, and each
 * entry refers back to it through NumberHistoryListID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SWConfigDataLib.Datamanager.ClientUserData
{
    /// <summary>A user's list of recently dialed numbers, as the phone clients exchange it.</summary>
    [DataContract]
    public class NumberHistoryList
    {
        [DataMember] public int NumberHistoryListID { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public DateTime Created { get; set; }
        [DataMember] public DateTime Updated { get; set; }
        [DataMember] public DateTime? Imported { get; set; }
        /// <summary>
        /// Nothing in these classes keeps the number of entries within MaxHistoryCount.
        /// </summary>
        [DataMember] public int MaxHistoryCount { get; set; }
        /// <summary>
        /// DataContractSerializer skips this initializer, so a received list without the member has
        /// null here rather than an empty list.
        /// </summary>
        [DataMember] public List<NumberHistoryListEntry> NumberHistoryListEntries { get; set; } = new List<NumberHistoryListEntry>();
    }

    [DataContract]
    public class NumberHistoryListEntry
    {
        [DataMember] public int NumberHistoryListEntryID { get; set; }
        [DataMember] public int NumberHistoryListID { get; set; }
        [DataMember] public int HistoryNumber { get; set; }
        [DataMember] public string DialNumber { get; set; }
    }
}
