// Typed DataSet DataSetSyncManager: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetSyncManager : TypedDataSet
    {
        /// <summary>
        /// Registers twenty tables. SyncPorts and the External tables are children of
        /// ConnectedSites. LocalUserList and LocalGroupList are parents of their number lists, and
        /// LocalGroupList of Membership. The Global tables, SignalRelations, UserPresenceData,
        /// SyncPortsView and LocalUserEmailAddressList take part in no relation.
        /// </summary>
        public DataSetSyncManager() : base("DataSetSyncManager", new ConnectedSitesDataTable(), new SyncPortsDataTable(), new SyncPortsViewDataTable(), new ExternalUsersDataTable(), new ExternalGroupDataTable(), new ExternalMembershipDataTable(), new ExternalNumbersDataTable(), new ExternalUserEmailAddressesDataTable(), new SignalRelationsDataTable(), new MembershipDataTable(), new UserPresenceDataDataTable(), new GlobalUserListDataTable(), new GlobalGroupListDataTable(), new GlobalNumberListDataTable(), new GlobalUserEmailAddressListDataTable(), new LocalUserListDataTable(), new LocalGroupListDataTable(), new LocalUserNumberListDataTable(), new LocalGroupNumberListDataTable(), new LocalUserEmailAddressListDataTable())
        {
            // Six relations share ConnectedSites.ConnectedIpPbxID as parent key, which carries +,
            // while each child's ConnectedIpPbxID carries ! with the same int type. The relation
            // names are repeated verbatim in the Children and Parent calls on the rows, so a
            // rename must change both places.
            Relate("FK_ConnectedSites_SyncPorts", "ConnectedSites", "ConnectedIpPbxID", "SyncPorts", "ConnectedIpPbxID");
            Relate("FK_ConnectedSites_ExternalUsers", "ConnectedSites", "ConnectedIpPbxID", "ExternalUsers", "ConnectedIpPbxID");
            Relate("FK_ConnectedSites_ExternalGroup", "ConnectedSites", "ConnectedIpPbxID", "ExternalGroup", "ConnectedIpPbxID");
            Relate("FK_ConnectedSites_ExternalMembership", "ConnectedSites", "ConnectedIpPbxID", "ExternalMembership", "ConnectedIpPbxID");
            Relate("FK_ConnectedSites_ExternalNumbers", "ConnectedSites", "ConnectedIpPbxID", "ExternalNumbers", "ConnectedIpPbxID");
            Relate("FK_ConnectedSites_ExternalUserEmailAddresses", "ConnectedSites", "ConnectedIpPbxID", "ExternalUserEmailAddresses", "ConnectedIpPbxID");
            // The local relations join on UserID and GroupID. Membership hangs off LocalGroupList
            // by GroupID alone, although its own key is the pair UserID,GroupID.
            Relate("FK_LocalUserList_LocalUserNumberList", "LocalUserList", "UserID", "LocalUserNumberList", "UserID");
            Relate("FK_LocalGroupList_LocalGroupNumberList", "LocalGroupList", "GroupID", "LocalGroupNumberList", "GroupID");
            Relate("FK_LocalGroupList_Membership", "LocalGroupList", "GroupID", "Membership", "GroupID");
        }

        /// <summary>
        /// Looks the table up by the name "ConnectedSites" given in its constructor.
        /// </summary>
        public ConnectedSitesDataTable ConnectedSites => Table<ConnectedSitesDataTable>("ConnectedSites");

        public class ConnectedSitesDataTable : TypedTable<ConnectedSitesRow>
        {
            /// <summary>
            /// ConnectedIpPbxID, with +, is the key and the parent column of all six site
            /// relations. InstanceId and InstanceIdSignature are the only columns without !, and
            /// both have null helpers. The schema type bytes surfaces as byte[] on the row.
            /// </summary>
            public ConnectedSitesDataTable() : base("ConnectedSites", "ConnectedIpPbxID", "ConnectedIpPbxID:int+ SIPRealm:string! LastConfirmation:DateTime! SiteGUID:Guid! IsLocalSite:bool! MasterServer:string! StandbyServer:string! InstanceId:string InstanceIdSignature:bytes") { }
            /// <summary>
            /// There are two ways to add a site: NewConnectedSitesRow plus
            /// AddConnectedSitesRow(row) for a row filled field by field, or the value overload
            /// below.
            /// </summary>
            public ConnectedSitesRow NewConnectedSitesRow() => NewTypedRow();
            public void AddConnectedSitesRow(ConnectedSitesRow row) => Rows.Add(row);
            /// <summary>
            /// Arguments follow the schema order with ConnectedIpPbxID left out: realm,
            /// confirmation time, site GUID, local flag, master and standby server, then the two
            /// instance fields.
            /// </summary>
            public ConnectedSitesRow AddConnectedSitesRow(string SIPRealm, DateTime LastConfirmation, Guid SiteGUID, bool IsLocalSite, string MasterServer, string StandbyServer, string InstanceId, byte[] InstanceIdSignature) => AddValues(SIPRealm, LastConfirmation, SiteGUID, IsLocalSite, MasterServer, StandbyServer, InstanceId, InstanceIdSignature);
        }

        public class ConnectedSitesRow : TypedRow
        {
            internal ConnectedSitesRow(DataRowBuilder builder) : base(builder) { }
            public int ConnectedIpPbxID { get => F<int>("ConnectedIpPbxID"); set => this["ConnectedIpPbxID"] = value; }
            public string SIPRealm { get => F<string>("SIPRealm"); set => this["SIPRealm"] = value; }
            public DateTime LastConfirmation { get => F<DateTime>("LastConfirmation"); set => this["LastConfirmation"] = value; }
            public Guid SiteGUID { get => F<Guid>("SiteGUID"); set => this["SiteGUID"] = value; }
            public bool IsLocalSite { get => F<bool>("IsLocalSite"); set => this["IsLocalSite"] = value; }
            public string MasterServer { get => F<string>("MasterServer"); set => this["MasterServer"] = value; }
            public string StandbyServer { get => F<string>("StandbyServer"); set => this["StandbyServer"] = value; }
            public string InstanceId { get => F<string>("InstanceId"); set => this["InstanceId"] = value; }
            public byte[] InstanceIdSignature { get => F<byte[]>("InstanceIdSignature"); set => this["InstanceIdSignature"] = value; }
            /// <summary>
            /// InstanceId and its signature each have their own null pair. The Set methods write
            /// DBNull.Value, and the Is methods report that state so it can be told from a stored
            /// value.
            /// </summary>
            public bool IsInstanceIdNull() => IsNull("InstanceId");
            public void SetInstanceIdNull() => this["InstanceId"] = DBNull.Value;
            public bool IsInstanceIdSignatureNull() => IsNull("InstanceIdSignature");
            public void SetInstanceIdSignatureNull() => this["InstanceIdSignature"] = DBNull.Value;
            /// <summary>
            /// These return child rows through relations named in the constructor. Only SyncPorts
            /// and ExternalNumbers have such accessors; the other four site relations are reached
            /// by their names.
            /// </summary>
            public SyncPortsRow[] GetSyncPortsRows() => Children<SyncPortsRow>("FK_ConnectedSites_SyncPorts");
            public ExternalNumbersRow[] GetExternalNumbersRows() => Children<ExternalNumbersRow>("FK_ConnectedSites_ExternalNumbers");
        }

        public SyncPortsDataTable SyncPorts => Table<SyncPortsDataTable>("SyncPorts");

        public class SyncPortsDataTable : TypedTable<SyncPortsRow>
        {
            /// <summary>
            /// PortID is both the key and a ! column rather than +, so AddSyncPortsRow takes it
            /// from the caller. CallbackIpAddress is the only column allowed to be empty.
            /// </summary>
            public SyncPortsDataTable() : base("SyncPorts", "PortID", "PortID:int! ConnectedIpPbxID:int! Hops:int! Timestamp:long! RoutingIpPbxID:int! CallbackIpAddress:string") { }
            /// <summary>
            /// Argument order matches the schema: PortID first, then the parent ConnectedSitesRow
            /// in the ConnectedIpPbxID slot, then hops, timestamp, routing ID and callback address.
            /// </summary>
            public SyncPortsRow AddSyncPortsRow(int PortID, ConnectedSitesRow connectedSitesRow, int Hops, long Timestamp, int RoutingIpPbxID, string CallbackIpAddress) => AddValues(PortID, connectedSitesRow, Hops, Timestamp, RoutingIpPbxID, CallbackIpAddress);
        }

        public class SyncPortsRow : TypedRow
        {
            internal SyncPortsRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            /// <summary>
            /// Holds the parent site's key; FK_ConnectedSites_SyncPorts matches on it.
            /// </summary>
            public int ConnectedIpPbxID { get => F<int>("ConnectedIpPbxID"); set => this["ConnectedIpPbxID"] = value; }
            public int Hops { get => F<int>("Hops"); set => this["Hops"] = value; }
            public long Timestamp { get => F<long>("Timestamp"); set => this["Timestamp"] = value; }
            public int RoutingIpPbxID { get => F<int>("RoutingIpPbxID"); set => this["RoutingIpPbxID"] = value; }
            public string CallbackIpAddress { get => F<string>("CallbackIpAddress"); set => this["CallbackIpAddress"] = value; }
            public bool IsCallbackIpAddressNull() => IsNull("CallbackIpAddress");
            /// <summary>
            /// The getter and setter both go through FK_ConnectedSites_SyncPorts, so the parent
            /// returned is the site whose ConnectedIpPbxID equals this row's.
            /// </summary>
            public ConnectedSitesRow ConnectedSitesRow { get => Parent<ConnectedSitesRow>("FK_ConnectedSites_SyncPorts"); set => SetParent("FK_ConnectedSites_SyncPorts", value); }
        }

        public SyncPortsViewDataTable SyncPortsView => Table<SyncPortsViewDataTable>("SyncPortsView");

        public class SyncPortsViewDataTable : TypedTable<SyncPortsViewRow>
        {
            /// <summary>
            /// Repeats SyncPorts' six columns and key, then adds SiteConnectionType,
            /// PortBundleType, SyncDataType and Enabled, all without !. No relation joins it to
            /// ConnectedSites, and its row wraps only PortID and SiteConnectionType.
            /// </summary>
            public SyncPortsViewDataTable() : base("SyncPortsView", "PortID", "PortID:int! ConnectedIpPbxID:int! Hops:int! Timestamp:long! RoutingIpPbxID:int! CallbackIpAddress:string SiteConnectionType:int PortBundleType:int SyncDataType:int Enabled:bool") { }
        }

        public class SyncPortsViewRow : TypedRow
        {
            internal SyncPortsViewRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public int SiteConnectionType { get => F<int>("SiteConnectionType"); set => this["SiteConnectionType"] = value; }
        }

        public ExternalUsersDataTable ExternalUsers => Table<ExternalUsersDataTable>("ExternalUsers");

        public class ExternalUsersDataTable : TypedTable<ExternalUsersRow>
        {
            /// <summary>
            /// ExternalUserID, with +, is the key. UserID is a separate ! column, so two rows may
            /// share a UserID as long as their ExternalUserID differs. LoginDeviceType is int here
            /// but byte in LocalUserList, so copying between the two needs a conversion.
            /// </summary>
            public ExternalUsersDataTable() : base("ExternalUsers", "ExternalUserID", "ExternalUserID:int+ ConnectedIpPbxID:int! UserID:int! Name:string! TimeStamp:long! Comment:string EMailAddr:string LoginDeviceType:int ChatUserId:string") { }
            /// <summary>
            /// Takes the parent ConnectedSitesRow in the ConnectedIpPbxID slot, followed by the
            /// remaining columns in schema order. ExternalUserID is omitted.
            /// </summary>
            public ExternalUsersRow AddExternalUsersRow(ConnectedSitesRow connectedSitesRow, int UserID, string Name, long TimeStamp, string Comment, string EMailAddr, int LoginDeviceType, string ChatUserId) => AddValues(connectedSitesRow, UserID, Name, TimeStamp, Comment, EMailAddr, LoginDeviceType, ChatUserId);
        }

        public class ExternalUsersRow : TypedRow
        {
            internal ExternalUsersRow(DataRowBuilder builder) : base(builder) { }
            public int ExternalUserID { get => F<int>("ExternalUserID"); set => this["ExternalUserID"] = value; }
            /// <summary>
            /// Holds the parent site's key for FK_ConnectedSites_ExternalUsers. The row has no
            /// typed parent accessor, so the site is found through this value.
            /// </summary>
            public int ConnectedIpPbxID { get => F<int>("ConnectedIpPbxID"); set => this["ConnectedIpPbxID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public long TimeStamp { get => F<long>("TimeStamp"); set => this["TimeStamp"] = value; }
            public string Comment { get => F<string>("Comment"); set => this["Comment"] = value; }
            public string EMailAddr { get => F<string>("EMailAddr"); set => this["EMailAddr"] = value; }
            public int LoginDeviceType { get => F<int>("LoginDeviceType"); set => this["LoginDeviceType"] = value; }
            public string ChatUserId { get => F<string>("ChatUserId"); set => this["ChatUserId"] = value; }
            /// <summary>
            /// Comment, EMailAddr, LoginDeviceType and ChatUserId are the columns without !. Only
            /// Comment and EMailAddr also have Set...Null helpers.
            /// </summary>
            public bool IsChatUserIdNull() => IsNull("ChatUserId");
            public bool IsCommentNull() => IsNull("Comment");
            public void SetCommentNull() => this["Comment"] = DBNull.Value;
            public bool IsEMailAddrNull() => IsNull("EMailAddr");
            public void SetEMailAddrNull() => this["EMailAddr"] = DBNull.Value;
            public bool IsLoginDeviceTypeNull() => IsNull("LoginDeviceType");
        }

        public ExternalGroupDataTable ExternalGroup => Table<ExternalGroupDataTable>("ExternalGroup");

        public class ExternalGroupDataTable : TypedTable<ExternalGroupRow>
        {
            /// <summary>
            /// Here Name comes before Timestamp and GroupID, and the column is spelled Timestamp,
            /// not TimeStamp as in ExternalUsers. The AddExternalGroupRow arguments follow this
            /// order after the parent row.
            /// </summary>
            public ExternalGroupDataTable() : base("ExternalGroup", "ExternalGroupID", "ExternalGroupID:int+ ConnectedIpPbxID:int! Name:string! Timestamp:long! GroupID:int! Comment:string") { }
            public ExternalGroupRow AddExternalGroupRow(ConnectedSitesRow connectedSitesRow, string Name, long Timestamp, int GroupID, string Comment) => AddValues(connectedSitesRow, Name, Timestamp, GroupID, Comment);
        }

        public class ExternalGroupRow : TypedRow
        {
            internal ExternalGroupRow(DataRowBuilder builder) : base(builder) { }
            public int ExternalGroupID { get => F<int>("ExternalGroupID"); set => this["ExternalGroupID"] = value; }
            public int ConnectedIpPbxID { get => F<int>("ConnectedIpPbxID"); set => this["ConnectedIpPbxID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public long Timestamp { get => F<long>("Timestamp"); set => this["Timestamp"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public ExternalMembershipDataTable ExternalMembership => Table<ExternalMembershipDataTable>("ExternalMembership");

        public class ExternalMembershipDataTable : TypedTable<ExternalMembershipRow>
        {
            /// <summary>
            /// The key is all three columns together, so there is one row per site, user and group
            /// triple. The same user and group pair may recur under a different ConnectedIpPbxID.
            /// </summary>
            public ExternalMembershipDataTable() : base("ExternalMembership", "ConnectedIpPbxID,UserID,GroupID", "ConnectedIpPbxID:int! UserID:int! GroupID:int!") { }
            public ExternalMembershipRow AddExternalMembershipRow(ConnectedSitesRow connectedSitesRow, int UserID, int GroupID) => AddValues(connectedSitesRow, UserID, GroupID);
        }

        public class ExternalMembershipRow : TypedRow
        {
            internal ExternalMembershipRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Part of the composite key and also the child column of
            /// FK_ConnectedSites_ExternalMembership.
            /// </summary>
            public int ConnectedIpPbxID { get => F<int>("ConnectedIpPbxID"); set => this["ConnectedIpPbxID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public ExternalNumbersDataTable ExternalNumbers => Table<ExternalNumbersDataTable>("ExternalNumbers");

        public class ExternalNumbersDataTable : TypedTable<ExternalNumbersRow>
        {
            /// <summary>
            /// All columns carry !. OwnerType and OwnerID are plain values with no relation behind
            /// them, and only ConnectedIpPbxID ties a row to another table.
            /// </summary>
            public ExternalNumbersDataTable() : base("ExternalNumbers", "ExternalNumberID", "ExternalNumberID:int+ ConnectedIpPbxID:int! OwnerType:short! OwnerID:int! IsInternal:bool! Number:string! IsFaxNumber:bool! Hide:bool!") { }
            /// <summary>
            /// Parent row first, then OwnerType, OwnerID, IsInternal, Number, IsFaxNumber and Hide
            /// in schema order. ExternalNumberID is left out.
            /// </summary>
            public ExternalNumbersRow AddExternalNumbersRow(ConnectedSitesRow connectedSitesRow, short OwnerType, int OwnerID, bool IsInternal, string Number, bool IsFaxNumber, bool Hide) => AddValues(connectedSitesRow, OwnerType, OwnerID, IsInternal, Number, IsFaxNumber, Hide);
        }

        public class ExternalNumbersRow : TypedRow
        {
            internal ExternalNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int ExternalNumberID { get => F<int>("ExternalNumberID"); set => this["ExternalNumberID"] = value; }
            public short OwnerType { get => F<short>("OwnerType"); set => this["OwnerType"] = value; }
            public int OwnerID { get => F<int>("OwnerID"); set => this["OwnerID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public bool IsFaxNumber { get => F<bool>("IsFaxNumber"); set => this["IsFaxNumber"] = value; }
            public bool Hide { get => F<bool>("Hide"); set => this["Hide"] = value; }
        }

        public ExternalUserEmailAddressesDataTable ExternalUserEmailAddresses => Table<ExternalUserEmailAddressesDataTable>("ExternalUserEmailAddresses");

        public class ExternalUserEmailAddressesDataTable : TypedTable<ExternalUserEmailAddressesRow>
        {
            /// <summary>
            /// ExternalAddressID, with +, is the key. No declared relation links OwnerID to
            /// ExternalUsers, so matching an address to its user is done by value.
            /// </summary>
            public ExternalUserEmailAddressesDataTable() : base("ExternalUserEmailAddresses", "ExternalAddressID", "ExternalAddressID:int+ ConnectedIpPbxID:int! OwnerID:int! Address:string! Type:short! TimeStamp:long!") { }
            /// <summary>
            /// Parent row first, then OwnerID, Address, Type and TimeStamp, matching the schema
            /// after the key.
            /// </summary>
            public ExternalUserEmailAddressesRow AddExternalUserEmailAddressesRow(ConnectedSitesRow connectedSitesRow, int OwnerID, string Address, short Type, long TimeStamp) => AddValues(connectedSitesRow, OwnerID, Address, Type, TimeStamp);
        }

        public class ExternalUserEmailAddressesRow : TypedRow
        {
            internal ExternalUserEmailAddressesRow(DataRowBuilder builder) : base(builder) { }
            public int ExternalAddressID { get => F<int>("ExternalAddressID"); set => this["ExternalAddressID"] = value; }
            public int OwnerID { get => F<int>("OwnerID"); set => this["OwnerID"] = value; }
            public string Address { get => F<string>("Address"); set => this["Address"] = value; }
            public short Type { get => F<short>("Type"); set => this["Type"] = value; }
            public long TimeStamp { get => F<long>("TimeStamp"); set => this["TimeStamp"] = value; }
        }

        public SignalRelationsDataTable SignalRelations => Table<SignalRelationsDataTable>("SignalRelations");

        public class SignalRelationsDataTable : TypedTable<SignalRelationsRow>
        {
            /// <summary>
            /// SigRelID, with +, is the key. UserId, GroupId, SignalToUserId, SignalToGroupId and
            /// GlobalID may be empty, while Type, SignalToSiteId and SiteId carry !. Column names
            /// here use Id where the rest of this set mostly uses ID.
            /// </summary>
            public SignalRelationsDataTable() : base("SignalRelations", "SigRelID", "SigRelID:int+ UserId:int GroupId:int Type:int! SignalToUserId:int SignalToGroupId:int SignalToSiteId:int! SiteId:int! GlobalID:Guid") { }
            /// <summary>
            /// Create a row with NewSignalRelationsRow, set its ! columns, then attach it with
            /// AddSignalRelationsRow.
            /// </summary>
            public SignalRelationsRow NewSignalRelationsRow() => NewTypedRow();
            public void AddSignalRelationsRow(SignalRelationsRow row) => Rows.Add(row);
        }

        public class SignalRelationsRow : TypedRow
        {
            internal SignalRelationsRow(DataRowBuilder builder) : base(builder) { }
            public int SigRelID { get => F<int>("SigRelID"); set => this["SigRelID"] = value; }
            public int UserId { get => F<int>("UserId"); set => this["UserId"] = value; }
            public int GroupId { get => F<int>("GroupId"); set => this["GroupId"] = value; }
            public int Type { get => F<int>("Type"); set => this["Type"] = value; }
            public int SignalToUserId { get => F<int>("SignalToUserId"); set => this["SignalToUserId"] = value; }
            public int SignalToGroupId { get => F<int>("SignalToGroupId"); set => this["SignalToGroupId"] = value; }
            public int SignalToSiteId { get => F<int>("SignalToSiteId"); set => this["SignalToSiteId"] = value; }
            public int SiteId { get => F<int>("SiteId"); set => this["SiteId"] = value; }
            public Guid GlobalID { get => F<Guid>("GlobalID"); set => this["GlobalID"] = value; }
            /// <summary>
            /// GlobalID has only a check. The four user and group columns each have an Is and Set
            /// pair, where Set writes DBNull.Value.
            /// </summary>
            public bool IsGlobalIDNull() => IsNull("GlobalID");
            public bool IsGroupIdNull() => IsNull("GroupId");
            public void SetGroupIdNull() => this["GroupId"] = DBNull.Value;
            public bool IsSignalToGroupIdNull() => IsNull("SignalToGroupId");
            public void SetSignalToGroupIdNull() => this["SignalToGroupId"] = DBNull.Value;
            public bool IsSignalToUserIdNull() => IsNull("SignalToUserId");
            public void SetSignalToUserIdNull() => this["SignalToUserId"] = DBNull.Value;
            public bool IsUserIdNull() => IsNull("UserId");
            public void SetUserIdNull() => this["UserId"] = DBNull.Value;
        }

        public MembershipDataTable Membership => Table<MembershipDataTable>("Membership");

        public class MembershipDataTable : TypedTable<MembershipRow>
        {
            /// <summary>
            /// The key is the pair UserID,GroupID, so a user is listed once per group. GroupID also
            /// links the row to LocalGroupList through FK_LocalGroupList_Membership.
            /// </summary>
            public MembershipDataTable() : base("Membership", "UserID,GroupID", "UserID:int! GroupID:int!") { }
        }

        public class MembershipRow : TypedRow
        {
            internal MembershipRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public UserPresenceDataDataTable UserPresenceData => Table<UserPresenceDataDataTable>("UserPresenceData");

        public class UserPresenceDataDataTable : TypedTable<UserPresenceDataRow>
        {
            /// <summary>
            /// UserID is the key. IsAway and DoNotDisturb carry !, while the two texts and two
            /// dates may be empty, which the Is...Null methods report.
            /// </summary>
            public UserPresenceDataDataTable() : base("UserPresenceData", "UserID", "UserID:int! IsAway:bool! DoNotDisturb:bool! AwayText:string ExpirationDate:DateTime AppointmentText:string AppointmentExpirationDate:DateTime") { }
        }

        public class UserPresenceDataRow : TypedRow
        {
            internal UserPresenceDataRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public bool IsAway { get => F<bool>("IsAway"); set => this["IsAway"] = value; }
            public bool DoNotDisturb { get => F<bool>("DoNotDisturb"); set => this["DoNotDisturb"] = value; }
            public string AwayText { get => F<string>("AwayText"); set => this["AwayText"] = value; }
            public DateTime ExpirationDate { get => F<DateTime>("ExpirationDate"); set => this["ExpirationDate"] = value; }
            public string AppointmentText { get => F<string>("AppointmentText"); set => this["AppointmentText"] = value; }
            public DateTime AppointmentExpirationDate { get => F<DateTime>("AppointmentExpirationDate"); set => this["AppointmentExpirationDate"] = value; }
            public bool IsAppointmentExpirationDateNull() => IsNull("AppointmentExpirationDate");
            public bool IsAppointmentTextNull() => IsNull("AppointmentText");
            public bool IsAwayTextNull() => IsNull("AwayText");
            public bool IsExpirationDateNull() => IsNull("ExpirationDate");
        }

        public GlobalUserListDataTable GlobalUserList => Table<GlobalUserListDataTable>("GlobalUserList");

        public class GlobalUserListDataTable : TypedTable<GlobalUserListRow>
        {
            /// <summary>
            /// Keyed on SiteID and UserID together, so one UserID can occur once for each site.
            /// </summary>
            public GlobalUserListDataTable() : base("GlobalUserList", "SiteID,UserID", "SiteID:int! UserID:int! Name:string!") { }
        }

        public class GlobalUserListRow : TypedRow
        {
            internal GlobalUserListRow(DataRowBuilder builder) : base(builder) { }
            public int SiteID { get => F<int>("SiteID"); set => this["SiteID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
        }

        public GlobalGroupListDataTable GlobalGroupList => Table<GlobalGroupListDataTable>("GlobalGroupList");

        public class GlobalGroupListDataTable : TypedTable<GlobalGroupListRow>
        {
            /// <summary>
            /// Keyed on SiteID and GroupID together, so one GroupID can occur once for each site.
            /// </summary>
            public GlobalGroupListDataTable() : base("GlobalGroupList", "SiteID,GroupID", "SiteID:int! GroupID:int! Name:string!") { }
        }

        public class GlobalGroupListRow : TypedRow
        {
            internal GlobalGroupListRow(DataRowBuilder builder) : base(builder) { }
            public int SiteID { get => F<int>("SiteID"); set => this["SiteID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
        }

        public GlobalNumberListDataTable GlobalNumberList => Table<GlobalNumberListDataTable>("GlobalNumberList");

        public class GlobalNumberListDataTable : TypedTable<GlobalNumberListRow>
        {
            /// <summary>
            /// No key column, so the same number may appear in several rows and there is no FindBy
            /// lookup. Locally is the only flag.
            /// </summary>
            public GlobalNumberListDataTable() : base("GlobalNumberList", "", "SiteID:int! OwnerType:short! OwnerID:int! Number:string! Locally:bool!") { }
        }

        public class GlobalNumberListRow : TypedRow
        {
            internal GlobalNumberListRow(DataRowBuilder builder) : base(builder) { }
            public int SiteID { get => F<int>("SiteID"); set => this["SiteID"] = value; }
            public short OwnerType { get => F<short>("OwnerType"); set => this["OwnerType"] = value; }
            public int OwnerID { get => F<int>("OwnerID"); set => this["OwnerID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public bool Locally { get => F<bool>("Locally"); set => this["Locally"] = value; }
        }

        public GlobalUserEmailAddressListDataTable GlobalUserEmailAddressList => Table<GlobalUserEmailAddressListDataTable>("GlobalUserEmailAddressList");

        public class GlobalUserEmailAddressListDataTable : TypedTable<GlobalUserEmailAddressListRow>
        {
            /// <summary>
            /// No key column. OwnerID is in the schema but has no typed property on the row, so it
            /// is read by name.
            /// </summary>
            public GlobalUserEmailAddressListDataTable() : base("GlobalUserEmailAddressList", "", "SiteID:int! OwnerID:int! Address:string!") { }
        }

        public class GlobalUserEmailAddressListRow : TypedRow
        {
            internal GlobalUserEmailAddressListRow(DataRowBuilder builder) : base(builder) { }
            public int SiteID { get => F<int>("SiteID"); set => this["SiteID"] = value; }
            public string Address { get => F<string>("Address"); set => this["Address"] = value; }
        }

        public LocalUserListDataTable LocalUserList => Table<LocalUserListDataTable>("LocalUserList");

        public class LocalUserListDataTable : TypedTable<LocalUserListRow>
        {
            /// <summary>
            /// UserID is the key and the parent column of LocalUserNumberList. LoginDeviceType is
            /// byte here, against int in ExternalUsers. Of the columns without !, only DefaultFwd
            /// and DefaultFwdNum have null checks on the row.
            /// </summary>
            public LocalUserListDataTable() : base("LocalUserList", "UserID", "UserID:int! Name:string! Comment:string EMailAddr:string DefaultFwd:short DefaultFwdNum:string LoginDeviceType:byte ChatUserId:string") { }
        }

        public class LocalUserListRow : TypedRow
        {
            internal LocalUserListRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Comment { get => F<string>("Comment"); set => this["Comment"] = value; }
            public string EMailAddr { get => F<string>("EMailAddr"); set => this["EMailAddr"] = value; }
            public short DefaultFwd { get => F<short>("DefaultFwd"); set => this["DefaultFwd"] = value; }
            public string DefaultFwdNum { get => F<string>("DefaultFwdNum"); set => this["DefaultFwdNum"] = value; }
            public byte LoginDeviceType { get => F<byte>("LoginDeviceType"); set => this["LoginDeviceType"] = value; }
            public string ChatUserId { get => F<string>("ChatUserId"); set => this["ChatUserId"] = value; }
            public bool IsDefaultFwdNull() => IsNull("DefaultFwd");
            public bool IsDefaultFwdNumNull() => IsNull("DefaultFwdNum");
            /// <summary>
            /// Returns the number rows sharing this user's UserID, through
            /// FK_LocalUserList_LocalUserNumberList.
            /// </summary>
            public LocalUserNumberListRow[] GetLocalUserNumberListRows() => Children<LocalUserNumberListRow>("FK_LocalUserList_LocalUserNumberList");
        }

        public LocalGroupListDataTable LocalGroupList => Table<LocalGroupListDataTable>("LocalGroupList");

        public class LocalGroupListDataTable : TypedTable<LocalGroupListRow>
        {
            /// <summary>
            /// GroupID is the key and the parent column of both LocalGroupNumberList and
            /// Membership.
            /// </summary>
            public LocalGroupListDataTable() : base("LocalGroupList", "GroupID", "GroupID:int! Name:string! Comment:string") { }
        }

        public class LocalGroupListRow : TypedRow
        {
            internal LocalGroupListRow(DataRowBuilder builder) : base(builder) { }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Comment { get => F<string>("Comment"); set => this["Comment"] = value; }
            /// <summary>
            /// Returns children through the two GroupID relations declared in the constructor, one
            /// for numbers and one for member rows.
            /// </summary>
            public LocalGroupNumberListRow[] GetLocalGroupNumberListRows() => Children<LocalGroupNumberListRow>("FK_LocalGroupList_LocalGroupNumberList");
            public MembershipRow[] GetMembershipRows() => Children<MembershipRow>("FK_LocalGroupList_Membership");
        }

        public LocalUserNumberListDataTable LocalUserNumberList => Table<LocalUserNumberListDataTable>("LocalUserNumberList");

        public class LocalUserNumberListDataTable : TypedTable<LocalUserNumberListRow>
        {
            /// <summary>
            /// No key column, so a user may have many numbers, found from the parent through
            /// GetLocalUserNumberListRows. The row wraps only the number fields, so UserID is read
            /// by name.
            /// </summary>
            public LocalUserNumberListDataTable() : base("LocalUserNumberList", "", "UserID:int! Number:string! IsInternal:bool! IsFaxNumber:bool! Hide:bool!") { }
        }

        public class LocalUserNumberListRow : TypedRow
        {
            internal LocalUserNumberListRow(DataRowBuilder builder) : base(builder) { }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public bool IsInternal { get => F<bool>("IsInternal"); set => this["IsInternal"] = value; }
            public bool IsFaxNumber { get => F<bool>("IsFaxNumber"); set => this["IsFaxNumber"] = value; }
            public bool Hide { get => F<bool>("Hide"); set => this["Hide"] = value; }
        }

        public LocalGroupNumberListDataTable LocalGroupNumberList => Table<LocalGroupNumberListDataTable>("LocalGroupNumberList");

        public class LocalGroupNumberListDataTable : TypedTable<LocalGroupNumberListRow>
        {
            /// <summary>
            /// Same layout as the user list but tied to a group by GroupID. The row wraps Number,
            /// IsInternal and Hide, while IsFaxNumber and GroupID are read by name.
            /// </summary>
            public LocalGroupNumberListDataTable() : base("LocalGroupNumberList", "", "GroupID:int! Number:string! IsInternal:bool! IsFaxNumber:bool! Hide:bool!") { }
        }

        public class LocalGroupNumberListRow : TypedRow
        {
            internal LocalGroupNumberListRow(DataRowBuilder builder) : base(builder) { }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public bool IsInternal { get => F<bool>("IsInternal"); set => this["IsInternal"] = value; }
            public bool Hide { get => F<bool>("Hide"); set => this["Hide"] = value; }
        }

        public LocalUserEmailAddressListDataTable LocalUserEmailAddressList => Table<LocalUserEmailAddressListDataTable>("LocalUserEmailAddressList");

        public class LocalUserEmailAddressListDataTable : TypedTable<LocalUserEmailAddressListRow>
        {
            /// <summary>
            /// Has a UserID column but no key and no relation to LocalUserList, so the addresses of
            /// one user are found by comparing UserID values.
            /// </summary>
            public LocalUserEmailAddressListDataTable() : base("LocalUserEmailAddressList", "", "UserID:int! Address:string! Type:short!") { }
        }

        public class LocalUserEmailAddressListRow : TypedRow
        {
            internal LocalUserEmailAddressListRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Address { get => F<string>("Address"); set => this["Address"] = value; }
            public short Type { get => F<short>("Type"); set => this["Type"] = value; }
        }
    }
}
