/*
 * Copies the rows of a phone-call data set's callback-request table into serializable entries so
 * they can be sent as a data contract. All constructors that take a data set or rows end in the
 * row-array constructor. It casts each row to the typed callback-request row, builds an entry from
 * it, collects the entries in the base class's objectList and then exposes them as an array. Each
 * entry keeps every column as a value plus an _Is_Null flag, because value-typed fields such as
 * int and DateTime can't hold a database null.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// Transfer list of the UserPhoneCallbackRequests rows of a DataSetPhoneCalls.
    /// </summary>
    [DataContract]
    public class TUserPhoneCallbackRequestEnum : TEnum
    {
        /// <summary>
        /// Filled by the row-array constructor; the parameterless constructor leaves it unset.
        /// </summary>
        [DataMember] public TUserPhoneCallbackRequestEntry[] UserPhoneCallbackRequestsEntries;

        public TUserPhoneCallbackRequestEnum() : base() { }

        public TUserPhoneCallbackRequestEnum(DataSetPhoneCalls dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row the table's Rows collection holds, in that collection's order.
        /// </summary>
        public TUserPhoneCallbackRequestEnum(DataSetPhoneCalls dataSet, bool forUpdate) : this(dataSet.UserPhoneCallbackRequests.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserPhoneCallbackRequestEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TUserPhoneCallbackRequestEnum(DataRow[] rows, bool forUpdate)
        {
            // Every row must be a UserPhoneCallbackRequestsRow, or the cast throws
            // InvalidCastException; an empty array gives an empty entry array.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TUserPhoneCallbackRequestEntry((DataSetPhoneCalls.UserPhoneCallbackRequestsRow)row));
            }
            // The array is a snapshot: adding to objectList afterwards does not change it.
            UserPhoneCallbackRequestsEntries = objectList.Cast<TUserPhoneCallbackRequestEntry>().ToArray();
        }

        /// <summary>
        /// One callback-request row flattened into public fields; a column that is null leaves its
        /// value field at the type's default (0, null or DateTime.MinValue), so its _Is_Null flag
        /// must be checked first.
        /// </summary>
        [DataContract]
        public class TUserPhoneCallbackRequestEntry
        {
            [DataMember] public int m_IpPbxPhoneCallID;
            [DataMember] public bool m_IpPbxPhoneCallID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public short m_State;
            [DataMember] public bool m_State_Is_Null;
            [DataMember] public string m_CalledNumber;
            [DataMember] public bool m_CalledNumber_Is_Null;
            [DataMember] public string m_CalledName;
            [DataMember] public bool m_CalledName_Is_Null;
            [DataMember] public int m_CalledUserID;
            [DataMember] public bool m_CalledUserID_Is_Null;
            [DataMember] public DateTime m_DateTime;
            [DataMember] public bool m_DateTime_Is_Null;

            public TUserPhoneCallbackRequestEntry() : base() { }

            public TUserPhoneCallbackRequestEntry(DataSetPhoneCalls.UserPhoneCallbackRequestsRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Reads each column by name, sets its flag from IsNull first and casts only when the
            /// column isn't null, since unboxing DBNull to int, short or DateTime would throw. The
            /// column types must match the casts exactly; for example, State must be stored as
            /// short.
            /// </summary>
            public virtual void Init(DataSetPhoneCalls.UserPhoneCallbackRequestsRow dataRow)
            {
                m_IpPbxPhoneCallID_Is_Null = dataRow.IsNull("IpPbxPhoneCallID");
                if (!m_IpPbxPhoneCallID_Is_Null) { m_IpPbxPhoneCallID = (int)dataRow["IpPbxPhoneCallID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_State_Is_Null = dataRow.IsNull("State");
                if (!m_State_Is_Null) { m_State = (short)dataRow["State"]; }
                m_CalledNumber_Is_Null = dataRow.IsNull("CalledNumber");
                if (!m_CalledNumber_Is_Null) { m_CalledNumber = (string)dataRow["CalledNumber"]; }
                m_CalledName_Is_Null = dataRow.IsNull("CalledName");
                if (!m_CalledName_Is_Null) { m_CalledName = (string)dataRow["CalledName"]; }
                m_CalledUserID_Is_Null = dataRow.IsNull("CalledUserID");
                if (!m_CalledUserID_Is_Null) { m_CalledUserID = (int)dataRow["CalledUserID"]; }
                m_DateTime_Is_Null = dataRow.IsNull("DateTime");
                if (!m_DateTime_Is_Null) { m_DateTime = (DateTime)dataRow["DateTime"]; }
            }
        }
    }
}
