using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Transport.PhoneClient
{
    /// <summary>The user data a phone client reads about its user; the secrets are hidden before it is sent.</summary>
    [DataContract]
    public class TUserEnum : TEnum
    {
        [DataMember] public TUserEntry[] UsersEntries;

        public TUserEnum() : base() { }

        public TUserEnum(DataSetPhoneClient dataSet)
        {
            UsersEntries = dataSet.Users.Rows.Cast<DataRow>().Select(r => EntryColumns.Read(new TUserEntry(), r)).ToArray();
        }

        /// <summary>
        /// A user's phone client settings, one field per column of DataSetPhoneClient.Users; a null field is a
        /// NULL column, and a field the client leaves null does not change its column.
        /// </summary>
        [DataContract]
        public class TUserEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public bool? m_bEnablePhoneCallList;
            [DataMember] public bool? m_bRedialImmediately;
            [DataMember] public bool? m_bDelRedialListOnExit;
            [DataMember] public bool? m_bDelPhoneCallListOnExit;
            [DataMember] public bool? m_bDelPhoneCBListOnExit;
            [DataMember] public bool? m_bSuppressOwnNumber;
            [DataMember] public int? m_MaxRedialListLen;
            [DataMember] public int? m_MaxPhoneCallListLen;
            [DataMember] public short? m_DefaultFwd;
            [DataMember] public string m_DefaultFwdNum;
            [DataMember] public short? m_FwdOnBusy;
            [DataMember] public string m_FwdOnBusyNumber;
            [DataMember] public short? m_FwdOnNoAnswer;
            [DataMember] public string m_FwdOnNoAnswerNumber;
            [DataMember] public int? m_FwdOnNoAnswerTimeout;
            [DataMember] public short? m_SecondCallEnabled;
            [DataMember] public short? m_FwdSecCall;
            [DataMember] public bool? m_EnableParallelCalls;
            [DataMember] public byte? m_LoginDeviceType;
            [DataMember] public string m_VoiceMailFile;
            [DataMember] public int? m_MaxVoiceMailRecLen;
            [DataMember] public byte? m_RecordingCodec;
            [DataMember] public string m_EMailAddr;
            [DataMember] public int? m_VoiceTranscriptionEnabled;
            [DataMember] public bool? m_RIEnabled;
            [DataMember] public bool? m_RIUsePIN;
            [DataMember] public byte[] m_RIPIN;
            [DataMember] public bool? m_CodecG711;
            [DataMember] public bool? m_CodecG711_A_law;
            [DataMember] public bool? m_CodecG722;
            [DataMember] public bool? m_CodecG729;
            [DataMember] public bool? m_CodecT38;
            [DataMember] public bool? m_CodecTransparent;
            [DataMember] public short? m_CodecPreferenceMode;
            [DataMember] public bool? m_UseServerDefaultCodecs;
            [DataMember] public short? m_MediaEncryptionType;
            [DataMember] public int? m_NewVoicemail;
            [DataMember] public bool? m_MobileExtensionEnabled;
            [DataMember] public string m_NumberMobilePhone;
            [DataMember] public byte[] m_IpPbxPassword;
            /// <summary>The remote inquiry password of older clients; the user table holds none, so it stays empty.</summary>
            [DataMember] public byte[] m_RIPassword;

            /// <summary>Writes the fields the client set into the user's row; the key is never changed.</summary>
            public void ExecuteChanges(ref DataSetPhoneClient.UsersRow dataRow)
            {
                EntryColumns.Write(this, dataRow, "UserID");
            }
        }
    }

    /// <summary>The users a phone client lists; their remote inquiry PINs are hidden before they are sent.</summary>
    [DataContract]
    public class TPhoneClientViewEnum : TEnum
    {
        [DataMember] public TPhoneClientViewEntry[] PhoneClientViewEntries;

        public TPhoneClientViewEnum() : base() { }

        public TPhoneClientViewEnum(DataSetPhoneClient dataSet)
        {
            PhoneClientViewEntries = dataSet.PhoneClientView.Rows.Cast<DataRow>().Select(r => EntryColumns.Read(new TPhoneClientViewEntry(), r)).ToArray();
        }

        /// <summary>A row of DataSetPhoneClient.PhoneClientView.</summary>
        [DataContract]
        public class TPhoneClientViewEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public string m_Name;
            [DataMember] public string m_ShortName;
            [DataMember] public string m_EMailAddr;
            [DataMember] public int? m_LocationID;
            [DataMember] public int? m_FeatureProfileID;
            [DataMember] public int? m_AppMode;
            [DataMember] public bool? m_Locked;
            [DataMember] public int? m_NewVoicemail;
            [DataMember] public bool? m_RIEnabled;
            [DataMember] public bool? m_RIUsePIN;
            [DataMember] public byte[] m_RIPIN;
        }
    }

    /// <summary>The redial list of a phone client's user.</summary>
    [DataContract]
    public class TRedialItemEnum : Users.TRedialItemEnum
    {
        public TRedialItemEnum() : base() { }

        public TRedialItemEnum(DataSetUser dataSet) : base(dataSet) { }
    }

    /// <summary>The call list of a phone client's user.</summary>
    [DataContract]
    public class TUserPhoneCallListEnum : Users.TUserPhoneCallListEnum
    {
        public TUserPhoneCallListEnum() : base() { }

        public TUserPhoneCallListEnum(DataSetPhoneCalls dataSet) : base(dataSet) { }
    }

    /// <summary>The callback requests of a phone client's user.</summary>
    [DataContract]
    public class TUserPhoneCallbackRequestEnum : Users.TUserPhoneCallbackRequestEnum
    {
        public TUserPhoneCallbackRequestEnum() : base() { }

        public TUserPhoneCallbackRequestEnum(DataSetPhoneCalls dataSet) : base(dataSet) { }
    }

    /// <summary>The numbers of the users, as a phone client maps them to names.</summary>
    [DataContract]
    public class TUserNumberMappingViewEnum : IppbxServer.TNumberMappingEnum
    {
        public TUserNumberMappingViewEnum() : base() { }

        public TUserNumberMappingViewEnum(DataSetIppbxServer dataSet) : base(dataSet) { }
    }

    /// <summary>A short list of users for a phone client.</summary>
    [DataContract]
    public class TNarrowUserListEnum : TEnum
    {
        [DataMember] public TNarrowUserListEntry[] NarrowUserListEntries;

        public TNarrowUserListEnum() : base() { }

        public TNarrowUserListEnum(DataSetUserView dataSet)
        {
            NarrowUserListEntries = dataSet.Users.Rows.Cast<DataRow>().Select(r => EntryColumns.Read(new TNarrowUserListEntry(), r)).ToArray();
        }

        [DataContract]
        public class TNarrowUserListEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public string m_Name;
            [DataMember] public string m_ShortName;
            [DataMember] public int? m_LocationID;
        }
    }

    /// <summary>The LAN phone PINs and MAC addresses (auto login phones) of the users.</summary>
    [DataContract]
    public class TUserLanPhonePINMACListEnum : TEnum
    {
        [DataMember] public TUserLanPhonePINMACEntry[] UserLanPhonePINMACEntries;

        public TUserLanPhonePINMACListEnum() : base() { }

        public TUserLanPhonePINMACListEnum(DataSetUserView dataSet)
        {
            UserLanPhonePINMACEntries = dataSet.Users.Rows.Cast<DataRow>().Select(r => EntryColumns.Read(new TUserLanPhonePINMACEntry(), r)).ToArray();
        }

        [DataContract]
        public class TUserLanPhonePINMACEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public string m_Name;
            [DataMember] public bool? m_Locked;
            [DataMember] public string m_LanPhonePin;
            [DataMember] public bool? m_AutoLogin;
            [DataMember] public string m_AutoLoginPhone;
        }
    }

    /// <summary>The CTI settings of a phone client's user.</summary>
    [DataContract]
    public class TCtiSettings
    {
        [DataMember] public int m_UserID;
        [DataMember] public string m_ControlledNumber;
        [DataMember] public bool m_EnableDeliveryTo3pcc;
        [DataMember] public bool m_UseAsSystemPhone;
        [DataMember] public bool m_Use3pccAllowed;
    }

    /// <summary>Copies between a row and the entry fields m_&lt;Column&gt; of the phone client transfer classes.</summary>
    internal static class EntryColumns
    {
        /// <summary>Every field m_X of the entry takes the value of the row's column X (null for NULL); fields without a column stay as they are.</summary>
        internal static T Read<T>(T entry, DataRow row)
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => row.Table.Columns.Contains(f.Name.Substring(2))))
            {
                object value = row[field.Name.Substring(2)];
                Type type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                field.SetValue(entry, value is DBNull ? null : type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
            }
            return entry;
        }

        /// <summary>Every field m_X but the key that is set and differs from the row's column X is written to it.</summary>
        internal static void Write(object entry, DataRow row, string key)
        {
            foreach (FieldInfo field in entry.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string column = field.Name.Substring(2);
                object value = field.GetValue(entry);
                if (column != key && value != null && row.Table.Columns.Contains(column) && (row.IsNull(column) || !TEnum.SameValue(value, row[column])))
                {
                    row[column] = value;
                }
            }
        }
    }
}
