using System.Runtime.Serialization;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// The internal numbers of a user. The user data set holds no internal number table, so a user entry
    /// built from its row leaves this list unset.
    /// </summary>
    [DataContract]
    public class TInternalNumberEnum : TEnum
    {
        [DataMember] public TInternalNumberEntry[] InternalNumbersEntries;

        [DataContract]
        public class TInternalNumberEntry
        {
            [DataMember] public string m_Number;
        }
    }
}
