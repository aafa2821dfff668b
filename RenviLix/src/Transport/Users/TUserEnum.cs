/*
 * Moves the Users rows of a DataSetUser, each with its child rows from the FK_Users_Membership,
 * FK_Users_UserEmailAddresses and FK_Users_InternalNumbers relations, into serializable entries,
 * and applies a returned list to a data set. Each TUserEntry copies every user column as a value
 * plus an _Is_Null flag and builds three child lists, which are bound or unbound along with it.
 * UpdateDataSet adds unbound entries through AddToDataSet, which inserts the row, reads the
 * assigned UserID and hands it to the children. It updates bound entries through GetBoundDataRow
 * and ExecuteChanges, which also pass the children on, and then removes deleted entries, children
 * first.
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
    /// Transfer list of the Users rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TUserEnum : TEnum
    {
        /// <summary>
        /// Entries to add or update. UpdateDataSet and Delete loop over this array without a null
        /// check, so a list sent back must contain it, even if it is empty.
        /// </summary>
        [DataMember] public TUserEntry[] UsersEntries;
        /// <summary>
        /// Entries to remove. The ?? guards in UpdateDataSet and Delete let a deserialized list
        /// leave this array out, since the serializer runs no constructor that would set it to an
        /// empty array.
        /// </summary>
        [DataMember] public TUserEntry[] UsersDeletedEntries;

        public TUserEnum() : base() { }

        /// <summary>
        /// Binding is on by default, so plain construction registers every user row in DataRowStore
        /// and passes forUpdate true to each entry's child lists.
        /// </summary>
        public TUserEnum(DataSetUser dataSet) : this(dataSet, true) { }

        /// <summary>
        /// The table's rows are taken in their stored order, and each becomes one entry that builds
        /// its own child lists from that row.
        /// </summary>
        public TUserEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.Users.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TUserEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast needs rows of the Users table. forUpdate is passed on unchanged, so an
                // entry and its three child lists follow the same binding choice.
                objectList.Add(new TUserEntry((DataSetUser.UsersRow)row, forUpdate));
            }
            // objectList comes from TEnum. ToArray makes a new array, so UsersEntries does not
            // follow later changes to objectList.
            UsersEntries = objectList.Cast<TUserEntry>().ToArray();
            // This is an empty array rather than null, so a freshly built list always serializes
            // with both arrays present.
            UsersDeletedEntries = new TUserEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetUser ds)
        {
            foreach (TUserEntry entry in UsersEntries)
            {
                // A user created on the client arrives with Guid.Empty and goes through
                // AddToDataSet, which inserts the row and then its children under the new UserID.
                // An entry read with forUpdate true goes through GetBoundDataRow instead.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // This call is made for its side effect. GetBoundDataRow(true) runs
                    // ExecuteChanges, which writes the user's columns and then lets the three
                    // child lists update themselves in the same data set. A detached row stops the
                    // loop with SDBConcurrencyException, and entries earlier in the loop stay
                    // applied.
                    entry.GetBoundDataRow();
                }
            }
            // Deletions start only after every add and update, so the children of users that are
            // kept are written before any user is removed.
            foreach (TUserEntry entry in UsersDeletedEntries ?? new TUserEntry[0])
            {
                // An unbound entry never had a row, so there is nothing to delete.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // TUserEntry.Delete first applies the entry to its row, then deletes the child
                    // lists, and deletes the user row last.
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Removes every user of both lists together with the children each entry holds. Unlike
        /// UpdateDataSet it does not skip Guid.Empty, so every entry in either list is expected to
        /// be bound.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TUserEntry entry in UsersEntries)
            {
                // Each call applies the entry, deletes its children and then its row, one user at
                // a time.
                entry.Delete();
            }
            foreach (TUserEntry entry in UsersDeletedEntries ?? new TUserEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TUserEntry
        {
            /// <summary>
            /// Guid.Empty means the entry has no row yet. Any other value is the key that
            /// DataRowStore.Instance.Add returned in Init.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// The three child lists are built in Init from the row's child rows, using the same
            /// forUpdate. They are null only for an entry made by the parameterless constructor or
            /// deserialized without them, and every use checks for null first.
            /// </summary>
            [DataMember] public TMembershipEnum m_TMembershipEnum;
            [DataMember] public TUserEmailAddressesEnum m_TUserEmailAddressesEnum;
            [DataMember] public TInternalNumberEnum m_TInternalNumberEnum;
            /// <summary>
            /// The user key. It is read in Init and overwritten by AddToDataSet with the value the
            /// table assigned, but CreateDataRow and ExecuteChanges never write it.
            /// </summary>
            [DataMember] public int m_UserID;
            /// <summary>
            /// Every _Is_Null flag records whether its column held DBNull. While it is true, the
            /// paired value field keeps its default (0, false, null or default DateTime),
            /// CreateDataRow writes DBNull instead of it, and ExecuteChanges never compares it.
            /// </summary>
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Login;
            [DataMember] public bool m_Login_Is_Null;
            /// <summary>
            /// These short fields mirror columns that Init unboxes as short. A column stored with
            /// another integer type would fail that cast, so the field type, the cast and the
            /// column type have to change together.
            /// </summary>
            [DataMember] public short m_DefaultFwd;
            [DataMember] public bool m_DefaultFwd_Is_Null;
            [DataMember] public short m_SuppressOwnNumber;
            [DataMember] public bool m_SuppressOwnNumber_Is_Null;
            [DataMember] public short m_DelRedialListOnExit;
            [DataMember] public bool m_DelRedialListOnExit_Is_Null;
            [DataMember] public short m_DelPhoneCallListOnExit;
            [DataMember] public bool m_DelPhoneCallListOnExit_Is_Null;
            [DataMember] public short m_DelPhoneCBListOnExit;
            [DataMember] public bool m_DelPhoneCBListOnExit_Is_Null;
            [DataMember] public short m_SecondCallEnabled;
            [DataMember] public bool m_SecondCallEnabled_Is_Null;
            [DataMember] public short m_FwdSecCall;
            [DataMember] public bool m_FwdSecCall_Is_Null;
            [DataMember] public short m_EnablePhoneCallList;
            [DataMember] public bool m_EnablePhoneCallList_Is_Null;
            [DataMember] public short m_RedialImmediately;
            [DataMember] public bool m_RedialImmediately_Is_Null;
            [DataMember] public string m_DefaultFwdNum;
            [DataMember] public bool m_DefaultFwdNum_Is_Null;
            /// <summary>
            /// The int fields follow the same rule: Init unboxes with (int), so the column must
            /// store exactly an int.
            /// </summary>
            [DataMember] public int m_MaxRedialListLen;
            [DataMember] public bool m_MaxRedialListLen_Is_Null;
            [DataMember] public int m_MaxPhoneCallListLen;
            [DataMember] public bool m_MaxPhoneCallListLen_Is_Null;
            [DataMember] public string m_Comment;
            [DataMember] public bool m_Comment_Is_Null;
            [DataMember] public string m_EMailAddr;
            [DataMember] public bool m_EMailAddr_Is_Null;
            [DataMember] public string m_ShortName;
            [DataMember] public bool m_ShortName_Is_Null;
            [DataMember] public string m_ScriptPath;
            [DataMember] public bool m_ScriptPath_Is_Null;
            /// <summary>
            /// The bool fields unbox with (bool). A false value with its flag false is a real false
            /// from the row, distinct from a null column, which sets the flag and also leaves the
            /// field false.
            /// </summary>
            [DataMember] public bool m_Locked;
            [DataMember] public bool m_Locked_Is_Null;
            [DataMember] public short m_FwdOnBusy;
            [DataMember] public bool m_FwdOnBusy_Is_Null;
            [DataMember] public short m_FwdOnNoAnswer;
            [DataMember] public bool m_FwdOnNoAnswer_Is_Null;
            [DataMember] public string m_FwdOnBusyNumber;
            [DataMember] public bool m_FwdOnBusyNumber_Is_Null;
            [DataMember] public string m_FwdOnNoAnswerNumber;
            [DataMember] public bool m_FwdOnNoAnswerNumber_Is_Null;
            [DataMember] public int m_FwdOnNoAnswerTimeout;
            [DataMember] public bool m_FwdOnNoAnswerTimeout_Is_Null;
            [DataMember] public string m_VoiceMailFile;
            [DataMember] public bool m_VoiceMailFile_Is_Null;
            [DataMember] public int m_MaxVoiceMailRecLen;
            [DataMember] public bool m_MaxVoiceMailRecLen_Is_Null;
            [DataMember] public int m_NewVoicemail;
            [DataMember] public bool m_NewVoicemail_Is_Null;
            [DataMember] public string m_ExchangeMailbox;
            [DataMember] public bool m_ExchangeMailbox_Is_Null;
            [DataMember] public string m_ExchangeMailboxID;
            [DataMember] public bool m_ExchangeMailboxID_Is_Null;
            [DataMember] public bool m_CodecG711;
            [DataMember] public bool m_CodecG711_Is_Null;
            [DataMember] public bool m_CodecG729;
            [DataMember] public bool m_CodecG729_Is_Null;
            [DataMember] public bool m_CodecT38;
            [DataMember] public bool m_CodecT38_Is_Null;
            [DataMember] public bool m_ConferenceUser;
            [DataMember] public bool m_ConferenceUser_Is_Null;
            /// <summary>
            /// Byte fields pair with columns that Init unboxes as byte, with the same exact-type
            /// rule as the short fields.
            /// </summary>
            [DataMember] public byte m_RecordingCodec;
            [DataMember] public bool m_RecordingCodec_Is_Null;
            [DataMember] public bool m_SIPLoginAllowed;
            [DataMember] public bool m_SIPLoginAllowed_Is_Null;
            [DataMember] public byte m_SIPAuthMode;
            [DataMember] public bool m_SIPAuthMode_Is_Null;
            [DataMember] public byte m_LoginDeviceType;
            [DataMember] public bool m_LoginDeviceType_Is_Null;
            [DataMember] public int m_ProfileID;
            [DataMember] public bool m_ProfileID_Is_Null;
            [DataMember] public int m_LocationID;
            [DataMember] public bool m_LocationID_Is_Null;
            [DataMember] public int m_FeatureProfileID;
            [DataMember] public bool m_FeatureProfileID_Is_Null;
            [DataMember] public bool m_WindowsLoginAllowed;
            [DataMember] public bool m_WindowsLoginAllowed_Is_Null;
            [DataMember] public int m_AdminProfileID;
            [DataMember] public bool m_AdminProfileID_Is_Null;
            [DataMember] public bool m_RIEnabled;
            [DataMember] public bool m_RIEnabled_Is_Null;
            [DataMember] public bool m_RIUsePIN;
            [DataMember] public bool m_RIUsePIN_Is_Null;
            /// <summary>
            /// This is the only array-valued field. ExecuteChanges hands the byte[] itself to
            /// TEnum.SameValue, and CreateDataRow assigns it to the column directly.
            /// </summary>
            [DataMember] public byte[] m_RIPIN;
            [DataMember] public bool m_RIPIN_Is_Null;
            [DataMember] public bool m_EnableParallelCalls;
            [DataMember] public bool m_EnableParallelCalls_Is_Null;
            [DataMember] public bool m_MobileExtensionEnabled;
            [DataMember] public bool m_MobileExtensionEnabled_Is_Null;
            [DataMember] public string m_NumberMobilePhone;
            [DataMember] public bool m_NumberMobilePhone_Is_Null;
            [DataMember] public bool m_IpPbxLoginAllowed;
            [DataMember] public bool m_IpPbxLoginAllowed_Is_Null;
            [DataMember] public bool m_CodecG722;
            [DataMember] public bool m_CodecG722_Is_Null;
            [DataMember] public short m_MediaEncryptionType;
            [DataMember] public bool m_MediaEncryptionType_Is_Null;
            [DataMember] public bool m_CodecTransparent;
            [DataMember] public bool m_CodecTransparent_Is_Null;
            [DataMember] public bool m_NoSupportOfInitialInvitesWithG711AndT38;
            [DataMember] public bool m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null;
            [DataMember] public bool m_SupportsFaxmethod3;
            [DataMember] public bool m_SupportsFaxmethod3_Is_Null;
            [DataMember] public bool m_CodecG711_A_law;
            [DataMember] public bool m_CodecG711_A_law_Is_Null;
            [DataMember] public short m_CodecPreferenceMode;
            [DataMember] public bool m_CodecPreferenceMode_Is_Null;
            [DataMember] public bool m_UseServerDefaultCodecs;
            [DataMember] public bool m_UseServerDefaultCodecs_Is_Null;
            [DataMember] public bool m_RecordingWizard;
            [DataMember] public bool m_RecordingWizard_Is_Null;
            [DataMember] public bool m_PasswordExpired;
            [DataMember] public bool m_PasswordExpired_Is_Null;
            [DataMember] public byte m_PasswordPolicyEnabled;
            [DataMember] public bool m_PasswordPolicyEnabled_Is_Null;
            [DataMember] public string m_CertificateThumbprint;
            [DataMember] public bool m_CertificateThumbprint_Is_Null;
            [DataMember] public string m_LanPhonePin;
            [DataMember] public bool m_LanPhonePin_Is_Null;
            [DataMember] public bool m_AutoLogin;
            [DataMember] public bool m_AutoLogin_Is_Null;
            [DataMember] public bool m_FederatedLoginAllowed;
            [DataMember] public bool m_FederatedLoginAllowed_Is_Null;
            [DataMember] public int m_AppMode;
            [DataMember] public bool m_AppMode_Is_Null;
            [DataMember] public int m_VoiceTranscriptionEnabled;
            [DataMember] public bool m_VoiceTranscriptionEnabled_Is_Null;
            [DataMember] public int m_ACDEnabled;
            [DataMember] public bool m_ACDEnabled_Is_Null;
            [DataMember] public int m_VoiceMessageQuotaHandling;
            [DataMember] public bool m_VoiceMessageQuotaHandling_Is_Null;
            /// <summary>
            /// This is the only DateTime field. A null LoginTime column leaves it at
            /// default(DateTime), which carries no meaning while m_LoginTime_Is_Null is true.
            /// </summary>
            [DataMember] public DateTime m_LoginTime;
            [DataMember] public bool m_LoginTime_Is_Null;
            [DataMember] public string m_AutoLoginPhone;
            [DataMember] public bool m_AutoLoginPhone_Is_Null;
            /// <summary>
            /// This is the last column pair. Init, CreateDataRow and ExecuteChanges handle the
            /// columns in this same order, so a new column has to be added in all three places and
            /// in this field list.
            /// </summary>
            [DataMember] public string m_ChatUserId;
            [DataMember] public bool m_ChatUserId_Is_Null;

            public TUserEntry() : base() { }

            /// <summary>
            /// Binding is on by default, as in the list constructors, so the entry's row is
            /// registered and forUpdate true reaches the child lists.
            /// </summary>
            public TUserEntry(DataSetUser.UsersRow dataRow) : this(dataRow, true) { }

            public TUserEntry(DataSetUser.UsersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            /// <summary>
            /// Always binds. Use Init(row, false) for an unbound copy.
            /// </summary>
            public virtual void Init(DataSetUser.UsersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetUser.UsersRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Every column name read here must exist in the Users table, because
                // DataRow.IsNull and the indexer look it up by name.
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                // UserID is taken from the row as it stands. A row added earlier in the same data
                // set already carries the value its table assigned.
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Login_Is_Null = dataRow.IsNull("Login");
                if (!m_Login_Is_Null) { m_Login = (string)dataRow["Login"]; }
                m_DefaultFwd_Is_Null = dataRow.IsNull("DefaultFwd");
                // (short) is an unboxing cast. It succeeds only if the stored object is exactly a
                // short, so a column holding an int throws InvalidCastException here rather than
                // converting.
                if (!m_DefaultFwd_Is_Null) { m_DefaultFwd = (short)dataRow["DefaultFwd"]; }
                m_SuppressOwnNumber_Is_Null = dataRow.IsNull("SuppressOwnNumber");
                if (!m_SuppressOwnNumber_Is_Null) { m_SuppressOwnNumber = (short)dataRow["SuppressOwnNumber"]; }
                m_DelRedialListOnExit_Is_Null = dataRow.IsNull("DelRedialListOnExit");
                if (!m_DelRedialListOnExit_Is_Null) { m_DelRedialListOnExit = (short)dataRow["DelRedialListOnExit"]; }
                m_DelPhoneCallListOnExit_Is_Null = dataRow.IsNull("DelPhoneCallListOnExit");
                if (!m_DelPhoneCallListOnExit_Is_Null) { m_DelPhoneCallListOnExit = (short)dataRow["DelPhoneCallListOnExit"]; }
                m_DelPhoneCBListOnExit_Is_Null = dataRow.IsNull("DelPhoneCBListOnExit");
                if (!m_DelPhoneCBListOnExit_Is_Null) { m_DelPhoneCBListOnExit = (short)dataRow["DelPhoneCBListOnExit"]; }
                m_SecondCallEnabled_Is_Null = dataRow.IsNull("SecondCallEnabled");
                if (!m_SecondCallEnabled_Is_Null) { m_SecondCallEnabled = (short)dataRow["SecondCallEnabled"]; }
                m_FwdSecCall_Is_Null = dataRow.IsNull("FwdSecCall");
                if (!m_FwdSecCall_Is_Null) { m_FwdSecCall = (short)dataRow["FwdSecCall"]; }
                m_EnablePhoneCallList_Is_Null = dataRow.IsNull("EnablePhoneCallList");
                if (!m_EnablePhoneCallList_Is_Null) { m_EnablePhoneCallList = (short)dataRow["EnablePhoneCallList"]; }
                m_RedialImmediately_Is_Null = dataRow.IsNull("RedialImmediately");
                if (!m_RedialImmediately_Is_Null) { m_RedialImmediately = (short)dataRow["RedialImmediately"]; }
                m_DefaultFwdNum_Is_Null = dataRow.IsNull("DefaultFwdNum");
                if (!m_DefaultFwdNum_Is_Null) { m_DefaultFwdNum = (string)dataRow["DefaultFwdNum"]; }
                m_MaxRedialListLen_Is_Null = dataRow.IsNull("MaxRedialListLen");
                if (!m_MaxRedialListLen_Is_Null) { m_MaxRedialListLen = (int)dataRow["MaxRedialListLen"]; }
                m_MaxPhoneCallListLen_Is_Null = dataRow.IsNull("MaxPhoneCallListLen");
                if (!m_MaxPhoneCallListLen_Is_Null) { m_MaxPhoneCallListLen = (int)dataRow["MaxPhoneCallListLen"]; }
                m_Comment_Is_Null = dataRow.IsNull("Comment");
                if (!m_Comment_Is_Null) { m_Comment = (string)dataRow["Comment"]; }
                m_EMailAddr_Is_Null = dataRow.IsNull("EMailAddr");
                if (!m_EMailAddr_Is_Null) { m_EMailAddr = (string)dataRow["EMailAddr"]; }
                m_ShortName_Is_Null = dataRow.IsNull("ShortName");
                if (!m_ShortName_Is_Null) { m_ShortName = (string)dataRow["ShortName"]; }
                m_ScriptPath_Is_Null = dataRow.IsNull("ScriptPath");
                if (!m_ScriptPath_Is_Null) { m_ScriptPath = (string)dataRow["ScriptPath"]; }
                m_Locked_Is_Null = dataRow.IsNull("Locked");
                // A null Locked column sets m_Locked_Is_Null and leaves m_Locked false. Code that
                // reads m_Locked without the flag cannot tell that case from an unlocked row.
                if (!m_Locked_Is_Null) { m_Locked = (bool)dataRow["Locked"]; }
                m_FwdOnBusy_Is_Null = dataRow.IsNull("FwdOnBusy");
                if (!m_FwdOnBusy_Is_Null) { m_FwdOnBusy = (short)dataRow["FwdOnBusy"]; }
                m_FwdOnNoAnswer_Is_Null = dataRow.IsNull("FwdOnNoAnswer");
                if (!m_FwdOnNoAnswer_Is_Null) { m_FwdOnNoAnswer = (short)dataRow["FwdOnNoAnswer"]; }
                m_FwdOnBusyNumber_Is_Null = dataRow.IsNull("FwdOnBusyNumber");
                if (!m_FwdOnBusyNumber_Is_Null) { m_FwdOnBusyNumber = (string)dataRow["FwdOnBusyNumber"]; }
                m_FwdOnNoAnswerNumber_Is_Null = dataRow.IsNull("FwdOnNoAnswerNumber");
                if (!m_FwdOnNoAnswerNumber_Is_Null) { m_FwdOnNoAnswerNumber = (string)dataRow["FwdOnNoAnswerNumber"]; }
                m_FwdOnNoAnswerTimeout_Is_Null = dataRow.IsNull("FwdOnNoAnswerTimeout");
                if (!m_FwdOnNoAnswerTimeout_Is_Null) { m_FwdOnNoAnswerTimeout = (int)dataRow["FwdOnNoAnswerTimeout"]; }
                m_VoiceMailFile_Is_Null = dataRow.IsNull("VoiceMailFile");
                if (!m_VoiceMailFile_Is_Null) { m_VoiceMailFile = (string)dataRow["VoiceMailFile"]; }
                m_MaxVoiceMailRecLen_Is_Null = dataRow.IsNull("MaxVoiceMailRecLen");
                if (!m_MaxVoiceMailRecLen_Is_Null) { m_MaxVoiceMailRecLen = (int)dataRow["MaxVoiceMailRecLen"]; }
                m_NewVoicemail_Is_Null = dataRow.IsNull("NewVoicemail");
                if (!m_NewVoicemail_Is_Null) { m_NewVoicemail = (int)dataRow["NewVoicemail"]; }
                m_ExchangeMailbox_Is_Null = dataRow.IsNull("ExchangeMailbox");
                if (!m_ExchangeMailbox_Is_Null) { m_ExchangeMailbox = (string)dataRow["ExchangeMailbox"]; }
                m_ExchangeMailboxID_Is_Null = dataRow.IsNull("ExchangeMailboxID");
                if (!m_ExchangeMailboxID_Is_Null) { m_ExchangeMailboxID = (string)dataRow["ExchangeMailboxID"]; }
                m_CodecG711_Is_Null = dataRow.IsNull("CodecG711");
                if (!m_CodecG711_Is_Null) { m_CodecG711 = (bool)dataRow["CodecG711"]; }
                m_CodecG729_Is_Null = dataRow.IsNull("CodecG729");
                if (!m_CodecG729_Is_Null) { m_CodecG729 = (bool)dataRow["CodecG729"]; }
                m_CodecT38_Is_Null = dataRow.IsNull("CodecT38");
                if (!m_CodecT38_Is_Null) { m_CodecT38 = (bool)dataRow["CodecT38"]; }
                m_ConferenceUser_Is_Null = dataRow.IsNull("ConferenceUser");
                if (!m_ConferenceUser_Is_Null) { m_ConferenceUser = (bool)dataRow["ConferenceUser"]; }
                m_RecordingCodec_Is_Null = dataRow.IsNull("RecordingCodec");
                // Byte unboxing, as for SIPAuthMode, LoginDeviceType and PasswordPolicyEnabled
                // further down.
                if (!m_RecordingCodec_Is_Null) { m_RecordingCodec = (byte)dataRow["RecordingCodec"]; }
                m_SIPLoginAllowed_Is_Null = dataRow.IsNull("SIPLoginAllowed");
                if (!m_SIPLoginAllowed_Is_Null) { m_SIPLoginAllowed = (bool)dataRow["SIPLoginAllowed"]; }
                m_SIPAuthMode_Is_Null = dataRow.IsNull("SIPAuthMode");
                if (!m_SIPAuthMode_Is_Null) { m_SIPAuthMode = (byte)dataRow["SIPAuthMode"]; }
                m_LoginDeviceType_Is_Null = dataRow.IsNull("LoginDeviceType");
                if (!m_LoginDeviceType_Is_Null) { m_LoginDeviceType = (byte)dataRow["LoginDeviceType"]; }
                m_ProfileID_Is_Null = dataRow.IsNull("ProfileID");
                if (!m_ProfileID_Is_Null) { m_ProfileID = (int)dataRow["ProfileID"]; }
                m_LocationID_Is_Null = dataRow.IsNull("LocationID");
                if (!m_LocationID_Is_Null) { m_LocationID = (int)dataRow["LocationID"]; }
                m_FeatureProfileID_Is_Null = dataRow.IsNull("FeatureProfileID");
                if (!m_FeatureProfileID_Is_Null) { m_FeatureProfileID = (int)dataRow["FeatureProfileID"]; }
                m_WindowsLoginAllowed_Is_Null = dataRow.IsNull("WindowsLoginAllowed");
                if (!m_WindowsLoginAllowed_Is_Null) { m_WindowsLoginAllowed = (bool)dataRow["WindowsLoginAllowed"]; }
                m_AdminProfileID_Is_Null = dataRow.IsNull("AdminProfileID");
                if (!m_AdminProfileID_Is_Null) { m_AdminProfileID = (int)dataRow["AdminProfileID"]; }
                m_RIEnabled_Is_Null = dataRow.IsNull("RIEnabled");
                if (!m_RIEnabled_Is_Null) { m_RIEnabled = (bool)dataRow["RIEnabled"]; }
                m_RIUsePIN_Is_Null = dataRow.IsNull("RIUsePIN");
                if (!m_RIUsePIN_Is_Null) { m_RIUsePIN = (bool)dataRow["RIUsePIN"]; }
                m_RIPIN_Is_Null = dataRow.IsNull("RIPIN");
                // RIPIN is the only column read as an array.
                if (!m_RIPIN_Is_Null) { m_RIPIN = (byte[])dataRow["RIPIN"]; }
                m_EnableParallelCalls_Is_Null = dataRow.IsNull("EnableParallelCalls");
                if (!m_EnableParallelCalls_Is_Null) { m_EnableParallelCalls = (bool)dataRow["EnableParallelCalls"]; }
                m_MobileExtensionEnabled_Is_Null = dataRow.IsNull("MobileExtensionEnabled");
                if (!m_MobileExtensionEnabled_Is_Null) { m_MobileExtensionEnabled = (bool)dataRow["MobileExtensionEnabled"]; }
                m_NumberMobilePhone_Is_Null = dataRow.IsNull("NumberMobilePhone");
                if (!m_NumberMobilePhone_Is_Null) { m_NumberMobilePhone = (string)dataRow["NumberMobilePhone"]; }
                m_IpPbxLoginAllowed_Is_Null = dataRow.IsNull("IpPbxLoginAllowed");
                if (!m_IpPbxLoginAllowed_Is_Null) { m_IpPbxLoginAllowed = (bool)dataRow["IpPbxLoginAllowed"]; }
                m_CodecG722_Is_Null = dataRow.IsNull("CodecG722");
                if (!m_CodecG722_Is_Null) { m_CodecG722 = (bool)dataRow["CodecG722"]; }
                m_MediaEncryptionType_Is_Null = dataRow.IsNull("MediaEncryptionType");
                if (!m_MediaEncryptionType_Is_Null) { m_MediaEncryptionType = (short)dataRow["MediaEncryptionType"]; }
                m_CodecTransparent_Is_Null = dataRow.IsNull("CodecTransparent");
                if (!m_CodecTransparent_Is_Null) { m_CodecTransparent = (bool)dataRow["CodecTransparent"]; }
                m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null = dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38");
                if (!m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null) { m_NoSupportOfInitialInvitesWithG711AndT38 = (bool)dataRow["NoSupportOfInitialInvitesWithG711AndT38"]; }
                m_SupportsFaxmethod3_Is_Null = dataRow.IsNull("SupportsFaxmethod3");
                if (!m_SupportsFaxmethod3_Is_Null) { m_SupportsFaxmethod3 = (bool)dataRow["SupportsFaxmethod3"]; }
                m_CodecG711_A_law_Is_Null = dataRow.IsNull("CodecG711_A_law");
                if (!m_CodecG711_A_law_Is_Null) { m_CodecG711_A_law = (bool)dataRow["CodecG711_A_law"]; }
                m_CodecPreferenceMode_Is_Null = dataRow.IsNull("CodecPreferenceMode");
                if (!m_CodecPreferenceMode_Is_Null) { m_CodecPreferenceMode = (short)dataRow["CodecPreferenceMode"]; }
                m_UseServerDefaultCodecs_Is_Null = dataRow.IsNull("UseServerDefaultCodecs");
                if (!m_UseServerDefaultCodecs_Is_Null) { m_UseServerDefaultCodecs = (bool)dataRow["UseServerDefaultCodecs"]; }
                m_RecordingWizard_Is_Null = dataRow.IsNull("RecordingWizard");
                if (!m_RecordingWizard_Is_Null) { m_RecordingWizard = (bool)dataRow["RecordingWizard"]; }
                m_PasswordExpired_Is_Null = dataRow.IsNull("PasswordExpired");
                if (!m_PasswordExpired_Is_Null) { m_PasswordExpired = (bool)dataRow["PasswordExpired"]; }
                m_PasswordPolicyEnabled_Is_Null = dataRow.IsNull("PasswordPolicyEnabled");
                if (!m_PasswordPolicyEnabled_Is_Null) { m_PasswordPolicyEnabled = (byte)dataRow["PasswordPolicyEnabled"]; }
                m_CertificateThumbprint_Is_Null = dataRow.IsNull("CertificateThumbprint");
                if (!m_CertificateThumbprint_Is_Null) { m_CertificateThumbprint = (string)dataRow["CertificateThumbprint"]; }
                m_LanPhonePin_Is_Null = dataRow.IsNull("LanPhonePin");
                if (!m_LanPhonePin_Is_Null) { m_LanPhonePin = (string)dataRow["LanPhonePin"]; }
                m_AutoLogin_Is_Null = dataRow.IsNull("AutoLogin");
                if (!m_AutoLogin_Is_Null) { m_AutoLogin = (bool)dataRow["AutoLogin"]; }
                m_FederatedLoginAllowed_Is_Null = dataRow.IsNull("FederatedLoginAllowed");
                if (!m_FederatedLoginAllowed_Is_Null) { m_FederatedLoginAllowed = (bool)dataRow["FederatedLoginAllowed"]; }
                m_AppMode_Is_Null = dataRow.IsNull("AppMode");
                if (!m_AppMode_Is_Null) { m_AppMode = (int)dataRow["AppMode"]; }
                m_VoiceTranscriptionEnabled_Is_Null = dataRow.IsNull("VoiceTranscriptionEnabled");
                if (!m_VoiceTranscriptionEnabled_Is_Null) { m_VoiceTranscriptionEnabled = (int)dataRow["VoiceTranscriptionEnabled"]; }
                m_ACDEnabled_Is_Null = dataRow.IsNull("ACDEnabled");
                if (!m_ACDEnabled_Is_Null) { m_ACDEnabled = (int)dataRow["ACDEnabled"]; }
                m_VoiceMessageQuotaHandling_Is_Null = dataRow.IsNull("VoiceMessageQuotaHandling");
                if (!m_VoiceMessageQuotaHandling_Is_Null) { m_VoiceMessageQuotaHandling = (int)dataRow["VoiceMessageQuotaHandling"]; }
                m_LoginTime_Is_Null = dataRow.IsNull("LoginTime");
                // LoginTime is the only DateTime column read for a user.
                if (!m_LoginTime_Is_Null) { m_LoginTime = (DateTime)dataRow["LoginTime"]; }
                m_AutoLoginPhone_Is_Null = dataRow.IsNull("AutoLoginPhone");
                if (!m_AutoLoginPhone_Is_Null) { m_AutoLoginPhone = (string)dataRow["AutoLoginPhone"]; }
                m_ChatUserId_Is_Null = dataRow.IsNull("ChatUserId");
                if (!m_ChatUserId_Is_Null) { m_ChatUserId = (string)dataRow["ChatUserId"]; }
                // The child lists are built last, from GetChildRows over the named relations,
                // which must exist in the data set. forUpdate is passed on, so the children follow
                // the same binding choice as the user.
                m_TMembershipEnum = new TMembershipEnum(dataRow.GetChildRows("FK_Users_Membership"), forUpdate);
                m_TUserEmailAddressesEnum = new TUserEmailAddressesEnum(dataRow.GetChildRows("FK_Users_UserEmailAddresses"), forUpdate);
                m_TInternalNumberEnum = new TInternalNumberEnum(dataRow.GetChildRows("FK_Users_InternalNumbers"), forUpdate);
            }

            /// <summary>The new row gets no UserID here: the table assigns it when the row is added.</summary>
            public virtual DataSetUser.UsersRow CreateDataRow(DataSetUser.UsersDataTable dataTable)
            {
                // NewRow gives a row with the Users schema that is not in the table yet. UserID is
                // not set and is left to the table.
                DataSetUser.UsersRow newRow = (DataSetUser.UsersRow)dataTable.NewRow();
                // Every non-key column is set from here on, DBNull where the flag is true. A
                // column default of the table therefore never replaces a null the entry carries:
                // m_Name_Is_Null true gives Name DBNull even if the column defines a default.
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Login_Is_Null) { newRow["Login"] = DBNull.Value; } else { newRow["Login"] = m_Login; }
                if (m_DefaultFwd_Is_Null) { newRow["DefaultFwd"] = DBNull.Value; } else { newRow["DefaultFwd"] = m_DefaultFwd; }
                if (m_SuppressOwnNumber_Is_Null) { newRow["SuppressOwnNumber"] = DBNull.Value; } else { newRow["SuppressOwnNumber"] = m_SuppressOwnNumber; }
                if (m_DelRedialListOnExit_Is_Null) { newRow["DelRedialListOnExit"] = DBNull.Value; } else { newRow["DelRedialListOnExit"] = m_DelRedialListOnExit; }
                if (m_DelPhoneCallListOnExit_Is_Null) { newRow["DelPhoneCallListOnExit"] = DBNull.Value; } else { newRow["DelPhoneCallListOnExit"] = m_DelPhoneCallListOnExit; }
                if (m_DelPhoneCBListOnExit_Is_Null) { newRow["DelPhoneCBListOnExit"] = DBNull.Value; } else { newRow["DelPhoneCBListOnExit"] = m_DelPhoneCBListOnExit; }
                if (m_SecondCallEnabled_Is_Null) { newRow["SecondCallEnabled"] = DBNull.Value; } else { newRow["SecondCallEnabled"] = m_SecondCallEnabled; }
                if (m_FwdSecCall_Is_Null) { newRow["FwdSecCall"] = DBNull.Value; } else { newRow["FwdSecCall"] = m_FwdSecCall; }
                if (m_EnablePhoneCallList_Is_Null) { newRow["EnablePhoneCallList"] = DBNull.Value; } else { newRow["EnablePhoneCallList"] = m_EnablePhoneCallList; }
                if (m_RedialImmediately_Is_Null) { newRow["RedialImmediately"] = DBNull.Value; } else { newRow["RedialImmediately"] = m_RedialImmediately; }
                if (m_DefaultFwdNum_Is_Null) { newRow["DefaultFwdNum"] = DBNull.Value; } else { newRow["DefaultFwdNum"] = m_DefaultFwdNum; }
                if (m_MaxRedialListLen_Is_Null) { newRow["MaxRedialListLen"] = DBNull.Value; } else { newRow["MaxRedialListLen"] = m_MaxRedialListLen; }
                if (m_MaxPhoneCallListLen_Is_Null) { newRow["MaxPhoneCallListLen"] = DBNull.Value; } else { newRow["MaxPhoneCallListLen"] = m_MaxPhoneCallListLen; }
                if (m_Comment_Is_Null) { newRow["Comment"] = DBNull.Value; } else { newRow["Comment"] = m_Comment; }
                if (m_EMailAddr_Is_Null) { newRow["EMailAddr"] = DBNull.Value; } else { newRow["EMailAddr"] = m_EMailAddr; }
                if (m_ShortName_Is_Null) { newRow["ShortName"] = DBNull.Value; } else { newRow["ShortName"] = m_ShortName; }
                if (m_ScriptPath_Is_Null) { newRow["ScriptPath"] = DBNull.Value; } else { newRow["ScriptPath"] = m_ScriptPath; }
                // Bool, short, int and byte fields are boxed and assigned as they are, so each
                // column must accept a value of exactly the field's type.
                if (m_Locked_Is_Null) { newRow["Locked"] = DBNull.Value; } else { newRow["Locked"] = m_Locked; }
                if (m_FwdOnBusy_Is_Null) { newRow["FwdOnBusy"] = DBNull.Value; } else { newRow["FwdOnBusy"] = m_FwdOnBusy; }
                if (m_FwdOnNoAnswer_Is_Null) { newRow["FwdOnNoAnswer"] = DBNull.Value; } else { newRow["FwdOnNoAnswer"] = m_FwdOnNoAnswer; }
                if (m_FwdOnBusyNumber_Is_Null) { newRow["FwdOnBusyNumber"] = DBNull.Value; } else { newRow["FwdOnBusyNumber"] = m_FwdOnBusyNumber; }
                if (m_FwdOnNoAnswerNumber_Is_Null) { newRow["FwdOnNoAnswerNumber"] = DBNull.Value; } else { newRow["FwdOnNoAnswerNumber"] = m_FwdOnNoAnswerNumber; }
                if (m_FwdOnNoAnswerTimeout_Is_Null) { newRow["FwdOnNoAnswerTimeout"] = DBNull.Value; } else { newRow["FwdOnNoAnswerTimeout"] = m_FwdOnNoAnswerTimeout; }
                if (m_VoiceMailFile_Is_Null) { newRow["VoiceMailFile"] = DBNull.Value; } else { newRow["VoiceMailFile"] = m_VoiceMailFile; }
                if (m_MaxVoiceMailRecLen_Is_Null) { newRow["MaxVoiceMailRecLen"] = DBNull.Value; } else { newRow["MaxVoiceMailRecLen"] = m_MaxVoiceMailRecLen; }
                if (m_NewVoicemail_Is_Null) { newRow["NewVoicemail"] = DBNull.Value; } else { newRow["NewVoicemail"] = m_NewVoicemail; }
                if (m_ExchangeMailbox_Is_Null) { newRow["ExchangeMailbox"] = DBNull.Value; } else { newRow["ExchangeMailbox"] = m_ExchangeMailbox; }
                if (m_ExchangeMailboxID_Is_Null) { newRow["ExchangeMailboxID"] = DBNull.Value; } else { newRow["ExchangeMailboxID"] = m_ExchangeMailboxID; }
                if (m_CodecG711_Is_Null) { newRow["CodecG711"] = DBNull.Value; } else { newRow["CodecG711"] = m_CodecG711; }
                if (m_CodecG729_Is_Null) { newRow["CodecG729"] = DBNull.Value; } else { newRow["CodecG729"] = m_CodecG729; }
                if (m_CodecT38_Is_Null) { newRow["CodecT38"] = DBNull.Value; } else { newRow["CodecT38"] = m_CodecT38; }
                if (m_ConferenceUser_Is_Null) { newRow["ConferenceUser"] = DBNull.Value; } else { newRow["ConferenceUser"] = m_ConferenceUser; }
                if (m_RecordingCodec_Is_Null) { newRow["RecordingCodec"] = DBNull.Value; } else { newRow["RecordingCodec"] = m_RecordingCodec; }
                if (m_SIPLoginAllowed_Is_Null) { newRow["SIPLoginAllowed"] = DBNull.Value; } else { newRow["SIPLoginAllowed"] = m_SIPLoginAllowed; }
                if (m_SIPAuthMode_Is_Null) { newRow["SIPAuthMode"] = DBNull.Value; } else { newRow["SIPAuthMode"] = m_SIPAuthMode; }
                if (m_LoginDeviceType_Is_Null) { newRow["LoginDeviceType"] = DBNull.Value; } else { newRow["LoginDeviceType"] = m_LoginDeviceType; }
                if (m_ProfileID_Is_Null) { newRow["ProfileID"] = DBNull.Value; } else { newRow["ProfileID"] = m_ProfileID; }
                if (m_LocationID_Is_Null) { newRow["LocationID"] = DBNull.Value; } else { newRow["LocationID"] = m_LocationID; }
                if (m_FeatureProfileID_Is_Null) { newRow["FeatureProfileID"] = DBNull.Value; } else { newRow["FeatureProfileID"] = m_FeatureProfileID; }
                if (m_WindowsLoginAllowed_Is_Null) { newRow["WindowsLoginAllowed"] = DBNull.Value; } else { newRow["WindowsLoginAllowed"] = m_WindowsLoginAllowed; }
                if (m_AdminProfileID_Is_Null) { newRow["AdminProfileID"] = DBNull.Value; } else { newRow["AdminProfileID"] = m_AdminProfileID; }
                if (m_RIEnabled_Is_Null) { newRow["RIEnabled"] = DBNull.Value; } else { newRow["RIEnabled"] = m_RIEnabled; }
                if (m_RIUsePIN_Is_Null) { newRow["RIUsePIN"] = DBNull.Value; } else { newRow["RIUsePIN"] = m_RIUsePIN; }
                // RIPIN receives the byte[] field. A true flag writes DBNull instead.
                if (m_RIPIN_Is_Null) { newRow["RIPIN"] = DBNull.Value; } else { newRow["RIPIN"] = m_RIPIN; }
                if (m_EnableParallelCalls_Is_Null) { newRow["EnableParallelCalls"] = DBNull.Value; } else { newRow["EnableParallelCalls"] = m_EnableParallelCalls; }
                if (m_MobileExtensionEnabled_Is_Null) { newRow["MobileExtensionEnabled"] = DBNull.Value; } else { newRow["MobileExtensionEnabled"] = m_MobileExtensionEnabled; }
                if (m_NumberMobilePhone_Is_Null) { newRow["NumberMobilePhone"] = DBNull.Value; } else { newRow["NumberMobilePhone"] = m_NumberMobilePhone; }
                if (m_IpPbxLoginAllowed_Is_Null) { newRow["IpPbxLoginAllowed"] = DBNull.Value; } else { newRow["IpPbxLoginAllowed"] = m_IpPbxLoginAllowed; }
                if (m_CodecG722_Is_Null) { newRow["CodecG722"] = DBNull.Value; } else { newRow["CodecG722"] = m_CodecG722; }
                if (m_MediaEncryptionType_Is_Null) { newRow["MediaEncryptionType"] = DBNull.Value; } else { newRow["MediaEncryptionType"] = m_MediaEncryptionType; }
                if (m_CodecTransparent_Is_Null) { newRow["CodecTransparent"] = DBNull.Value; } else { newRow["CodecTransparent"] = m_CodecTransparent; }
                if (m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null) { newRow["NoSupportOfInitialInvitesWithG711AndT38"] = DBNull.Value; } else { newRow["NoSupportOfInitialInvitesWithG711AndT38"] = m_NoSupportOfInitialInvitesWithG711AndT38; }
                if (m_SupportsFaxmethod3_Is_Null) { newRow["SupportsFaxmethod3"] = DBNull.Value; } else { newRow["SupportsFaxmethod3"] = m_SupportsFaxmethod3; }
                if (m_CodecG711_A_law_Is_Null) { newRow["CodecG711_A_law"] = DBNull.Value; } else { newRow["CodecG711_A_law"] = m_CodecG711_A_law; }
                if (m_CodecPreferenceMode_Is_Null) { newRow["CodecPreferenceMode"] = DBNull.Value; } else { newRow["CodecPreferenceMode"] = m_CodecPreferenceMode; }
                if (m_UseServerDefaultCodecs_Is_Null) { newRow["UseServerDefaultCodecs"] = DBNull.Value; } else { newRow["UseServerDefaultCodecs"] = m_UseServerDefaultCodecs; }
                if (m_RecordingWizard_Is_Null) { newRow["RecordingWizard"] = DBNull.Value; } else { newRow["RecordingWizard"] = m_RecordingWizard; }
                if (m_PasswordExpired_Is_Null) { newRow["PasswordExpired"] = DBNull.Value; } else { newRow["PasswordExpired"] = m_PasswordExpired; }
                if (m_PasswordPolicyEnabled_Is_Null) { newRow["PasswordPolicyEnabled"] = DBNull.Value; } else { newRow["PasswordPolicyEnabled"] = m_PasswordPolicyEnabled; }
                if (m_CertificateThumbprint_Is_Null) { newRow["CertificateThumbprint"] = DBNull.Value; } else { newRow["CertificateThumbprint"] = m_CertificateThumbprint; }
                if (m_LanPhonePin_Is_Null) { newRow["LanPhonePin"] = DBNull.Value; } else { newRow["LanPhonePin"] = m_LanPhonePin; }
                if (m_AutoLogin_Is_Null) { newRow["AutoLogin"] = DBNull.Value; } else { newRow["AutoLogin"] = m_AutoLogin; }
                if (m_FederatedLoginAllowed_Is_Null) { newRow["FederatedLoginAllowed"] = DBNull.Value; } else { newRow["FederatedLoginAllowed"] = m_FederatedLoginAllowed; }
                if (m_AppMode_Is_Null) { newRow["AppMode"] = DBNull.Value; } else { newRow["AppMode"] = m_AppMode; }
                if (m_VoiceTranscriptionEnabled_Is_Null) { newRow["VoiceTranscriptionEnabled"] = DBNull.Value; } else { newRow["VoiceTranscriptionEnabled"] = m_VoiceTranscriptionEnabled; }
                if (m_ACDEnabled_Is_Null) { newRow["ACDEnabled"] = DBNull.Value; } else { newRow["ACDEnabled"] = m_ACDEnabled; }
                if (m_VoiceMessageQuotaHandling_Is_Null) { newRow["VoiceMessageQuotaHandling"] = DBNull.Value; } else { newRow["VoiceMessageQuotaHandling"] = m_VoiceMessageQuotaHandling; }
                // While the flag is true, DBNull is written, never the default time left in
                // m_LoginTime.
                if (m_LoginTime_Is_Null) { newRow["LoginTime"] = DBNull.Value; } else { newRow["LoginTime"] = m_LoginTime; }
                if (m_AutoLoginPhone_Is_Null) { newRow["AutoLoginPhone"] = DBNull.Value; } else { newRow["AutoLoginPhone"] = m_AutoLoginPhone; }
                if (m_ChatUserId_Is_Null) { newRow["ChatUserId"] = DBNull.Value; } else { newRow["ChatUserId"] = m_ChatUserId; }
                // The returned row is still outside the table; only AddToDataSet adds it.
                return newRow;
            }

            /// <summary>
            /// Used by GetBoundDataRow. SetNull true means a null in the entry clears the row's
            /// value.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.UsersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.UsersRow dataRow, bool SetNull)
            {
                // The data set is taken from the row's table before any change, so the child lists
                // below update the same data set this row lives in.
                DataSetUser dataSet = (DataSetUser)dataRow.Table.DataSet;
                try
                {
                    if (!m_Name_Is_Null)
                    {
                        // If the row's Name is DBNull and the entry holds "Lobby", "Lobby" is
                        // assigned without calling SameValue. If both hold values, the entry's
                        // value is assigned only when TEnum.SameValue returns false.
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        // This is reached only when the entry is null, SetNull is true and the row
                        // still holds a value. An entry null with a row null writes nothing, and
                        // with SetNull false the row keeps its value.
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_Login_Is_Null)
                    {
                        if (dataRow.IsNull("Login") || !TEnum.SameValue(m_Login, dataRow["Login"])) { dataRow["Login"] = m_Login; }
                    }
                    else if (SetNull && !dataRow.IsNull("Login"))
                    {
                        dataRow["Login"] = DBNull.Value;
                    }
                    if (!m_DefaultFwd_Is_Null)
                    {
                        // Every short column follows this pattern, with the boxed short field and
                        // the boxed row value handed to SameValue.
                        if (dataRow.IsNull("DefaultFwd") || !TEnum.SameValue(m_DefaultFwd, dataRow["DefaultFwd"])) { dataRow["DefaultFwd"] = m_DefaultFwd; }
                    }
                    else if (SetNull && !dataRow.IsNull("DefaultFwd"))
                    {
                        dataRow["DefaultFwd"] = DBNull.Value;
                    }
                    if (!m_SuppressOwnNumber_Is_Null)
                    {
                        if (dataRow.IsNull("SuppressOwnNumber") || !TEnum.SameValue(m_SuppressOwnNumber, dataRow["SuppressOwnNumber"])) { dataRow["SuppressOwnNumber"] = m_SuppressOwnNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("SuppressOwnNumber"))
                    {
                        dataRow["SuppressOwnNumber"] = DBNull.Value;
                    }
                    if (!m_DelRedialListOnExit_Is_Null)
                    {
                        if (dataRow.IsNull("DelRedialListOnExit") || !TEnum.SameValue(m_DelRedialListOnExit, dataRow["DelRedialListOnExit"])) { dataRow["DelRedialListOnExit"] = m_DelRedialListOnExit; }
                    }
                    else if (SetNull && !dataRow.IsNull("DelRedialListOnExit"))
                    {
                        dataRow["DelRedialListOnExit"] = DBNull.Value;
                    }
                    if (!m_DelPhoneCallListOnExit_Is_Null)
                    {
                        if (dataRow.IsNull("DelPhoneCallListOnExit") || !TEnum.SameValue(m_DelPhoneCallListOnExit, dataRow["DelPhoneCallListOnExit"])) { dataRow["DelPhoneCallListOnExit"] = m_DelPhoneCallListOnExit; }
                    }
                    else if (SetNull && !dataRow.IsNull("DelPhoneCallListOnExit"))
                    {
                        dataRow["DelPhoneCallListOnExit"] = DBNull.Value;
                    }
                    if (!m_DelPhoneCBListOnExit_Is_Null)
                    {
                        if (dataRow.IsNull("DelPhoneCBListOnExit") || !TEnum.SameValue(m_DelPhoneCBListOnExit, dataRow["DelPhoneCBListOnExit"])) { dataRow["DelPhoneCBListOnExit"] = m_DelPhoneCBListOnExit; }
                    }
                    else if (SetNull && !dataRow.IsNull("DelPhoneCBListOnExit"))
                    {
                        dataRow["DelPhoneCBListOnExit"] = DBNull.Value;
                    }
                    if (!m_SecondCallEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("SecondCallEnabled") || !TEnum.SameValue(m_SecondCallEnabled, dataRow["SecondCallEnabled"])) { dataRow["SecondCallEnabled"] = m_SecondCallEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("SecondCallEnabled"))
                    {
                        dataRow["SecondCallEnabled"] = DBNull.Value;
                    }
                    if (!m_FwdSecCall_Is_Null)
                    {
                        if (dataRow.IsNull("FwdSecCall") || !TEnum.SameValue(m_FwdSecCall, dataRow["FwdSecCall"])) { dataRow["FwdSecCall"] = m_FwdSecCall; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdSecCall"))
                    {
                        dataRow["FwdSecCall"] = DBNull.Value;
                    }
                    if (!m_EnablePhoneCallList_Is_Null)
                    {
                        if (dataRow.IsNull("EnablePhoneCallList") || !TEnum.SameValue(m_EnablePhoneCallList, dataRow["EnablePhoneCallList"])) { dataRow["EnablePhoneCallList"] = m_EnablePhoneCallList; }
                    }
                    else if (SetNull && !dataRow.IsNull("EnablePhoneCallList"))
                    {
                        dataRow["EnablePhoneCallList"] = DBNull.Value;
                    }
                    if (!m_RedialImmediately_Is_Null)
                    {
                        if (dataRow.IsNull("RedialImmediately") || !TEnum.SameValue(m_RedialImmediately, dataRow["RedialImmediately"])) { dataRow["RedialImmediately"] = m_RedialImmediately; }
                    }
                    else if (SetNull && !dataRow.IsNull("RedialImmediately"))
                    {
                        dataRow["RedialImmediately"] = DBNull.Value;
                    }
                    if (!m_DefaultFwdNum_Is_Null)
                    {
                        // DefaultFwdNum, a string, follows the same three cases: a row null
                        // assigns, SameValue returning false assigns, and an entry null clears the
                        // value only under SetNull.
                        if (dataRow.IsNull("DefaultFwdNum") || !TEnum.SameValue(m_DefaultFwdNum, dataRow["DefaultFwdNum"])) { dataRow["DefaultFwdNum"] = m_DefaultFwdNum; }
                    }
                    else if (SetNull && !dataRow.IsNull("DefaultFwdNum"))
                    {
                        dataRow["DefaultFwdNum"] = DBNull.Value;
                    }
                    if (!m_MaxRedialListLen_Is_Null)
                    {
                        if (dataRow.IsNull("MaxRedialListLen") || !TEnum.SameValue(m_MaxRedialListLen, dataRow["MaxRedialListLen"])) { dataRow["MaxRedialListLen"] = m_MaxRedialListLen; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxRedialListLen"))
                    {
                        dataRow["MaxRedialListLen"] = DBNull.Value;
                    }
                    if (!m_MaxPhoneCallListLen_Is_Null)
                    {
                        if (dataRow.IsNull("MaxPhoneCallListLen") || !TEnum.SameValue(m_MaxPhoneCallListLen, dataRow["MaxPhoneCallListLen"])) { dataRow["MaxPhoneCallListLen"] = m_MaxPhoneCallListLen; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxPhoneCallListLen"))
                    {
                        dataRow["MaxPhoneCallListLen"] = DBNull.Value;
                    }
                    if (!m_Comment_Is_Null)
                    {
                        // Comment works the same way. With SetNull false, an entry that carries no
                        // comment leaves an existing comment in place instead of erasing it.
                        if (dataRow.IsNull("Comment") || !TEnum.SameValue(m_Comment, dataRow["Comment"])) { dataRow["Comment"] = m_Comment; }
                    }
                    else if (SetNull && !dataRow.IsNull("Comment"))
                    {
                        dataRow["Comment"] = DBNull.Value;
                    }
                    if (!m_EMailAddr_Is_Null)
                    {
                        if (dataRow.IsNull("EMailAddr") || !TEnum.SameValue(m_EMailAddr, dataRow["EMailAddr"])) { dataRow["EMailAddr"] = m_EMailAddr; }
                    }
                    else if (SetNull && !dataRow.IsNull("EMailAddr"))
                    {
                        dataRow["EMailAddr"] = DBNull.Value;
                    }
                    if (!m_ShortName_Is_Null)
                    {
                        if (dataRow.IsNull("ShortName") || !TEnum.SameValue(m_ShortName, dataRow["ShortName"])) { dataRow["ShortName"] = m_ShortName; }
                    }
                    else if (SetNull && !dataRow.IsNull("ShortName"))
                    {
                        dataRow["ShortName"] = DBNull.Value;
                    }
                    if (!m_ScriptPath_Is_Null)
                    {
                        if (dataRow.IsNull("ScriptPath") || !TEnum.SameValue(m_ScriptPath, dataRow["ScriptPath"])) { dataRow["ScriptPath"] = m_ScriptPath; }
                    }
                    else if (SetNull && !dataRow.IsNull("ScriptPath"))
                    {
                        dataRow["ScriptPath"] = DBNull.Value;
                    }
                    if (!m_Locked_Is_Null)
                    {
                        // For a bool: entry Locked true and row Locked DBNull assign true. An
                        // entry flagged null with SetNull true and row Locked false sets DBNull.
                        if (dataRow.IsNull("Locked") || !TEnum.SameValue(m_Locked, dataRow["Locked"])) { dataRow["Locked"] = m_Locked; }
                    }
                    else if (SetNull && !dataRow.IsNull("Locked"))
                    {
                        dataRow["Locked"] = DBNull.Value;
                    }
                    if (!m_FwdOnBusy_Is_Null)
                    {
                        if (dataRow.IsNull("FwdOnBusy") || !TEnum.SameValue(m_FwdOnBusy, dataRow["FwdOnBusy"])) { dataRow["FwdOnBusy"] = m_FwdOnBusy; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdOnBusy"))
                    {
                        dataRow["FwdOnBusy"] = DBNull.Value;
                    }
                    if (!m_FwdOnNoAnswer_Is_Null)
                    {
                        if (dataRow.IsNull("FwdOnNoAnswer") || !TEnum.SameValue(m_FwdOnNoAnswer, dataRow["FwdOnNoAnswer"])) { dataRow["FwdOnNoAnswer"] = m_FwdOnNoAnswer; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdOnNoAnswer"))
                    {
                        dataRow["FwdOnNoAnswer"] = DBNull.Value;
                    }
                    if (!m_FwdOnBusyNumber_Is_Null)
                    {
                        if (dataRow.IsNull("FwdOnBusyNumber") || !TEnum.SameValue(m_FwdOnBusyNumber, dataRow["FwdOnBusyNumber"])) { dataRow["FwdOnBusyNumber"] = m_FwdOnBusyNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdOnBusyNumber"))
                    {
                        dataRow["FwdOnBusyNumber"] = DBNull.Value;
                    }
                    if (!m_FwdOnNoAnswerNumber_Is_Null)
                    {
                        if (dataRow.IsNull("FwdOnNoAnswerNumber") || !TEnum.SameValue(m_FwdOnNoAnswerNumber, dataRow["FwdOnNoAnswerNumber"])) { dataRow["FwdOnNoAnswerNumber"] = m_FwdOnNoAnswerNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdOnNoAnswerNumber"))
                    {
                        dataRow["FwdOnNoAnswerNumber"] = DBNull.Value;
                    }
                    if (!m_FwdOnNoAnswerTimeout_Is_Null)
                    {
                        if (dataRow.IsNull("FwdOnNoAnswerTimeout") || !TEnum.SameValue(m_FwdOnNoAnswerTimeout, dataRow["FwdOnNoAnswerTimeout"])) { dataRow["FwdOnNoAnswerTimeout"] = m_FwdOnNoAnswerTimeout; }
                    }
                    else if (SetNull && !dataRow.IsNull("FwdOnNoAnswerTimeout"))
                    {
                        dataRow["FwdOnNoAnswerTimeout"] = DBNull.Value;
                    }
                    if (!m_VoiceMailFile_Is_Null)
                    {
                        if (dataRow.IsNull("VoiceMailFile") || !TEnum.SameValue(m_VoiceMailFile, dataRow["VoiceMailFile"])) { dataRow["VoiceMailFile"] = m_VoiceMailFile; }
                    }
                    else if (SetNull && !dataRow.IsNull("VoiceMailFile"))
                    {
                        dataRow["VoiceMailFile"] = DBNull.Value;
                    }
                    if (!m_MaxVoiceMailRecLen_Is_Null)
                    {
                        if (dataRow.IsNull("MaxVoiceMailRecLen") || !TEnum.SameValue(m_MaxVoiceMailRecLen, dataRow["MaxVoiceMailRecLen"])) { dataRow["MaxVoiceMailRecLen"] = m_MaxVoiceMailRecLen; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxVoiceMailRecLen"))
                    {
                        dataRow["MaxVoiceMailRecLen"] = DBNull.Value;
                    }
                    if (!m_NewVoicemail_Is_Null)
                    {
                        if (dataRow.IsNull("NewVoicemail") || !TEnum.SameValue(m_NewVoicemail, dataRow["NewVoicemail"])) { dataRow["NewVoicemail"] = m_NewVoicemail; }
                    }
                    else if (SetNull && !dataRow.IsNull("NewVoicemail"))
                    {
                        dataRow["NewVoicemail"] = DBNull.Value;
                    }
                    if (!m_ExchangeMailbox_Is_Null)
                    {
                        if (dataRow.IsNull("ExchangeMailbox") || !TEnum.SameValue(m_ExchangeMailbox, dataRow["ExchangeMailbox"])) { dataRow["ExchangeMailbox"] = m_ExchangeMailbox; }
                    }
                    else if (SetNull && !dataRow.IsNull("ExchangeMailbox"))
                    {
                        dataRow["ExchangeMailbox"] = DBNull.Value;
                    }
                    if (!m_ExchangeMailboxID_Is_Null)
                    {
                        if (dataRow.IsNull("ExchangeMailboxID") || !TEnum.SameValue(m_ExchangeMailboxID, dataRow["ExchangeMailboxID"])) { dataRow["ExchangeMailboxID"] = m_ExchangeMailboxID; }
                    }
                    else if (SetNull && !dataRow.IsNull("ExchangeMailboxID"))
                    {
                        dataRow["ExchangeMailboxID"] = DBNull.Value;
                    }
                    if (!m_CodecG711_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG711") || !TEnum.SameValue(m_CodecG711, dataRow["CodecG711"])) { dataRow["CodecG711"] = m_CodecG711; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG711"))
                    {
                        dataRow["CodecG711"] = DBNull.Value;
                    }
                    if (!m_CodecG729_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG729") || !TEnum.SameValue(m_CodecG729, dataRow["CodecG729"])) { dataRow["CodecG729"] = m_CodecG729; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG729"))
                    {
                        dataRow["CodecG729"] = DBNull.Value;
                    }
                    if (!m_CodecT38_Is_Null)
                    {
                        if (dataRow.IsNull("CodecT38") || !TEnum.SameValue(m_CodecT38, dataRow["CodecT38"])) { dataRow["CodecT38"] = m_CodecT38; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecT38"))
                    {
                        dataRow["CodecT38"] = DBNull.Value;
                    }
                    if (!m_ConferenceUser_Is_Null)
                    {
                        if (dataRow.IsNull("ConferenceUser") || !TEnum.SameValue(m_ConferenceUser, dataRow["ConferenceUser"])) { dataRow["ConferenceUser"] = m_ConferenceUser; }
                    }
                    else if (SetNull && !dataRow.IsNull("ConferenceUser"))
                    {
                        dataRow["ConferenceUser"] = DBNull.Value;
                    }
                    if (!m_RecordingCodec_Is_Null)
                    {
                        // Byte columns follow the same three cases: a null row assigns, a
                        // difference reported by SameValue assigns, and a null entry clears the
                        // value only when SetNull is true.
                        if (dataRow.IsNull("RecordingCodec") || !TEnum.SameValue(m_RecordingCodec, dataRow["RecordingCodec"])) { dataRow["RecordingCodec"] = m_RecordingCodec; }
                    }
                    else if (SetNull && !dataRow.IsNull("RecordingCodec"))
                    {
                        dataRow["RecordingCodec"] = DBNull.Value;
                    }
                    if (!m_SIPLoginAllowed_Is_Null)
                    {
                        if (dataRow.IsNull("SIPLoginAllowed") || !TEnum.SameValue(m_SIPLoginAllowed, dataRow["SIPLoginAllowed"])) { dataRow["SIPLoginAllowed"] = m_SIPLoginAllowed; }
                    }
                    else if (SetNull && !dataRow.IsNull("SIPLoginAllowed"))
                    {
                        dataRow["SIPLoginAllowed"] = DBNull.Value;
                    }
                    if (!m_SIPAuthMode_Is_Null)
                    {
                        if (dataRow.IsNull("SIPAuthMode") || !TEnum.SameValue(m_SIPAuthMode, dataRow["SIPAuthMode"])) { dataRow["SIPAuthMode"] = m_SIPAuthMode; }
                    }
                    else if (SetNull && !dataRow.IsNull("SIPAuthMode"))
                    {
                        dataRow["SIPAuthMode"] = DBNull.Value;
                    }
                    if (!m_LoginDeviceType_Is_Null)
                    {
                        if (dataRow.IsNull("LoginDeviceType") || !TEnum.SameValue(m_LoginDeviceType, dataRow["LoginDeviceType"])) { dataRow["LoginDeviceType"] = m_LoginDeviceType; }
                    }
                    else if (SetNull && !dataRow.IsNull("LoginDeviceType"))
                    {
                        dataRow["LoginDeviceType"] = DBNull.Value;
                    }
                    if (!m_ProfileID_Is_Null)
                    {
                        // ProfileID and the other int ids are written like plain values. Nothing
                        // here checks that the id exists in another table.
                        if (dataRow.IsNull("ProfileID") || !TEnum.SameValue(m_ProfileID, dataRow["ProfileID"])) { dataRow["ProfileID"] = m_ProfileID; }
                    }
                    else if (SetNull && !dataRow.IsNull("ProfileID"))
                    {
                        dataRow["ProfileID"] = DBNull.Value;
                    }
                    if (!m_LocationID_Is_Null)
                    {
                        if (dataRow.IsNull("LocationID") || !TEnum.SameValue(m_LocationID, dataRow["LocationID"])) { dataRow["LocationID"] = m_LocationID; }
                    }
                    else if (SetNull && !dataRow.IsNull("LocationID"))
                    {
                        dataRow["LocationID"] = DBNull.Value;
                    }
                    if (!m_FeatureProfileID_Is_Null)
                    {
                        if (dataRow.IsNull("FeatureProfileID") || !TEnum.SameValue(m_FeatureProfileID, dataRow["FeatureProfileID"])) { dataRow["FeatureProfileID"] = m_FeatureProfileID; }
                    }
                    else if (SetNull && !dataRow.IsNull("FeatureProfileID"))
                    {
                        dataRow["FeatureProfileID"] = DBNull.Value;
                    }
                    if (!m_WindowsLoginAllowed_Is_Null)
                    {
                        if (dataRow.IsNull("WindowsLoginAllowed") || !TEnum.SameValue(m_WindowsLoginAllowed, dataRow["WindowsLoginAllowed"])) { dataRow["WindowsLoginAllowed"] = m_WindowsLoginAllowed; }
                    }
                    else if (SetNull && !dataRow.IsNull("WindowsLoginAllowed"))
                    {
                        dataRow["WindowsLoginAllowed"] = DBNull.Value;
                    }
                    if (!m_AdminProfileID_Is_Null)
                    {
                        if (dataRow.IsNull("AdminProfileID") || !TEnum.SameValue(m_AdminProfileID, dataRow["AdminProfileID"])) { dataRow["AdminProfileID"] = m_AdminProfileID; }
                    }
                    else if (SetNull && !dataRow.IsNull("AdminProfileID"))
                    {
                        dataRow["AdminProfileID"] = DBNull.Value;
                    }
                    if (!m_RIEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("RIEnabled") || !TEnum.SameValue(m_RIEnabled, dataRow["RIEnabled"])) { dataRow["RIEnabled"] = m_RIEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("RIEnabled"))
                    {
                        dataRow["RIEnabled"] = DBNull.Value;
                    }
                    if (!m_RIUsePIN_Is_Null)
                    {
                        if (dataRow.IsNull("RIUsePIN") || !TEnum.SameValue(m_RIUsePIN, dataRow["RIUsePIN"])) { dataRow["RIUsePIN"] = m_RIUsePIN; }
                    }
                    else if (SetNull && !dataRow.IsNull("RIUsePIN"))
                    {
                        dataRow["RIUsePIN"] = DBNull.Value;
                    }
                    if (!m_RIPIN_Is_Null)
                    {
                        // The PIN array goes through TEnum.SameValue like the scalar columns. The
                        // array is assigned only when the row is null or SameValue returns false.
                        if (dataRow.IsNull("RIPIN") || !TEnum.SameValue(m_RIPIN, dataRow["RIPIN"])) { dataRow["RIPIN"] = m_RIPIN; }
                    }
                    else if (SetNull && !dataRow.IsNull("RIPIN"))
                    {
                        dataRow["RIPIN"] = DBNull.Value;
                    }
                    if (!m_EnableParallelCalls_Is_Null)
                    {
                        if (dataRow.IsNull("EnableParallelCalls") || !TEnum.SameValue(m_EnableParallelCalls, dataRow["EnableParallelCalls"])) { dataRow["EnableParallelCalls"] = m_EnableParallelCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("EnableParallelCalls"))
                    {
                        dataRow["EnableParallelCalls"] = DBNull.Value;
                    }
                    if (!m_MobileExtensionEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("MobileExtensionEnabled") || !TEnum.SameValue(m_MobileExtensionEnabled, dataRow["MobileExtensionEnabled"])) { dataRow["MobileExtensionEnabled"] = m_MobileExtensionEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("MobileExtensionEnabled"))
                    {
                        dataRow["MobileExtensionEnabled"] = DBNull.Value;
                    }
                    if (!m_NumberMobilePhone_Is_Null)
                    {
                        if (dataRow.IsNull("NumberMobilePhone") || !TEnum.SameValue(m_NumberMobilePhone, dataRow["NumberMobilePhone"])) { dataRow["NumberMobilePhone"] = m_NumberMobilePhone; }
                    }
                    else if (SetNull && !dataRow.IsNull("NumberMobilePhone"))
                    {
                        dataRow["NumberMobilePhone"] = DBNull.Value;
                    }
                    if (!m_IpPbxLoginAllowed_Is_Null)
                    {
                        if (dataRow.IsNull("IpPbxLoginAllowed") || !TEnum.SameValue(m_IpPbxLoginAllowed, dataRow["IpPbxLoginAllowed"])) { dataRow["IpPbxLoginAllowed"] = m_IpPbxLoginAllowed; }
                    }
                    else if (SetNull && !dataRow.IsNull("IpPbxLoginAllowed"))
                    {
                        dataRow["IpPbxLoginAllowed"] = DBNull.Value;
                    }
                    if (!m_CodecG722_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG722") || !TEnum.SameValue(m_CodecG722, dataRow["CodecG722"])) { dataRow["CodecG722"] = m_CodecG722; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG722"))
                    {
                        dataRow["CodecG722"] = DBNull.Value;
                    }
                    if (!m_MediaEncryptionType_Is_Null)
                    {
                        if (dataRow.IsNull("MediaEncryptionType") || !TEnum.SameValue(m_MediaEncryptionType, dataRow["MediaEncryptionType"])) { dataRow["MediaEncryptionType"] = m_MediaEncryptionType; }
                    }
                    else if (SetNull && !dataRow.IsNull("MediaEncryptionType"))
                    {
                        dataRow["MediaEncryptionType"] = DBNull.Value;
                    }
                    if (!m_CodecTransparent_Is_Null)
                    {
                        if (dataRow.IsNull("CodecTransparent") || !TEnum.SameValue(m_CodecTransparent, dataRow["CodecTransparent"])) { dataRow["CodecTransparent"] = m_CodecTransparent; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecTransparent"))
                    {
                        dataRow["CodecTransparent"] = DBNull.Value;
                    }
                    if (!m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null)
                    {
                        if (dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38") || !TEnum.SameValue(m_NoSupportOfInitialInvitesWithG711AndT38, dataRow["NoSupportOfInitialInvitesWithG711AndT38"])) { dataRow["NoSupportOfInitialInvitesWithG711AndT38"] = m_NoSupportOfInitialInvitesWithG711AndT38; }
                    }
                    else if (SetNull && !dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38"))
                    {
                        dataRow["NoSupportOfInitialInvitesWithG711AndT38"] = DBNull.Value;
                    }
                    if (!m_SupportsFaxmethod3_Is_Null)
                    {
                        if (dataRow.IsNull("SupportsFaxmethod3") || !TEnum.SameValue(m_SupportsFaxmethod3, dataRow["SupportsFaxmethod3"])) { dataRow["SupportsFaxmethod3"] = m_SupportsFaxmethod3; }
                    }
                    else if (SetNull && !dataRow.IsNull("SupportsFaxmethod3"))
                    {
                        dataRow["SupportsFaxmethod3"] = DBNull.Value;
                    }
                    if (!m_CodecG711_A_law_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG711_A_law") || !TEnum.SameValue(m_CodecG711_A_law, dataRow["CodecG711_A_law"])) { dataRow["CodecG711_A_law"] = m_CodecG711_A_law; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG711_A_law"))
                    {
                        dataRow["CodecG711_A_law"] = DBNull.Value;
                    }
                    if (!m_CodecPreferenceMode_Is_Null)
                    {
                        if (dataRow.IsNull("CodecPreferenceMode") || !TEnum.SameValue(m_CodecPreferenceMode, dataRow["CodecPreferenceMode"])) { dataRow["CodecPreferenceMode"] = m_CodecPreferenceMode; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecPreferenceMode"))
                    {
                        dataRow["CodecPreferenceMode"] = DBNull.Value;
                    }
                    if (!m_UseServerDefaultCodecs_Is_Null)
                    {
                        if (dataRow.IsNull("UseServerDefaultCodecs") || !TEnum.SameValue(m_UseServerDefaultCodecs, dataRow["UseServerDefaultCodecs"])) { dataRow["UseServerDefaultCodecs"] = m_UseServerDefaultCodecs; }
                    }
                    else if (SetNull && !dataRow.IsNull("UseServerDefaultCodecs"))
                    {
                        dataRow["UseServerDefaultCodecs"] = DBNull.Value;
                    }
                    if (!m_RecordingWizard_Is_Null)
                    {
                        if (dataRow.IsNull("RecordingWizard") || !TEnum.SameValue(m_RecordingWizard, dataRow["RecordingWizard"])) { dataRow["RecordingWizard"] = m_RecordingWizard; }
                    }
                    else if (SetNull && !dataRow.IsNull("RecordingWizard"))
                    {
                        dataRow["RecordingWizard"] = DBNull.Value;
                    }
                    if (!m_PasswordExpired_Is_Null)
                    {
                        if (dataRow.IsNull("PasswordExpired") || !TEnum.SameValue(m_PasswordExpired, dataRow["PasswordExpired"])) { dataRow["PasswordExpired"] = m_PasswordExpired; }
                    }
                    else if (SetNull && !dataRow.IsNull("PasswordExpired"))
                    {
                        dataRow["PasswordExpired"] = DBNull.Value;
                    }
                    if (!m_PasswordPolicyEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("PasswordPolicyEnabled") || !TEnum.SameValue(m_PasswordPolicyEnabled, dataRow["PasswordPolicyEnabled"])) { dataRow["PasswordPolicyEnabled"] = m_PasswordPolicyEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("PasswordPolicyEnabled"))
                    {
                        dataRow["PasswordPolicyEnabled"] = DBNull.Value;
                    }
                    if (!m_CertificateThumbprint_Is_Null)
                    {
                        if (dataRow.IsNull("CertificateThumbprint") || !TEnum.SameValue(m_CertificateThumbprint, dataRow["CertificateThumbprint"])) { dataRow["CertificateThumbprint"] = m_CertificateThumbprint; }
                    }
                    else if (SetNull && !dataRow.IsNull("CertificateThumbprint"))
                    {
                        dataRow["CertificateThumbprint"] = DBNull.Value;
                    }
                    if (!m_LanPhonePin_Is_Null)
                    {
                        // LanPhonePin is a string and is handled like the other text columns.
                        if (dataRow.IsNull("LanPhonePin") || !TEnum.SameValue(m_LanPhonePin, dataRow["LanPhonePin"])) { dataRow["LanPhonePin"] = m_LanPhonePin; }
                    }
                    else if (SetNull && !dataRow.IsNull("LanPhonePin"))
                    {
                        dataRow["LanPhonePin"] = DBNull.Value;
                    }
                    if (!m_AutoLogin_Is_Null)
                    {
                        if (dataRow.IsNull("AutoLogin") || !TEnum.SameValue(m_AutoLogin, dataRow["AutoLogin"])) { dataRow["AutoLogin"] = m_AutoLogin; }
                    }
                    else if (SetNull && !dataRow.IsNull("AutoLogin"))
                    {
                        dataRow["AutoLogin"] = DBNull.Value;
                    }
                    if (!m_FederatedLoginAllowed_Is_Null)
                    {
                        if (dataRow.IsNull("FederatedLoginAllowed") || !TEnum.SameValue(m_FederatedLoginAllowed, dataRow["FederatedLoginAllowed"])) { dataRow["FederatedLoginAllowed"] = m_FederatedLoginAllowed; }
                    }
                    else if (SetNull && !dataRow.IsNull("FederatedLoginAllowed"))
                    {
                        dataRow["FederatedLoginAllowed"] = DBNull.Value;
                    }
                    if (!m_AppMode_Is_Null)
                    {
                        if (dataRow.IsNull("AppMode") || !TEnum.SameValue(m_AppMode, dataRow["AppMode"])) { dataRow["AppMode"] = m_AppMode; }
                    }
                    else if (SetNull && !dataRow.IsNull("AppMode"))
                    {
                        dataRow["AppMode"] = DBNull.Value;
                    }
                    if (!m_VoiceTranscriptionEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("VoiceTranscriptionEnabled") || !TEnum.SameValue(m_VoiceTranscriptionEnabled, dataRow["VoiceTranscriptionEnabled"])) { dataRow["VoiceTranscriptionEnabled"] = m_VoiceTranscriptionEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("VoiceTranscriptionEnabled"))
                    {
                        dataRow["VoiceTranscriptionEnabled"] = DBNull.Value;
                    }
                    if (!m_ACDEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("ACDEnabled") || !TEnum.SameValue(m_ACDEnabled, dataRow["ACDEnabled"])) { dataRow["ACDEnabled"] = m_ACDEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("ACDEnabled"))
                    {
                        dataRow["ACDEnabled"] = DBNull.Value;
                    }
                    if (!m_VoiceMessageQuotaHandling_Is_Null)
                    {
                        if (dataRow.IsNull("VoiceMessageQuotaHandling") || !TEnum.SameValue(m_VoiceMessageQuotaHandling, dataRow["VoiceMessageQuotaHandling"])) { dataRow["VoiceMessageQuotaHandling"] = m_VoiceMessageQuotaHandling; }
                    }
                    else if (SetNull && !dataRow.IsNull("VoiceMessageQuotaHandling"))
                    {
                        dataRow["VoiceMessageQuotaHandling"] = DBNull.Value;
                    }
                    if (!m_LoginTime_Is_Null)
                    {
                        // LoginTime is written when the row is DBNull or SameValue returns false.
                        // A null flag with SetNull true clears the stored time.
                        if (dataRow.IsNull("LoginTime") || !TEnum.SameValue(m_LoginTime, dataRow["LoginTime"])) { dataRow["LoginTime"] = m_LoginTime; }
                    }
                    else if (SetNull && !dataRow.IsNull("LoginTime"))
                    {
                        dataRow["LoginTime"] = DBNull.Value;
                    }
                    if (!m_AutoLoginPhone_Is_Null)
                    {
                        if (dataRow.IsNull("AutoLoginPhone") || !TEnum.SameValue(m_AutoLoginPhone, dataRow["AutoLoginPhone"])) { dataRow["AutoLoginPhone"] = m_AutoLoginPhone; }
                    }
                    else if (SetNull && !dataRow.IsNull("AutoLoginPhone"))
                    {
                        dataRow["AutoLoginPhone"] = DBNull.Value;
                    }
                    if (!m_ChatUserId_Is_Null)
                    {
                        // This is the last column. All column writes happen before the child lists
                        // below run.
                        if (dataRow.IsNull("ChatUserId") || !TEnum.SameValue(m_ChatUserId, dataRow["ChatUserId"])) { dataRow["ChatUserId"] = m_ChatUserId; }
                    }
                    else if (SetNull && !dataRow.IsNull("ChatUserId"))
                    {
                        dataRow["ChatUserId"] = DBNull.Value;
                    }
                    // The children are updated after the user's columns and inside the same try,
                    // so a failure in a child list also reaches the catch. Each child list writes
                    // into the data set taken at the top.
                    if (m_TMembershipEnum != null) { m_TMembershipEnum.UpdateDataSet(ref dataSet); }
                    if (m_TUserEmailAddressesEnum != null) { m_TUserEmailAddressesEnum.UpdateDataSet(ref dataSet); }
                    if (m_TInternalNumberEnum != null) { m_TInternalNumberEnum.UpdateDataSet(ref dataSet); }
                }
                catch (Exception)
                {
                    // RejectChanges reverts every pending change of this user row since its last
                    // AcceptChanges, not only the columns set in this call. It removes the row if
                    // it is still in Added state. It acts on this row alone, so rows written by
                    // the child lists keep their changes. The exception is then rethrown.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetUser.UsersRow GetBoundDataRow()
            {
                // Applies the entry before returning the row.
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetUser.UsersRow GetBoundDataRow(bool applyChanges)
            {
                // The id is looked up in the shared DataRowStore and the stored row is cast to
                // UsersRow, so the id must come from a Users row.
                DataSetUser.UsersRow boundDataRow = (DataSetUser.UsersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    // A row is detached once it no longer belongs to a table, for example after
                    // DataRow.Delete on a row in Added state or after removal from Rows.
                    throw new SDBConcurrencyException("TUserEntry is no longer valid.", false);
                }
                // Deleted rows have no current values, so no comparison or write is attempted on
                // them. With applyChanges false, the row is returned untouched in any state.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetUser GetBoundDataSet()
            {
                try
                {
                    // Any failure along DataRowStore, row, Table and DataSet becomes the same
                    // concurrency exception that GetBoundDataRow throws.
                    return (DataSetUser)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TUserEntry is no longer valid.", false);
                }
            }

            /// <summary>
            /// The row is added before its key is read, so the key the table assigned is the one handed on to
            /// the child rows.
            /// </summary>
            public virtual DataSetUser.UsersRow AddToDataSet(ref DataSetUser dataSet)
            {
                // CreateDataRow fills every non-key column from the entry, and the row joins the
                // Users table only on the next line.
                DataSetUser.UsersRow newRow = CreateDataRow(dataSet.Users);
                dataSet.Users.Rows.Add(newRow);
                // The entry takes over the assigned key, so a caller holding this entry sees the
                // new UserID after UpdateDataSet.
                m_UserID = (int)newRow["UserID"];
                if (m_TMembershipEnum != null)
                {
                    // If the table assigns UserID 42, this child list gets 42 through
                    // SetForeignKey before its UpdateDataSet runs. The key is therefore in place
                    // before any child row is written to the data set.
                    m_TMembershipEnum.SetForeignKey((int)newRow["UserID"]);
                    m_TMembershipEnum.UpdateDataSet(ref dataSet);
                }
                if (m_TUserEmailAddressesEnum != null)
                {
                    // The same order applies to the second child list: set the key, then update.
                    m_TUserEmailAddressesEnum.SetForeignKey((int)newRow["UserID"]);
                    m_TUserEmailAddressesEnum.UpdateDataSet(ref dataSet);
                }
                if (m_TInternalNumberEnum != null)
                {
                    // The third child list also uses the same dataSet reference as the user row.
                    m_TInternalNumberEnum.SetForeignKey((int)newRow["UserID"]);
                    m_TInternalNumberEnum.UpdateDataSet(ref dataSet);
                }
                // The returned row is already part of the Users table and carries its assigned
                // key.
                return newRow;
            }

            /// <summary>Children are deleted before the row, while the parent row still exists.</summary>
            public virtual void Delete()
            {
                // GetBoundDataRow applies the entry first, which also runs the children's
                // UpdateDataSet. A detached row throws here, before anything is deleted.
                DataSetUser.UsersRow boundDataRow = GetBoundDataRow();
                if (m_TMembershipEnum != null) { m_TMembershipEnum.Delete(); }
                if (m_TUserEmailAddressesEnum != null) { m_TUserEmailAddressesEnum.Delete(); }
                if (m_TInternalNumberEnum != null) { m_TInternalNumberEnum.Delete(); }
                // DataRow.Delete marks a stored row as Deleted and removes a row still in Added
                // state from the table outright.
                boundDataRow.Delete();
            }
        }
    }
}
