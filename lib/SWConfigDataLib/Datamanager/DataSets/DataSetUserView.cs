// Typed DataSet DataSetUserView: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetUserView : TypedDataSet
    {
        /// <summary>
        /// This set holds only two tables and one relation. Its UsersDataTable is a separate nested
        /// type from DataSetUser.UsersDataTable, so rows of one cannot be passed where the other is
        /// expected.
        /// </summary>
        public DataSetUserView() : base("DataSetUserView", new UsersDataTable(), new MobileIdentificationNumbersDataTable())
        {
            // The relation name must match the string that GetMobileIdentificationNumbersRows
            // passes to Children. Both tables name their user column UserID.
            Relate("FK_Users_MobileIdentificationNumbers", "Users", "UserID", "MobileIdentificationNumbers", "UserID");
        }

        public UsersDataTable Users => Table<UsersDataTable>("Users");

        public class UsersDataTable : TypedTable<UsersRow>
        {
            /// <summary>
            /// This column set is narrower than the Users table in DataSetUser, yet it adds
            /// IpPbxPassword and UseAsSystemPhone, which that table's spec lacks.
            /// </summary>
            public UsersDataTable() : base("Users", "UserID", "UserID:int! Name:string! ShortName:string LocationID:int! Locked:bool! IpPbxLoginAllowed:bool! WindowsLoginAllowed:bool! SIPLoginAllowed:bool! MobileExtensionEnabled:bool! NumberMobilePhone:string LanPhonePin:string AutoLogin:bool! AutoLoginPhone:string IpPbxPassword:bytes UseAsSystemPhone:bool EMailAddr:string RIPIN:bytes") { }
            /// <summary>
            /// The key is the single UserID column, so Find takes just one value.
            /// </summary>
            public UsersRow FindByUserID(int userID) => Find(userID);
        }

        public class UsersRow : TypedRow
        {
            internal UsersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string ShortName { get => F<string>("ShortName"); set => this["ShortName"] = value; }
            public int LocationID { get => F<int>("LocationID"); set => this["LocationID"] = value; }
            public bool Locked { get => F<bool>("Locked"); set => this["Locked"] = value; }
            public bool IpPbxLoginAllowed { get => F<bool>("IpPbxLoginAllowed"); set => this["IpPbxLoginAllowed"] = value; }
            public bool WindowsLoginAllowed { get => F<bool>("WindowsLoginAllowed"); set => this["WindowsLoginAllowed"] = value; }
            public bool SIPLoginAllowed { get => F<bool>("SIPLoginAllowed"); set => this["SIPLoginAllowed"] = value; }
            public bool MobileExtensionEnabled { get => F<bool>("MobileExtensionEnabled"); set => this["MobileExtensionEnabled"] = value; }
            public string NumberMobilePhone { get => F<string>("NumberMobilePhone"); set => this["NumberMobilePhone"] = value; }
            public string LanPhonePin { get => F<string>("LanPhonePin"); set => this["LanPhonePin"] = value; }
            public bool AutoLogin { get => F<bool>("AutoLogin"); set => this["AutoLogin"] = value; }
            /// <summary>
            /// IpPbxPassword is raw bytes and has no null helper in this class.
            /// </summary>
            public byte[] IpPbxPassword { get => F<byte[]>("IpPbxPassword"); set => this["IpPbxPassword"] = value; }
            public bool UseAsSystemPhone { get => F<bool>("UseAsSystemPhone"); set => this["UseAsSystemPhone"] = value; }
            /// <summary>
            /// Test these columns before reading the matching property wherever the field may hold
            /// DBNull.
            /// </summary>
            public bool IsLanPhonePinNull() => IsNull("LanPhonePin");
            public bool IsNumberMobilePhoneNull() => IsNull("NumberMobilePhone");
            public bool IsShortNameNull() => IsNull("ShortName");
            public bool IsUseAsSystemPhoneNull() => IsNull("UseAsSystemPhone");
            /// <summary>
            /// This follows FK_Users_MobileIdentificationNumbers and returns the
            /// MobileIdentificationNumbers rows linked to this user as an array.
            /// </summary>
            public MobileIdentificationNumbersRow[] GetMobileIdentificationNumbersRows() => Children<MobileIdentificationNumbersRow>("FK_Users_MobileIdentificationNumbers");
        }

        public MobileIdentificationNumbersDataTable MobileIdentificationNumbers => Table<MobileIdentificationNumbersDataTable>("MobileIdentificationNumbers");

        public class MobileIdentificationNumbersDataTable : TypedTable<MobileIdentificationNumbersRow>
        {
            /// <summary>
            /// The key is UserID and MIN together, so one user can have several MIN values but
            /// holds each value only once.
            /// </summary>
            public MobileIdentificationNumbersDataTable() : base("MobileIdentificationNumbers", "UserID,MIN", "UserID:int! MIN:string!") { }
        }

        public class MobileIdentificationNumbersRow : TypedRow
        {
            internal MobileIdentificationNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string MIN { get => F<string>("MIN"); set => this["MIN"] = value; }
        }
    }
}
