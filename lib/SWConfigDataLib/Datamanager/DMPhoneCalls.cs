using System;
using System.Data;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The call journal (UserPhoneCalls) and the callback requests (UserPhoneCallbackRequests).</summary>
    public class DMPhoneCalls : DMBase
    {
        public DMPhoneCalls() { }

        public DMPhoneCalls(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetPhoneCallsByUserID(DataSetPhoneCalls ds, int UserID) =>
            Fill(ds.UserPhoneCalls, Select(ds.UserPhoneCalls) + " WHERE [UserID] = @p0 ORDER BY [DateTime] DESC", UserID);

        public void fillDataSetPhoneCallsByIpPbxCallID(DataSetPhoneCalls ds, int IpPbxPhoneCallID, int UserID) =>
            FillWhere(ds.UserPhoneCalls, "[IpPbxPhoneCallID] = @p0 AND [UserID] = @p1", IpPbxPhoneCallID, UserID);

        /// <summary>The user's journal (only the calls not yet viewed with onlyNew), newest first.</summary>
        public void fillDataSetUserPhoneCallList(DataSetPhoneCalls ds, int UserID, bool onlyNew) =>
            Fill(ds.UserPhoneCallList, Select(ds.UserPhoneCallList, "[UserPhoneCalls]") + " WHERE [UserID] = @p0 AND (@p1 = 0 OR [Viewed] = 0) ORDER BY [DateTime] DESC", UserID, onlyNew);

        public int GetNewPhoneCallsCount(int UserID) => Scalar<int>("SELECT COUNT(*) FROM [UserPhoneCalls] WHERE [UserID] = @p0 AND [Viewed] = 0", UserID);

        /// <summary>Marks the user's calls up to the date as viewed (or not viewed).</summary>
        public int SetUserPhoneCallsViewed(int UserID, DateTime olderThan, bool viewed) =>
            Exec("UPDATE [UserPhoneCalls] SET [Viewed] = @p2 WHERE [UserID] = @p0 AND [DateTime] <= @p1", UserID, olderThan, viewed);

        /// <summary>
        /// Lengths of the user's lists: journal calls (new and total), callback requests to the user (new,
        /// i.e. not yet notified, and total), voice messages and redial entries.
        /// </summary>
        public void GetCallJournalListLengths(int UserID, out int newCalls, out int totalCalls, out int newCallbackRequests, out int totalCallbackRequests,
            out int voiceMessages, out int redialEntries)
        {
            newCalls = GetNewPhoneCallsCount(UserID);
            totalCalls = Scalar<int>("SELECT COUNT(*) FROM [UserPhoneCalls] WHERE [UserID] = @p0", UserID);
            newCallbackRequests = Scalar<int>("SELECT COUNT(*) FROM [UserPhoneCallbackRequests] WHERE [CalledUserID] = @p0 AND [State] = @p1", UserID, (short)SPCBState.Pending);
            totalCallbackRequests = Scalar<int>("SELECT COUNT(*) FROM [UserPhoneCallbackRequests] WHERE [CalledUserID] = @p0", UserID);
            voiceMessages = Scalar<int>("SELECT COUNT(*) FROM [VoiceMessage] WHERE [UserID] = @p0", UserID);
            redialEntries = Scalar<int>("SELECT COUNT(*) FROM [RedialItems] WHERE [UserID] = @p0", UserID);
        }

        /// <summary>The callback requests of the call (after clearing the table when asked).</summary>
        public void fillDataSetCallbackRequestsIpPbxCallID(DataSetPhoneCalls ds, int IpPbxPhoneCallID, bool clear)
        {
            if (clear)
                ds.UserPhoneCallbackRequests.Clear();
            FillWhere(ds.UserPhoneCallbackRequests, "[IpPbxPhoneCallID] = @p0", IpPbxPhoneCallID);
        }

        /// <summary>The callback requests the user placed or received.</summary>
        public void fillDataSetCallbackRequestsByUserID(DataSetPhoneCalls ds, int UserID) =>
            FillWhere(ds.UserPhoneCallbackRequests, "[UserID] = @p0 OR [CalledUserID] = @p0", UserID);

        /// <summary>The callback requests between the two users, in either direction.</summary>
        public void fillDataSetCallbackRequestsByAnyUserID(DataSetPhoneCalls ds, int UserID1, int UserID2) =>
            FillWhere(ds.UserPhoneCallbackRequests, "([UserID] = @p0 AND [CalledUserID] = @p1) OR ([UserID] = @p1 AND [CalledUserID] = @p0)", UserID1, UserID2);

        /// <summary>The callback requests the user placed.</summary>
        public void fillDataSetPhoneCallbackRequestForRequester(DataSetPhoneCalls ds, int UserID) =>
            FillWhere(ds.UserPhoneCallbackRequests, "[UserID] = @p0", UserID);

        public int updateDataSet(DataSetPhoneCalls ds) => Update(ds, "UserPhoneCalls", "UserPhoneCallbackRequests");
    }
}
