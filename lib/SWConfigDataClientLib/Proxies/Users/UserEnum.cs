using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SWConfigDataClientLib.Proxies.Users
{
    /// <summary>
    /// Client side of the store's user facade (IUserEnum): the operations the clients call, under
    /// the server contract's name, operation and parameter names.
    /// </summary>
    [ServiceContract(Name = "IUserEnum", Namespace = "http://tempuri.org/")]
    public partial interface IUserEnum
    {
        [OperationContract]
        TValueList[] getValueLists(uint ValueLists);

        [OperationContract]
        TUserEnum getEnumByNameFilter(Guid aRowId, int firstRow, int maxRows, string szFilter, TOrderBy[] orderByList);

        [OperationContract]
        void updateEnum(ref TUserEnum tEnum);

        [OperationContract]
        UserPasswordSetResult SetUserCredentials(int userId, string login, string password, bool userHasToChangePassword);

        [OperationContract]
        void SetSipCredentials(int userId, string sipUserId, string sipUserName, string sipPassword);

        [OperationContract]
        bool AddNtAccount(int userId, string ntAccount);

        [OperationContract]
        void CopyUserProfile(int sourceUserId, int targetUserId);
    }

    /// <summary>
    /// Proxy of the user facade. PrimaryCollection holds the users read or to be added; Update
    /// sends the new ones and gives them the IDs the store assigned.
    /// </summary>
    public partial class UserEnum : ClientBase<IUserEnum>
    {
        /// <summary>The value lists of the user data manager (its ValueLists flags).</summary>
        [Flags]
        public enum ValueLists : uint
        {
            Locations = 1,
            FeatureProfiles = 2,
            InternalNumbers = 4,
            Charge_Components = 8,
            Groups = 16,
            AdminProfiles = 32
        }

        public UserEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public List<UserEntry> PrimaryCollection { get; } = new List<UserEntry>();

        /// <summary>The lists, each by key; a list the store doesn't send stays empty.</summary>
        public Dictionary<int, ValueList> GetValueList(ValueLists list) =>
            ValueList.FromTransport(Channel.getValueLists((uint)list), list.ToString());

        /// <summary>Reads the users whose name matches the filter (SQL LIKE) into PrimaryCollection.</summary>
        public void FillByNameFilter(string filter)
        {
            var result = Channel.getEnumByNameFilter(Guid.Empty, 0, int.MaxValue, filter, null);
            PrimaryCollection.Clear();
            PrimaryCollection.AddRange(result.UsersEntries ?? new UserEntry[0]);
        }

        /// <summary>Sends the users not yet stored (UserID -1) and takes over the stored values.</summary>
        public void Update()
        {
            var added = PrimaryCollection.Where(u => u.UserID == -1).ToList();
            var tEnum = new TUserEnum { UsersEntries = added.ToArray(), UsersDeletedEntries = new UserEntry[0] };
            Channel.updateEnum(ref tEnum);
            for (var i = 0; i < added.Count && i < tEnum.UsersEntries.Length; i++)
            {
                added[i].CopyFrom(tEnum.UsersEntries[i]);
            }
        }

        public UserPasswordSetResult SetUserCredentials(int userId, string login, string password, bool userHasToChangePassword) =>
            Channel.SetUserCredentials(userId, login, password, userHasToChangePassword);

        public void SetSipCredentials(int userId, string sipUserId, string sipUserName, string sipPassword) =>
            Channel.SetSipCredentials(userId, sipUserId, sipUserName, sipPassword);

        public bool AddNtAccount(int userId, string ntAccount) => Channel.AddNtAccount(userId, ntAccount);

        public void CopyUserProfile(int sourceUserId, int targetUserId) => Channel.CopyUserProfile(sourceUserId, targetUserId);
    }

    /// <summary>The users of one enumeration, as the store's user facade sends them.</summary>
    [DataContract(Namespace = Namespace)]
    public class TUserEnum
    {
        internal const string Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.Users";

        [DataMember] public UserEntry[] UsersEntries;
        [DataMember] public UserEntry[] UsersDeletedEntries;
    }

    /// <summary>
    /// One user (a row of the Users table). A new entry has UserID -1 until the store saved it. The
    /// columns this client doesn't name are kept as the store sent them and sent back unchanged.
    /// </summary>
    [DataContract(Name = "TUserEnum.TUserEntry", Namespace = TUserEnum.Namespace)]
    public partial class UserEntry : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(Name = "m_UserID")] public int UserID = -1;
        [DataMember(Name = "m_Name")] public string Name;
        [DataMember(Name = "m_Comment")] public string Comment;
        [DataMember(Name = "m_EMailAddr")] public string EMailAddr;
        [DataMember(Name = "m_ProfileID")] public int ProfileID;
        [DataMember(Name = "m_FeatureProfileID")] public int FeatureProfileID;
        [DataMember(Name = "m_LocationID")] public int LocationID;
        [DataMember(Name = "m_IpPbxLoginAllowed")] public bool IpPbxLoginAllowed;
        [DataMember(Name = "m_WindowsLoginAllowed")] public bool WindowsLoginAllowed;
        [DataMember(Name = "m_FederatedLoginAllowed")] public bool FederatedLoginAllowed;
        [DataMember(Name = "m_NumberMobilePhone")] public string NumberMobilePhone;
        [DataMember(Name = "m_LanPhonePin")] public string LanPhonePin;
        [DataMember(Name = "m_AutoLoginPhone")] public string AutoLoginPhone;
        [DataMember(Name = "m_AutoLogin")] public bool AutoLogin;
        [DataMember(Name = "m_ExchangeMailbox")] public string ExchangeMailbox;
        [DataMember(Name = "m_TMembershipEnum")] private ChildList.Memberships memberships = new ChildList.Memberships();
        [DataMember(Name = "m_TUserEmailAddressesEnum")] private ChildList.EmailAddresses emailAddresses = new ChildList.EmailAddresses();
        [DataMember(Name = "m_TInternalNumberEnum")] private ChildList.InternalNumbers internalNumbers = new ChildList.InternalNumbers();
        // The value columns that may be NULL and that this entry doesn't carry: a new user sends them as NULL, as
        // the store's data set takes them (not as 0).
        [DataMember] private bool m_DefaultFwd_Is_Null = true, m_SuppressOwnNumber_Is_Null = true, m_DelRedialListOnExit_Is_Null = true,
            m_DelPhoneCallListOnExit_Is_Null = true, m_DelPhoneCBListOnExit_Is_Null = true, m_SecondCallEnabled_Is_Null = true, m_FwdSecCall_Is_Null = true,
            m_EnablePhoneCallList_Is_Null = true, m_RedialImmediately_Is_Null = true, m_MaxRedialListLen_Is_Null = true, m_MaxPhoneCallListLen_Is_Null = true,
            m_FwdOnBusy_Is_Null = true, m_FwdOnNoAnswer_Is_Null = true, m_FwdOnNoAnswerTimeout_Is_Null = true, m_MaxVoiceMailRecLen_Is_Null = true,
            m_RecordingCodec_Is_Null = true, m_RIEnabled_Is_Null = true, m_RIUsePIN_Is_Null = true, m_EnableParallelCalls_Is_Null = true,
            m_ACDEnabled_Is_Null = true, m_VoiceMessageQuotaHandling_Is_Null = true, m_LoginTime_Is_Null = true;

        public override string ToString() => Name;
    }

    /// <summary>
    /// The lists a user entry carries (memberships, e-mail addresses, internal numbers): empty for a
    /// new user, kept as the store sent them for a stored one.
    /// </summary>
    internal static class ChildList
    {
        [DataContract(Name = "TMembershipEnum", Namespace = TUserEnum.Namespace)]
        internal class Memberships
        {
            [DataMember] private Entry[] MembershipEntries = new Entry[0];
            [DataMember] private Entry[] MembershipDeletedEntries = new Entry[0];

            [DataContract(Name = "TMembershipEnum.TMembershipEntry", Namespace = TUserEnum.Namespace)]
            internal class Entry : Kept
            {
            }
        }

        [DataContract(Name = "TUserEmailAddressesEnum", Namespace = TUserEnum.Namespace)]
        internal class EmailAddresses
        {
            [DataMember] private Entry[] UserEmailAddressesEntries = new Entry[0];
            [DataMember] private Entry[] UserEmailAddressesDeletedEntries = new Entry[0];

            [DataContract(Name = "TUserEmailAddressesEnum.TUserEmailAddressesEntry", Namespace = TUserEnum.Namespace)]
            internal class Entry : Kept
            {
            }
        }

        [DataContract(Name = "TInternalNumberEnum", Namespace = TUserEnum.Namespace)]
        internal class InternalNumbers
        {
            [DataMember] private Entry[] InternalNumbersEntries = new Entry[0];
            [DataMember] private Entry[] InternalNumbersDeletedEntries = new Entry[0];

            [DataContract(Name = "TInternalNumberEnum.TInternalNumberEntry", Namespace = TUserEnum.Namespace)]
            internal class Entry : Kept
            {
            }
        }

        /// <summary>An entry of a list, kept whole as the store sent it.</summary>
        [DataContract]
        internal class Kept : IExtensibleDataObject
        {
            public ExtensionDataObject ExtensionData { get; set; }
        }
    }

    /// <summary>The store's answer to a credentials change; its details are not read here.</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/IpPbx.Configuration.Model.Info")]
    public class UserPasswordSetResult
    {
    }
}
