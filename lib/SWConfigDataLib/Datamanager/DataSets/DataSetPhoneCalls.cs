// Typed DataSet DataSetPhoneCalls: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPhoneCalls : TypedDataSet
    {
        /// <summary>
        /// Registers the call journal, the callback requests and the call list. No relations are
        /// declared, so rows of the three tables are linked only by the IpPbxPhoneCallID and UserID
        /// values they share.
        /// </summary>
        public DataSetPhoneCalls() : base("DataSetPhoneCalls", new UserPhoneCallsDataTable(), new UserPhoneCallbackRequestsDataTable(), new UserPhoneCallListDataTable())
        {
        }

        /// <summary>The roles that may change the call journal and the callback requests of users: the administrators and the PBX server.</summary>
        public static readonly BuildInRoles[] writeRoles = { BuildInRoles.SystemAdministrator, BuildInRoles.ServerApp };

        /// <summary>
        /// Each table property fetches its table by the name string that the table's constructor
        /// gives the base class; renaming one without the other breaks the lookup.
        /// </summary>
        public UserPhoneCallsDataTable UserPhoneCalls => Table<UserPhoneCallsDataTable>("UserPhoneCalls");

        public class UserPhoneCallsDataTable : TypedTable<UserPhoneCallsRow>
        {
            /// <summary>
            /// The key is IpPbxPhoneCallID together with UserID, so one call can appear once in
            /// each user's journal: call 7 for users 3 and 4 gives two rows, while a second row for
            /// call 7 and user 3 repeats the key. The three Canonical columns sit beside the number
            /// columns they are named after; UserPhoneCallList has no such columns.
            /// </summary>
            public UserPhoneCallsDataTable() : base("UserPhoneCalls", "IpPbxPhoneCallID,UserID", "IpPbxPhoneCallID:int! UserID:int! CallingNumber:string CallingName:string State:short! DateTime:DateTime! Viewed:bool! CalledNumber:string CalledName:string ConnectedNumber:string ConnectedName:string StartTime:DateTime EndTime:DateTime CallingNumberCanonical:string CalledNumberCanonical:string ConnectedNumberCanonical:string") { }
        }

        public class UserPhoneCallsRow : TypedRow
        {
            internal UserPhoneCallsRow(DataRowBuilder builder) : base(builder) { }
            public int IpPbxPhoneCallID { get => F<int>("IpPbxPhoneCallID"); set => this["IpPbxPhoneCallID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string CallingNumber { get => F<string>("CallingNumber"); set => this["CallingNumber"] = value; }
            public string CallingName { get => F<string>("CallingName"); set => this["CallingName"] = value; }
            public short State { get => F<short>("State"); set => this["State"] = value; }
            public DateTime DateTime { get => F<DateTime>("DateTime"); set => this["DateTime"] = value; }
            public bool Viewed { get => F<bool>("Viewed"); set => this["Viewed"] = value; }
            public string CalledNumber { get => F<string>("CalledNumber"); set => this["CalledNumber"] = value; }
            public string CalledName { get => F<string>("CalledName"); set => this["CalledName"] = value; }
            public string ConnectedNumber { get => F<string>("ConnectedNumber"); set => this["ConnectedNumber"] = value; }
            public string ConnectedName { get => F<string>("ConnectedName"); set => this["ConnectedName"] = value; }
            /// <summary>
            /// StartTime and EndTime carry no '!' mark and have IsNull tests below; a DateTime has
            /// no null value, so those tests are the way to tell a call that has no start or end
            /// time.
            /// </summary>
            public DateTime StartTime { get => F<DateTime>("StartTime"); set => this["StartTime"] = value; }
            public DateTime EndTime { get => F<DateTime>("EndTime"); set => this["EndTime"] = value; }
            public string CallingNumberCanonical { get => F<string>("CallingNumberCanonical"); set => this["CallingNumberCanonical"] = value; }
            public string CalledNumberCanonical { get => F<string>("CalledNumberCanonical"); set => this["CalledNumberCanonical"] = value; }
            public string ConnectedNumberCanonical { get => F<string>("ConnectedNumberCanonical"); set => this["ConnectedNumberCanonical"] = value; }
            /// <summary>
            /// Each test names the column it checks by the same string its property uses, so a
            /// renamed column must be renamed in both places.
            /// </summary>
            public bool IsCalledNumberCanonicalNull() => IsNull("CalledNumberCanonical");
            public bool IsCallingNumberCanonicalNull() => IsNull("CallingNumberCanonical");
            public bool IsConnectedNameNull() => IsNull("ConnectedName");
            public bool IsConnectedNumberNull() => IsNull("ConnectedNumber");
            public bool IsConnectedNumberCanonicalNull() => IsNull("ConnectedNumberCanonical");
            public bool IsEndTimeNull() => IsNull("EndTime");
            public bool IsStartTimeNull() => IsNull("StartTime");
        }

        public UserPhoneCallbackRequestsDataTable UserPhoneCallbackRequests => Table<UserPhoneCallbackRequestsDataTable>("UserPhoneCallbackRequests");

        public class UserPhoneCallbackRequestsDataTable : TypedTable<UserPhoneCallbackRequestsRow>
        {
            /// <summary>
            /// Keyed on IpPbxPhoneCallID and CalledUserID rather than on UserID: for one call there
            /// is at most one request per called user, whatever UserID holds. Only the DateTime
            /// column and the key and state columns carry '!'; CalledNumber and CalledName do not.
            /// </summary>
            public UserPhoneCallbackRequestsDataTable() : base("UserPhoneCallbackRequests", "IpPbxPhoneCallID,CalledUserID", "IpPbxPhoneCallID:int! UserID:int! State:short! CalledNumber:string CalledName:string CalledUserID:int! DateTime:DateTime!") { }
            /// <summary>
            /// Takes a value for every column, in the order the column list declares them.
            /// IpPbxPhoneCallID, UserID and CalledUserID are all int, so swapping two of those
            /// arguments still compiles and files the values under the wrong columns.
            /// </summary>
            public UserPhoneCallbackRequestsRow AddUserPhoneCallbackRequestsRow(int IpPbxPhoneCallID, int UserID, short State, string CalledNumber, string CalledName, int CalledUserID, DateTime DateTime) => AddValues(IpPbxPhoneCallID, UserID, State, CalledNumber, CalledName, CalledUserID, DateTime);
        }

        public class UserPhoneCallbackRequestsRow : TypedRow
        {
            internal UserPhoneCallbackRequestsRow(DataRowBuilder builder) : base(builder) { }
            public int IpPbxPhoneCallID { get => F<int>("IpPbxPhoneCallID"); set => this["IpPbxPhoneCallID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public short State { get => F<short>("State"); set => this["State"] = value; }
            public int CalledUserID { get => F<int>("CalledUserID"); set => this["CalledUserID"] = value; }
        }

        public UserPhoneCallListDataTable UserPhoneCallList => Table<UserPhoneCallListDataTable>("UserPhoneCallList");

        public class UserPhoneCallListDataTable : TypedTable<UserPhoneCallListRow>
        {
            /// <summary>
            /// Same columns and key as UserPhoneCalls minus the three Canonical number columns; its
            /// rows expose only the two key columns as properties, and the others are reached by
            /// column name.
            /// </summary>
            public UserPhoneCallListDataTable() : base("UserPhoneCallList", "IpPbxPhoneCallID,UserID", "IpPbxPhoneCallID:int! UserID:int! CallingNumber:string CallingName:string State:short! DateTime:DateTime! Viewed:bool! CalledNumber:string CalledName:string ConnectedNumber:string ConnectedName:string StartTime:DateTime EndTime:DateTime") { }
        }

        public class UserPhoneCallListRow : TypedRow
        {
            internal UserPhoneCallListRow(DataRowBuilder builder) : base(builder) { }
            public int IpPbxPhoneCallID { get => F<int>("IpPbxPhoneCallID"); set => this["IpPbxPhoneCallID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
        }
    }
}
