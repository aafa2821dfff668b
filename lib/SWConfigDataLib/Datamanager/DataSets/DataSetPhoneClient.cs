// Typed DataSet DataSetPhoneClient: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPhoneClient : TypedDataSet
    {
        public DataSetPhoneClient() : base("DataSetPhoneClient", new UsersDataTable(), new MobileIdentificationNumbersDataTable(), new ParallelCallsDataTable(), new PhoneBookDataTable(), new PBXPhoneBookDataTable())
        {
        }

        public UsersDataTable Users => Table<UsersDataTable>("Users");

        public class UsersDataTable : TypedTable<UsersRow>
        {
            public UsersDataTable() : base("Users", "UserID", "UserID:int! bEnablePhoneCallList:bool bRedialImmediately:bool bDelRedialListOnExit:bool bDelPhoneCallListOnExit:bool bSuppressOwnNumber:bool MaxRedialListLen:int MaxPhoneCallListLen:int") { }
        }

        public class UsersRow : TypedRow
        {
            internal UsersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public bool bEnablePhoneCallList { get => F<bool>("bEnablePhoneCallList"); set => this["bEnablePhoneCallList"] = value; }
            public bool bRedialImmediately { get => F<bool>("bRedialImmediately"); set => this["bRedialImmediately"] = value; }
            public bool IsbEnablePhoneCallListNull() => IsNull("bEnablePhoneCallList");
            public void SetbEnablePhoneCallListNull() => this["bEnablePhoneCallList"] = DBNull.Value;
            public bool IsbRedialImmediatelyNull() => IsNull("bRedialImmediately");
            public void SetbRedialImmediatelyNull() => this["bRedialImmediately"] = DBNull.Value;
        }

        public MobileIdentificationNumbersDataTable MobileIdentificationNumbers => Table<MobileIdentificationNumbersDataTable>("MobileIdentificationNumbers");

        public class MobileIdentificationNumbersDataTable : TypedTable<MobileIdentificationNumbersRow>
        {
            public MobileIdentificationNumbersDataTable() : base("MobileIdentificationNumbers", "UserID,MIN", "UserID:int! MIN:string!") { }
            public MobileIdentificationNumbersRow AddMobileIdentificationNumbersRow(int UserID, string MIN) => AddValues(UserID, MIN);
        }

        public class MobileIdentificationNumbersRow : TypedRow
        {
            internal MobileIdentificationNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string MIN { get => F<string>("MIN"); set => this["MIN"] = value; }
        }

        public ParallelCallsDataTable ParallelCalls => Table<ParallelCallsDataTable>("ParallelCalls");

        public class ParallelCallsDataTable : TypedTable<ParallelCallsRow>
        {
            public ParallelCallsDataTable() : base("ParallelCalls", "EntryID", "EntryID:int+ UserID:int! Number:string!") { }
            public ParallelCallsRow AddParallelCallsRow(int UserID, string Number) => AddValues(UserID, Number);
        }

        public class ParallelCallsRow : TypedRow
        {
            internal ParallelCallsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
        }

        public PhoneBookDataTable PhoneBook => Table<PhoneBookDataTable>("PhoneBook");

        public class PhoneBookDataTable : TypedTable<PhoneBookRow>
        {
            public PhoneBookDataTable() : base("PhoneBook", "EntryID", "EntryID:int+ UserID:int! Name:string Number:string SearchNumber:string Hide:bool!") { }
            public PhoneBookRow FindByEntryID(int entryID) => Find(entryID);
        }

        public class PhoneBookRow : TypedRow
        {
            internal PhoneBookRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public PBXPhoneBookDataTable PBXPhoneBook => Table<PBXPhoneBookDataTable>("PBXPhoneBook");

        public class PBXPhoneBookDataTable : TypedTable<PBXPhoneBookRow>
        {
            public PBXPhoneBookDataTable() : base("PBXPhoneBook", "", "Name:string Number:string Hide:bool! IsEditable:bool! Comment:string EditableEntryID:int Status:short! UserID:int!") { }
            public PBXPhoneBookRow AddPBXPhoneBookRow(string Name, string Number, bool Hide, bool IsEditable, string Comment, int EditableEntryID, short Status) => AddValues(Name, Number, Hide, IsEditable, Comment, EditableEntryID, Status);
        }

        public class PBXPhoneBookRow : TypedRow
        {
            internal PBXPhoneBookRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public bool IsEditableEntryIDNull() => IsNull("EditableEntryID");
            public void SetEditableEntryIDNull() => this["EditableEntryID"] = DBNull.Value;
        }
    }
}
