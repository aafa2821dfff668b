using System.Runtime.Serialization;

namespace RenviLix.Transport.UserPhoneBook
{
    /// <summary>An entry of the PBX phonebook as a phone client shows it.</summary>
    [DataContract]
    public class TPBXPhoneBookEntry
    {
        [DataMember] public string m_Name;
    }

    /// <summary>The PBX phonebook of a phone client.</summary>
    [DataContract]
    public class TPBXPhoneBookEnum : TEnum
    {
        [DataContract]
        public class TPBXPhoneBookEntry : RenviLix.Transport.UserPhoneBook.TPBXPhoneBookEntry
        {
        }
    }
}
