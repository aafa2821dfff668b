using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SWConfigDataClientLib.Proxies.Groups
{
    /// <summary>
    /// Client side of the store's group facade (IGroupEnum): the operations the clients call, under
    /// the server contract's name, operation and parameter names.
    /// </summary>
    [ServiceContract(Name = "IGroupEnum", Namespace = "http://tempuri.org/")]
    public interface IGroupEnum
    {
        [OperationContract]
        TGroupEnum ExecuteNameFilter(string szFilter, bool forUpdate);

        [OperationContract]
        void updateEnum(ref TGroupEnum tEnum);

        [OperationContract]
        void updateEntry(ref GroupEntry tEntry, bool validateAndSave);
    }

    /// <summary>
    /// Proxy of the group facade. PrimaryCollection holds the groups read or to be added; Update sends
    /// them all (with their membership changes) and takes over what the store saved, in the same
    /// entry objects.
    /// </summary>
    public class GroupEnum : ClientBase<IGroupEnum>
    {
        public GroupEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public List<GroupEntry> PrimaryCollection { get; } = new List<GroupEntry>();

        /// <summary>Reads the groups whose name matches the filter, bound for update.</summary>
        public void ExecuteNameFilter(string name)
        {
            PrimaryCollection.Clear();
            PrimaryCollection.AddRange(Bind(Channel.ExecuteNameFilter(name, true).GroupsEntries));
        }

        public void Update()
        {
            var tEnum = new TGroupEnum { GroupsEntries = PrimaryCollection.ToArray(), GroupsDeletedEntries = new GroupEntry[0] };
            Channel.updateEnum(ref tEnum);
            var saved = tEnum.GroupsEntries ?? new GroupEntry[0];
            for (int i = 0; i < saved.Length && i < PrimaryCollection.Count; i++)
            {
                PrimaryCollection[i].CopyFrom(saved[i]);
            }
        }

        internal void UpdateEntry(GroupEntry entry, bool validateAndSave)
        {
            var sent = entry;
            Channel.updateEntry(ref sent, validateAndSave);
            entry.CopyFrom(sent);
        }

        private IEnumerable<GroupEntry> Bind(GroupEntry[] entries)
        {
            foreach (var entry in entries ?? new GroupEntry[0])
            {
                entry.Owner = this;
                yield return entry;
            }
        }
    }

    [DataContract(Namespace = TGroupEnum.Namespace)]
    public class TGroupEnum
    {
        internal const string Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.Groups";

        [DataMember] public GroupEntry[] GroupsEntries;
        [DataMember] public GroupEntry[] GroupsDeletedEntries;
    }

    /// <summary>
    /// One group (a row of the Groups table) with its members. A new entry has no GroupID until the
    /// store saved it. The columns this client doesn't name are kept as the store sent them and sent
    /// back unchanged.
    /// </summary>
    [DataContract(Name = "TGroupEnum.TGroupEntry", Namespace = TGroupEnum.Namespace)]
    public class GroupEntry : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(Name = "m_DataRowId")] private Guid dataRowId;
        [DataMember(Name = "m_GroupID")] public int GroupID;
        [DataMember(Name = "m_GroupID_Is_Null")] private bool groupIdIsNull;
        [DataMember(Name = "m_Name")] public string Name;
        [DataMember(Name = "m_Comment")] public string Comment;
        [DataMember(Name = "m_TMembershipEnum")] private MembershipEntryCollection members = new MembershipEntryCollection();

        internal GroupEnum Owner;

        public MembershipEntryCollection MembershipEntryCollection => members ?? (members = new MembershipEntryCollection());

        public void SetDefaultValues()
        {
            GroupID = 0;
            groupIdIsNull = true;
            Name = string.Empty;
            Comment = string.Empty;
            members = new MembershipEntryCollection();
        }

        /// <summary>Saves this group (and its membership changes) through the facade that read it.</summary>
        public void Update(bool validateAndSave)
        {
            if (Owner == null)
            {
                throw new InvalidOperationException("The group was not read through a group facade.");
            }
            Owner.UpdateEntry(this, validateAndSave);
        }

        internal void CopyFrom(GroupEntry saved)
        {
            dataRowId = saved.dataRowId;
            GroupID = saved.GroupID;
            groupIdIsNull = saved.groupIdIsNull;
            Name = saved.Name;
            Comment = saved.Comment;
            members = saved.members ?? new MembershipEntryCollection();
            ExtensionData = saved.ExtensionData;
        }
    }

    /// <summary>
    /// The members of a group (TMembershipEnum): the current ones and those removed since the group was
    /// read, which the next update deletes.
    /// </summary>
    [DataContract(Name = "TMembershipEnum", Namespace = TGroupEnum.Namespace)]
    public class MembershipEntryCollection
    {
        [DataMember] private MembershipEntry[] MembershipEntries = new MembershipEntry[0];
        [DataMember] private MembershipEntry[] MembershipDeletedEntries = new MembershipEntry[0];

        public int Count => Entries.Length;

        public MembershipEntry this[int index] => Entries[index];

        private MembershipEntry[] Entries => MembershipEntries ?? (MembershipEntries = new MembershipEntry[0]);

        public void Add(MembershipEntry entry) => MembershipEntries = Entries.Concat(new[] { entry }).ToArray();

        public void Remove(MembershipEntry entry)
        {
            if (entry == null || !Entries.Contains(entry))
            {
                return;
            }
            MembershipEntries = Entries.Where(e => e != entry).ToArray();
            MembershipDeletedEntries = (MembershipDeletedEntries ?? new MembershipEntry[0]).Concat(new[] { entry }).ToArray();
        }

        public bool ContainsObjectByPrimaryKey(int userID, int groupID) => GetObjectByPrimaryKey(userID, groupID) != null;

        public MembershipEntry GetObjectByPrimaryKey(int userID, int groupID) =>
            Entries.FirstOrDefault(e => e.UserID == userID && e.GroupID == groupID);
    }

    /// <summary>A user's membership in a group (a row of the Membership table).</summary>
    [DataContract(Name = "TMembershipEnum.TMembershipEntry", Namespace = TGroupEnum.Namespace)]
    public class MembershipEntry : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(Name = "m_DataRowId")] private Guid dataRowId;
        [DataMember(Name = "m_UserID")] public int UserID;
        [DataMember(Name = "m_GroupID")] public int GroupID;
        [DataMember(Name = "m_Position")] public int Position;

        public void SetDefaultValues()
        {
            UserID = 0;
            GroupID = 0;
            Position = 0;
        }
    }
}
