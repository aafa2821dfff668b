// Typed DataSet DataSetGroups: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetGroups : TypedDataSet
    {
        /// <summary>
        /// The base constructor receives the dataset name and one instance of each table. C# runs
        /// it before this body, so all five tables are already registered when the Relate calls
        /// below name them.
        /// </summary>
        public DataSetGroups() : base("DataSetGroups", new GroupsDataTable(), new MembershipDataTable(), new InternalNumbersDataTable(), new SubstitutedNumbersDataTable(), new SignalRelationsDataTable())
        {
            // Each Relate call gives the relation name, the parent table and column, and then the
            // child table and column. GroupsRow passes the same relation names to Children, so the
            // strings on both sides must stay identical.
            Relate("FK_Groups_Membership", "Groups", "GroupID", "Membership", "GroupID");
            Relate("FK_Groups_InternalNumbers", "Groups", "GroupID", "InternalNumbers", "GroupID");
            Relate("FK_Groups_SubstitutedNumbers", "Groups", "GroupID", "SubstitutedNumbers", "GroupID");
            // The child column is spelled GroupId here, matching the SignalRelations column list.
            // The other three child tables use GroupID.
            Relate("FK_Groups_SignalRelations", "Groups", "GroupID", "SignalRelations", "GroupId");
        }

        /// <summary>
        /// Looks the table up by the name given in its own constructor, so both strings must agree.
        /// The other table properties in these datasets follow the same pattern.
        /// </summary>
        public GroupsDataTable Groups => Table<GroupsDataTable>("Groups");

        public class GroupsDataTable : TypedTable<GroupsRow>
        {
            /// <summary>
            /// The arguments are the table name, the key column, and a space-separated list of
            /// name:type columns, each with an optional suffix. In this table, the nine columns
            /// written without ! are exactly the ones GroupsRow offers Is...Null and Set...Null
            /// helpers for. GroupID is the only column marked +.
            /// </summary>
            public GroupsDataTable() : base("Groups", "GroupID", "GroupID:int+ Name:string! Comment:string InternalName:string ProfileID:int! LocationID:int! IsEveryoneGroup:bool CallingType:int! CallingTimeout:int! LastCalledPosition:int! AllowMemCalls:bool! EMailAddr:string RemoteInquiryPinHash:string Salt:string PlayAnnouncement:bool! RecordVoiceMessage:bool! AnnouncementFile:string MaxVoiceRecLen:int RecordingCodec:byte RemoteInquiryEnabled:bool! VoiceTranscriptionEnabled:bool!") { }
            /// <summary>
            /// Creates a row carrying this table's columns through the base class. The row is not
            /// part of Rows until it is handed to AddGroupsRow.
            /// </summary>
            public GroupsRow NewGroupsRow() => NewTypedRow();
            /// <summary>
            /// Rows.Add puts the row into the table's DataRowCollection, so the usual DataTable
            /// rules apply: a row that already belongs to a table cannot be added again.
            /// </summary>
            public void AddGroupsRow(GroupsRow row) => Rows.Add(row);
            /// <summary>
            /// Looks a group up by its GroupID key value through the inherited Find.
            /// </summary>
            public GroupsRow FindByGroupID(int groupID) => Find(groupID);
        }

        /// <summary>
        /// Each property reads its column through F, using the declared column type as the generic
        /// argument, and writes through the inherited indexer. The column name string in the getter
        /// and setter must match the column list exactly.
        /// </summary>
        public class GroupsRow : TypedRow
        {
            /// <summary>
            /// A DataRowBuilder is only handed out by the DataTable machinery, so callers obtain
            /// rows from the table rather than constructing them.
            /// </summary>
            internal GroupsRow(DataRowBuilder builder) : base(builder) { }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Comment { get => F<string>("Comment"); set => this["Comment"] = value; }
            public string InternalName { get => F<string>("InternalName"); set => this["InternalName"] = value; }
            public int ProfileID { get => F<int>("ProfileID"); set => this["ProfileID"] = value; }
            public int LocationID { get => F<int>("LocationID"); set => this["LocationID"] = value; }
            public bool IsEveryoneGroup { get => F<bool>("IsEveryoneGroup"); set => this["IsEveryoneGroup"] = value; }
            public int CallingType { get => F<int>("CallingType"); set => this["CallingType"] = value; }
            public int CallingTimeout { get => F<int>("CallingTimeout"); set => this["CallingTimeout"] = value; }
            public int LastCalledPosition { get => F<int>("LastCalledPosition"); set => this["LastCalledPosition"] = value; }
            public bool AllowMemCalls { get => F<bool>("AllowMemCalls"); set => this["AllowMemCalls"] = value; }
            public string EMailAddr { get => F<string>("EMailAddr"); set => this["EMailAddr"] = value; }
            public string RemoteInquiryPinHash { get => F<string>("RemoteInquiryPinHash"); set => this["RemoteInquiryPinHash"] = value; }
            public string Salt { get => F<string>("Salt"); set => this["Salt"] = value; }
            public bool PlayAnnouncement { get => F<bool>("PlayAnnouncement"); set => this["PlayAnnouncement"] = value; }
            public bool RecordVoiceMessage { get => F<bool>("RecordVoiceMessage"); set => this["RecordVoiceMessage"] = value; }
            public string AnnouncementFile { get => F<string>("AnnouncementFile"); set => this["AnnouncementFile"] = value; }
            public int MaxVoiceRecLen { get => F<int>("MaxVoiceRecLen"); set => this["MaxVoiceRecLen"] = value; }
            /// <summary>
            /// Typed as byte, matching RecordingCodec:byte in the column list, unlike the int
            /// columns around it.
            /// </summary>
            public byte RecordingCodec { get => F<byte>("RecordingCodec"); set => this["RecordingCodec"] = value; }
            public bool RemoteInquiryEnabled { get => F<bool>("RemoteInquiryEnabled"); set => this["RemoteInquiryEnabled"] = value; }
            public bool VoiceTranscriptionEnabled { get => F<bool>("VoiceTranscriptionEnabled"); set => this["VoiceTranscriptionEnabled"] = value; }
            /// <summary>
            /// These pairs cover the nine columns declared without !. Test IsXNull before reading
            /// the matching property, and use SetXNull to store DBNull.Value, which is the value
            /// IsXNull tests for.
            /// </summary>
            public bool IsAnnouncementFileNull() => IsNull("AnnouncementFile");
            public void SetAnnouncementFileNull() => this["AnnouncementFile"] = DBNull.Value;
            public bool IsCommentNull() => IsNull("Comment");
            public void SetCommentNull() => this["Comment"] = DBNull.Value;
            public bool IsEMailAddrNull() => IsNull("EMailAddr");
            public void SetEMailAddrNull() => this["EMailAddr"] = DBNull.Value;
            public bool IsInternalNameNull() => IsNull("InternalName");
            public void SetInternalNameNull() => this["InternalName"] = DBNull.Value;
            /// <summary>
            /// IsEveryoneGroup is the only bool column here with null helpers, because it is the
            /// only bool declared without !.
            /// </summary>
            public bool IsIsEveryoneGroupNull() => IsNull("IsEveryoneGroup");
            public void SetIsEveryoneGroupNull() => this["IsEveryoneGroup"] = DBNull.Value;
            public bool IsMaxVoiceRecLenNull() => IsNull("MaxVoiceRecLen");
            public void SetMaxVoiceRecLenNull() => this["MaxVoiceRecLen"] = DBNull.Value;
            public bool IsRecordingCodecNull() => IsNull("RecordingCodec");
            public void SetRecordingCodecNull() => this["RecordingCodec"] = DBNull.Value;
            public bool IsRemoteInquiryPinHashNull() => IsNull("RemoteInquiryPinHash");
            public void SetRemoteInquiryPinHashNull() => this["RemoteInquiryPinHash"] = DBNull.Value;
            public bool IsSaltNull() => IsNull("Salt");
            public void SetSaltNull() => this["Salt"] = DBNull.Value;
            /// <summary>
            /// These four getters return child rows through the relations set up in the
            /// constructor. Each relation name must match one passed to Relate there, or the lookup
            /// targets a relation that does not exist.
            /// </summary>
            public MembershipRow[] GetMembershipRows() => Children<MembershipRow>("FK_Groups_Membership");
            public InternalNumbersRow[] GetInternalNumbersRows() => Children<InternalNumbersRow>("FK_Groups_InternalNumbers");
            public SubstitutedNumbersRow[] GetSubstitutedNumbersRows() => Children<SubstitutedNumbersRow>("FK_Groups_SubstitutedNumbers");
            public SignalRelationsRow[] GetSignalRelationsRows() => Children<SignalRelationsRow>("FK_Groups_SignalRelations");
        }

        /// <summary>
        /// Membership links users to groups and hangs under Groups through FK_Groups_Membership.
        /// </summary>
        public MembershipDataTable Membership => Table<MembershipDataTable>("Membership");

        public class MembershipDataTable : TypedTable<MembershipRow>
        {
            /// <summary>
            /// The key argument lists UserID and GroupID separated by a comma, so the pair of
            /// values forms the key rather than either column alone. Both columns are declared with
            /// !.
            /// </summary>
            public MembershipDataTable() : base("Membership", "UserID,GroupID", "UserID:int! GroupID:int! Position:int CallDeliveryDisabled:bool") { }
        }

        public class MembershipRow : TypedRow
        {
            internal MembershipRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Only the two key columns have typed properties. Position and CallDeliveryDisabled
            /// are reached through the inherited indexer.
            /// </summary>
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public InternalNumbersDataTable InternalNumbers => Table<InternalNumbersDataTable>("InternalNumbers");

        public class InternalNumbersDataTable : TypedTable<InternalNumbersRow>
        {
            /// <summary>
            /// This column list is identical to the InternalNumbers table in
            /// DataSetInternalNumbers, but this dataset relates the table to Groups only, through
            /// GroupID. UserID and GroupID are both declared without !.
            /// </summary>
            public InternalNumbersDataTable() : base("InternalNumbers", "InternalNumberID", "InternalNumberID:int+ Number:string! Hide:bool! UserID:int GroupID:int IsFaxNumber:bool!") { }
        }

        public class InternalNumbersRow : TypedRow
        {
            internal InternalNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
        }

        public SubstitutedNumbersDataTable SubstitutedNumbers => Table<SubstitutedNumbersDataTable>("SubstitutedNumbers");

        public class SubstitutedNumbersDataTable : TypedTable<SubstitutedNumbersRow>
        {
            /// <summary>
            /// InternalNumberID is declared with ! here, while UserID and GroupID are not. The
            /// table joins Groups through GroupID.
            /// </summary>
            public SubstitutedNumbersDataTable() : base("SubstitutedNumbers", "SubstitutedNumberID", "SubstitutedNumberID:int+ InternalNumberID:int! UserID:int GroupID:int") { }
        }

        public class SubstitutedNumbersRow : TypedRow
        {
            internal SubstitutedNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int SubstitutedNumberID { get => F<int>("SubstitutedNumberID"); set => this["SubstitutedNumberID"] = value; }
        }

        public SignalRelationsDataTable SignalRelations => Table<SignalRelationsDataTable>("SignalRelations");

        public class SignalRelationsDataTable : TypedTable<SignalRelationsRow>
        {
            /// <summary>
            /// Most ID columns here use Id (UserId, GroupId, SignalToUserId, SignalToGroupId,
            /// SignalToSiteId, SiteId), while SigRelID and GlobalID keep ID. Code that indexes
            /// these columns by name must use this exact spelling. GlobalID is the only Guid column
            /// in the dataset.
            /// </summary>
            public SignalRelationsDataTable() : base("SignalRelations", "SigRelID", "SigRelID:int+ UserId:int GroupId:int Type:int! SignalToUserId:int SignalToGroupId:int SignalToSiteId:int! SiteId:int! GlobalID:Guid") { }
        }

        public class SignalRelationsRow : TypedRow
        {
            internal SignalRelationsRow(DataRowBuilder builder) : base(builder) { }
            public int SigRelID { get => F<int>("SigRelID"); set => this["SigRelID"] = value; }
        }
    }
}
