using System;
using System.Data;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>What the phone clients keep per user: mobile identification numbers, parallel calls, the personal phonebook and the presence state.</summary>
    public class DMPhoneClient : DMBase
    {
        public DMPhoneClient() { }

        public DMPhoneClient(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>The phone client settings of the user (one row of Users).</summary>
        public void fillDataSet(DataSetPhoneClient ds, int UserID) => FillWhere(ds.Users, "[UserID] = @p0", UserID);

        /// <summary>Writes the changed phone client settings of the users back to Users.</summary>
        public int updateDataSet(DataSetPhoneClient ds) => Update(ds.Users);

        /// <summary>What the phone client shows of the user.</summary>
        public void fillDataSetWithPhoneClientView(DataSetPhoneClient ds, int UserID) => FillWhere(ds.PhoneClientView, "[UserID] = @p0", UserID);

        /// <summary>The mobile identification numbers of the user, or of all users for UserID 0.</summary>
        public void fillDataSetWithMINs(DataSetPhoneClient ds, int UserID) => FillWhere(ds.MobileIdentificationNumbers, "@p0 = 0 OR [UserID] = @p0", UserID);

        public int updateDataSetWithMINs(DataSetPhoneClient ds) => Update(ds.MobileIdentificationNumbers);

        public void fillDataSetWithUserParallelCalls(DataSetPhoneClient ds, int UserID) => FillWhere(ds.ParallelCalls, "[UserID] = @p0", UserID);

        public int updateDataSetWithUserParallelCalls(DataSetPhoneClient ds) => Update(ds.ParallelCalls);

        public void fillDataSetWithUserPhonebook(DataSetPhoneClient ds, int UserID) => FillWhere(ds.PhoneBook, "[UserID] = @p0", UserID);

        public DataSetPhoneClient.PhoneBookRow fillDataSetWithSinglePhoneBookEntry(DataSetPhoneClient ds, int EntryID)
        {
            FillWhere(ds.PhoneBook, "[EntryID] = @p0", EntryID);
            return ds.PhoneBook.FindByEntryID(EntryID);
        }

        public int updateDataSetWithUserPhoneBook(DataSetPhoneClient ds) => Update(ds.PhoneBook);

        /// <summary>The user's presence (UserPresenceData); a user without a row is present, with no texts.</summary>
        public void GetPresenceData(int UserID, out bool IsAway, out bool DoNotDisturb, out string FreeStatusText, out DateTime FreeStatusDate,
            out string AutoFreeStatusText, out DateTime AutoFreeStatusDate, out bool CallPickupEnabled, out bool ParkedCallIndicationEnabled)
        {
            DataTable table = Query("SELECT [IsAway], [DoNotDisturb], [AwayText], [ExpirationDate], [AppointmentText], [AppointmentExpirationDate], "
                + "[CallPickupEnabled], [ParkedCallIndicationEnabled] FROM [UserPresenceData] WHERE [UserID] = @p0", UserID);
            DataRow row = table.Rows.Count > 0 ? table.Rows[0] : table.NewRow();
            IsAway = To<bool>(row[0]);
            DoNotDisturb = To<bool>(row[1]);
            FreeStatusText = To<string>(row[2]) ?? string.Empty;
            FreeStatusDate = To<DateTime>(row[3]);
            AutoFreeStatusText = To<string>(row[4]) ?? string.Empty;
            AutoFreeStatusDate = To<DateTime>(row[5]);
            CallPickupEnabled = To<bool>(row[6]);
            ParkedCallIndicationEnabled = To<bool>(row[7]);
        }

        public void SetPresenceData(int UserID, bool IsAway, bool DoNotDisturb, string FreeStatusText, DateTime FreeStatusDate,
            string AutoFreeStatusText, DateTime AutoFreeStatusDate, bool CallPickupEnabled, bool ParkedCallIndicationEnabled)
        {
            object[] args = { UserID, IsAway, DoNotDisturb, FreeStatusText, DbDate(FreeStatusDate), AutoFreeStatusText, DbDate(AutoFreeStatusDate), CallPickupEnabled, ParkedCallIndicationEnabled };
            if (Exec("UPDATE [UserPresenceData] SET [IsAway] = @p1, [DoNotDisturb] = @p2, [AwayText] = @p3, [ExpirationDate] = @p4, [AppointmentText] = @p5, "
                    + "[AppointmentExpirationDate] = @p6, [CallPickupEnabled] = @p7, [ParkedCallIndicationEnabled] = @p8 WHERE [UserID] = @p0", args) == 0)
                Exec("INSERT INTO [UserPresenceData] ([UserID], [IsAway], [DoNotDisturb], [AwayText], [ExpirationDate], [AppointmentText], [AppointmentExpirationDate], "
                    + "[CallPickupEnabled], [ParkedCallIndicationEnabled], [ShowMeAwayFromFederatedAppointments], [ShowFederatedAppointmentAsAwayText]) "
                    + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, 0, 0)", args);
        }

        /// <summary>DateTime.MinValue, which no database date column holds, is stored as NULL.</summary>
        private static object DbDate(DateTime value) => value == DateTime.MinValue ? (object)DBNull.Value : value;
    }
}
