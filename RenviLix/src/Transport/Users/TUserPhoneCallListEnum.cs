/*
 * Turns the UserPhoneCallList rows of a DataSetPhoneCalls, or any array of such rows, into
 * serializable TUserPhoneCallListEntry objects detached from the DataSet. The dataset and
 * convenience constructors only pick the rows and a default forUpdate of false, then hand over to
 * the row-array constructor. That constructor builds one entry per row in row order, adds each to
 * the inherited objectList and finally copies the list into UserPhoneCallListEntries. Every column
 * is carried as a value plus an _Is_Null flag, because the value types int, short, bool and
 * DateTime cannot hold a database null themselves.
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
    /// Transfer list of the UserPhoneCallList rows of a DataSetPhoneCalls.
    /// </summary>
    [DataContract]
    public class TUserPhoneCallListEnum : TEnum
    {
        /// <summary>
        /// One entry per input row, in the same order; left null by the parameterless constructor
        /// and empty when the row array is empty.
        /// </summary>
        [DataMember] public TUserPhoneCallListEntry[] UserPhoneCallListEntries;

        public TUserPhoneCallListEnum() : base() { }

        public TUserPhoneCallListEnum(DataSetPhoneCalls dataSet) : this(dataSet, false) { }

        /// <summary>
        /// A null dataSet throws NullReferenceException here, before the row-array constructor
        /// runs.
        /// </summary>
        public TUserPhoneCallListEnum(DataSetPhoneCalls dataSet, bool forUpdate) : this(dataSet.UserPhoneCallList.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserPhoneCallListEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TUserPhoneCallListEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast requires a UserPhoneCallListRow; any other DataRow throws
                // InvalidCastException and the constructor fails without producing an object.
                objectList.Add(new TUserPhoneCallListEntry((DataSetPhoneCalls.UserPhoneCallListRow)row));
            }
            // The array is built once after the loop, so later changes to objectList are not
            // reflected in UserPhoneCallListEntries.
            UserPhoneCallListEntries = objectList.Cast<TUserPhoneCallListEntry>().ToArray();
        }

        [DataContract]
        public class TUserPhoneCallListEntry
        {
            [DataMember] public int m_IpPbxPhoneCallID;
            [DataMember] public bool m_IpPbxPhoneCallID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_CallingNumber;
            [DataMember] public bool m_CallingNumber_Is_Null;
            [DataMember] public string m_CallingName;
            [DataMember] public bool m_CallingName_Is_Null;
            /// <summary>
            /// m_State is a short, so the State column must hold an Int16; the unboxing cast to
            /// short fails for a boxed int.
            /// </summary>
            [DataMember] public short m_State;
            [DataMember] public bool m_State_Is_Null;
            /// <summary>
            /// When the matching _Is_Null flag is true, these DateTime fields stay at
            /// DateTime.MinValue for a new entry, which a reader must not take as a real time.
            /// </summary>
            [DataMember] public DateTime m_DateTime;
            [DataMember] public bool m_DateTime_Is_Null;
            [DataMember] public bool m_Viewed;
            [DataMember] public bool m_Viewed_Is_Null;
            [DataMember] public string m_CalledNumber;
            [DataMember] public bool m_CalledNumber_Is_Null;
            [DataMember] public string m_CalledName;
            [DataMember] public bool m_CalledName_Is_Null;
            [DataMember] public string m_ConnectedNumber;
            [DataMember] public bool m_ConnectedNumber_Is_Null;
            [DataMember] public string m_ConnectedName;
            [DataMember] public bool m_ConnectedName_Is_Null;
            [DataMember] public DateTime m_StartTime;
            [DataMember] public bool m_StartTime_Is_Null;
            [DataMember] public DateTime m_EndTime;
            [DataMember] public bool m_EndTime_Is_Null;

            public TUserPhoneCallListEntry() : base() { }

            public TUserPhoneCallListEntry(DataSetPhoneCalls.UserPhoneCallListRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetPhoneCalls.UserPhoneCallListRow dataRow)
            {
                // Each column is read in two steps: IsNull sets the flag, and the typed unboxing
                // cast runs only when the flag is false. Casting DBNull.Value to int, short, bool
                // or DateTime would throw InvalidCastException. A null string column therefore
                // sets a true flag and leaves the field untouched.
                m_IpPbxPhoneCallID_Is_Null = dataRow.IsNull("IpPbxPhoneCallID");
                if (!m_IpPbxPhoneCallID_Is_Null) { m_IpPbxPhoneCallID = (int)dataRow["IpPbxPhoneCallID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_CallingNumber_Is_Null = dataRow.IsNull("CallingNumber");
                if (!m_CallingNumber_Is_Null) { m_CallingNumber = (string)dataRow["CallingNumber"]; }
                m_CallingName_Is_Null = dataRow.IsNull("CallingName");
                if (!m_CallingName_Is_Null) { m_CallingName = (string)dataRow["CallingName"]; }
                m_State_Is_Null = dataRow.IsNull("State");
                if (!m_State_Is_Null) { m_State = (short)dataRow["State"]; }
                m_DateTime_Is_Null = dataRow.IsNull("DateTime");
                if (!m_DateTime_Is_Null) { m_DateTime = (DateTime)dataRow["DateTime"]; }
                m_Viewed_Is_Null = dataRow.IsNull("Viewed");
                if (!m_Viewed_Is_Null) { m_Viewed = (bool)dataRow["Viewed"]; }
                m_CalledNumber_Is_Null = dataRow.IsNull("CalledNumber");
                if (!m_CalledNumber_Is_Null) { m_CalledNumber = (string)dataRow["CalledNumber"]; }
                m_CalledName_Is_Null = dataRow.IsNull("CalledName");
                if (!m_CalledName_Is_Null) { m_CalledName = (string)dataRow["CalledName"]; }
                m_ConnectedNumber_Is_Null = dataRow.IsNull("ConnectedNumber");
                if (!m_ConnectedNumber_Is_Null) { m_ConnectedNumber = (string)dataRow["ConnectedNumber"]; }
                m_ConnectedName_Is_Null = dataRow.IsNull("ConnectedName");
                if (!m_ConnectedName_Is_Null) { m_ConnectedName = (string)dataRow["ConnectedName"]; }
                m_StartTime_Is_Null = dataRow.IsNull("StartTime");
                if (!m_StartTime_Is_Null) { m_StartTime = (DateTime)dataRow["StartTime"]; }
                m_EndTime_Is_Null = dataRow.IsNull("EndTime");
                if (!m_EndTime_Is_Null) { m_EndTime = (DateTime)dataRow["EndTime"]; }
            }
        }
    }
}
