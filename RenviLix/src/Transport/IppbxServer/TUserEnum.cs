/*
 * Copies the Users rows of a DataSetUserView into serializable TUserEntry objects held in
 * UsersEntries. All constructors lead to the (DataRow[], bool) constructor. It builds one entry
 * per row through the inherited objectList and copies them, in row order, into the typed array.
 * Each entry carries user identity, location, login permissions, mobile and PIN settings, password
 * bytes and e-mail address, each paired with a null flag. The RIPIN bytes are the one exception:
 * they have no flag, and null stands for a null column.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.IppbxServer
{
    /// <summary>
    /// Transfer list of the Users rows of a DataSetUserView.
    /// </summary>
    [DataContract]
    public class TUserEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array gives an empty
        /// array.
        /// </summary>
        [DataMember] public TUserEntry[] UsersEntries;

        public TUserEnum() : base() { }

        public TUserEnum(DataSetUserView dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes a DataSetUserView rather than a DataSetIppbxServer and reads its Users table.
        /// </summary>
        public TUserEnum(DataSetUserView dataSet, bool forUpdate) : this(dataSet.Users.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TUserEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException here.
            foreach (DataRow row in rows)
            {
                // Rows that are not DataSetUserView.UsersRow instances throw InvalidCastException
                // at this cast.
                objectList.Add(new TUserEntry((DataSetUserView.UsersRow)row));
            }
            UsersEntries = objectList.Cast<TUserEntry>().ToArray();
        }

        [DataContract]
        public class TUserEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_ShortName;
            [DataMember] public bool m_ShortName_Is_Null;
            [DataMember] public int m_LocationID;
            [DataMember] public bool m_LocationID_Is_Null;
            [DataMember] public bool m_Locked;
            [DataMember] public bool m_Locked_Is_Null;
            [DataMember] public bool m_IpPbxLoginAllowed;
            [DataMember] public bool m_IpPbxLoginAllowed_Is_Null;
            [DataMember] public bool m_WindowsLoginAllowed;
            [DataMember] public bool m_WindowsLoginAllowed_Is_Null;
            [DataMember] public bool m_SIPLoginAllowed;
            [DataMember] public bool m_SIPLoginAllowed_Is_Null;
            [DataMember] public bool m_MobileExtensionEnabled;
            [DataMember] public bool m_MobileExtensionEnabled_Is_Null;
            [DataMember] public string m_NumberMobilePhone;
            [DataMember] public bool m_NumberMobilePhone_Is_Null;
            [DataMember] public string m_LanPhonePin;
            [DataMember] public bool m_LanPhonePin_Is_Null;
            [DataMember] public bool m_AutoLogin;
            [DataMember] public bool m_AutoLogin_Is_Null;
            /// <summary>
            /// A null IpPbxPassword column leaves this null with its flag true.
            /// </summary>
            [DataMember] public byte[] m_IpPbxPassword;
            [DataMember] public bool m_IpPbxPassword_Is_Null;
            [DataMember] public bool m_UseAsSystemPhone;
            [DataMember] public bool m_UseAsSystemPhone_Is_Null;
            [DataMember] public string m_EMailAddr;
            [DataMember] public bool m_EMailAddr_Is_Null;

            public TUserEntry() : base() { }

            public TUserEntry(DataSetUserView.UsersRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. A repeated call leaves old values in the fields of columns that
            /// are now null, and that includes m_RIPIN, which has no flag to show the change.
            /// </summary>
            public virtual void Init(DataSetUserView.UsersRow dataRow)
            {
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_ShortName_Is_Null = dataRow.IsNull("ShortName");
                if (!m_ShortName_Is_Null) { m_ShortName = (string)dataRow["ShortName"]; }
                m_LocationID_Is_Null = dataRow.IsNull("LocationID");
                if (!m_LocationID_Is_Null) { m_LocationID = (int)dataRow["LocationID"]; }
                // Example: a DBNull Locked sets m_Locked_Is_Null to true and m_Locked stays false.
                // A reader who skips the flag would take the user as unlocked.
                m_Locked_Is_Null = dataRow.IsNull("Locked");
                if (!m_Locked_Is_Null) { m_Locked = (bool)dataRow["Locked"]; }
                m_IpPbxLoginAllowed_Is_Null = dataRow.IsNull("IpPbxLoginAllowed");
                if (!m_IpPbxLoginAllowed_Is_Null) { m_IpPbxLoginAllowed = (bool)dataRow["IpPbxLoginAllowed"]; }
                m_WindowsLoginAllowed_Is_Null = dataRow.IsNull("WindowsLoginAllowed");
                if (!m_WindowsLoginAllowed_Is_Null) { m_WindowsLoginAllowed = (bool)dataRow["WindowsLoginAllowed"]; }
                m_SIPLoginAllowed_Is_Null = dataRow.IsNull("SIPLoginAllowed");
                if (!m_SIPLoginAllowed_Is_Null) { m_SIPLoginAllowed = (bool)dataRow["SIPLoginAllowed"]; }
                m_MobileExtensionEnabled_Is_Null = dataRow.IsNull("MobileExtensionEnabled");
                if (!m_MobileExtensionEnabled_Is_Null) { m_MobileExtensionEnabled = (bool)dataRow["MobileExtensionEnabled"]; }
                m_NumberMobilePhone_Is_Null = dataRow.IsNull("NumberMobilePhone");
                if (!m_NumberMobilePhone_Is_Null) { m_NumberMobilePhone = (string)dataRow["NumberMobilePhone"]; }
                m_LanPhonePin_Is_Null = dataRow.IsNull("LanPhonePin");
                if (!m_LanPhonePin_Is_Null) { m_LanPhonePin = (string)dataRow["LanPhonePin"]; }
                m_AutoLogin_Is_Null = dataRow.IsNull("AutoLogin");
                if (!m_AutoLogin_Is_Null) { m_AutoLogin = (bool)dataRow["AutoLogin"]; }
                m_IpPbxPassword_Is_Null = dataRow.IsNull("IpPbxPassword");
                // The cast requires the column to hold a byte array and throws
                // InvalidCastException for any other type.
                if (!m_IpPbxPassword_Is_Null) { m_IpPbxPassword = (byte[])dataRow["IpPbxPassword"]; }
                m_UseAsSystemPhone_Is_Null = dataRow.IsNull("UseAsSystemPhone");
                if (!m_UseAsSystemPhone_Is_Null) { m_UseAsSystemPhone = (bool)dataRow["UseAsSystemPhone"]; }
                m_EMailAddr_Is_Null = dataRow.IsNull("EMailAddr");
                if (!m_EMailAddr_Is_Null) { m_EMailAddr = (string)dataRow["EMailAddr"]; }
                // Unlike the other columns, RIPIN sets no null flag, so after a fresh construction
                // a null m_RIPIN is the only sign that the column was null.
                if (!dataRow.IsNull("RIPIN")) { m_RIPIN = (byte[])dataRow["RIPIN"]; }
            }

            /// <summary>The remote inquiry PIN; StringHide hides it before an entry leaves the server.</summary>
            [DataMember] public byte[] m_RIPIN;
        }
    }
}
