using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SWConfigDataLib.Datamanager.ChangeLog
{
    /// <summary>Collects change log entries of one administrator and writes them to the ChangeLog table.</summary>
    public class DMChangeLog : DMBase
    {
        private readonly List<object[]> entries = new List<object[]>();

        public DMChangeLog() : this(string.Empty) { }

        public DMChangeLog(string currentAdminUserName)
        {
            CurrentAdminUserName = currentAdminUserName ?? string.Empty;
        }

        public DMChangeLog(string currentAdminUserName, DbConnection connection) : base(connection.ConnectionString)
        {
            CurrentAdminUserName = currentAdminUserName ?? string.Empty;
        }

        /// <summary>The user the entries are logged for.</summary>
        public string CurrentAdminUserName { get; }

        /// <summary>Queues an entry; kind is the change's KindOfChange, stored by its value.</summary>
        public void AddLogEntry(Enum kind, string ownerName, string itemName, string attributeName, string originalValue, string modifiedValue)
        {
            entries.Add(new object[] { CurrentAdminUserName, itemName ?? string.Empty, originalValue, modifiedValue, ownerName, attributeName, Environment.MachineName,
                DateTime.UtcNow, false, Convert.ToInt32(kind) });
        }

        /// <summary>Writes the queued entries in one transaction and empties the queue.</summary>
        public void WriteLogEntries()
        {
            if (entries.Count == 0)
                return;
            using (DbConnection connection = Open())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                foreach (object[] entry in entries)
                    Command(connection, "INSERT INTO [ChangeLog] ([User], [ItemName], [OriginalValue], [ModifiedValue], [OwnerName], [AttributeName], [HostName], [Date], [BillingRelevant], [Kind]) "
                        + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", entry, transaction).ExecuteNonQuery();
                transaction.Commit();
            }
            entries.Clear();
        }

        /// <summary>Date of the oldest and of the newest entry (now for both when the log is empty).</summary>
        public void GetMinAndMaxDate(out DateTime minDate, out DateTime maxDate)
        {
            DataRow row = Query("SELECT MIN([Date]), MAX([Date]) FROM [ChangeLog]").Rows[0];
            minDate = row[0] is DateTime min ? min : DateTime.UtcNow;
            maxDate = row[1] is DateTime max ? max : DateTime.UtcNow;
        }

        /// <summary>Deletes the entries logged from start to end (both included) up to the entry ID; returns how many.</summary>
        public int DeleteLogEntries(DateTime start, DateTime end, int maxChangeLogId) =>
            Exec("DELETE FROM [ChangeLog] WHERE [Date] >= @p0 AND [Date] <= @p1 AND [ChangeLogId] <= @p2", start, end, maxChangeLogId);

        /// <summary>The conference users (Users.ConferenceUser) by ID, with the number of conference rooms each owns.</summary>
        public Dictionary<int, ConferenceUser> GetConferenceUserFromDatabase() =>
            Query("SELECT u.[UserID], u.[Name], (SELECT COUNT(*) FROM [ConferenceRoom] r WHERE r.[UserID] = u.[UserID]) FROM [Users] u WHERE u.[ConferenceUser] = 1")
                .Rows.Cast<DataRow>().ToDictionary(r => (int)r[0], r => new ConferenceUser((int)r[0], (string)r[1], Convert.ToInt32(r[2])));
    }

    /// <summary>A conference user and the count of its rooms, as changes add and remove rooms.</summary>
    public class ConferenceUser
    {
        public ConferenceUser(int userID, string name, int numberRooms)
        {
            UserID = userID;
            Name = name;
            NumberRooms = OrigNumberRooms = numberRooms;
        }

        public int UserID { get; }

        public string Name { get; }

        public int NumberRooms { get; private set; }

        public int OrigNumberRooms { get; }

        public bool HasBeenChanged => NumberRooms != OrigNumberRooms;

        public void AddRoom() => NumberRooms++;

        public void RemoveRoom() => NumberRooms = Math.Max(0, NumberRooms - 1);
    }
}
