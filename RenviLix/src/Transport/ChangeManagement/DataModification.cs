using System;
using System.Runtime.Serialization;

namespace RenviLix.ChangeManagement
{
    /// <summary>What happened to the entity a notification is about.</summary>
    [DataContract]
    public enum DataModification
    {
        [EnumMember] Created,
        [EnumMember] Modified,
        [EnumMember] Deleted,
    }
}
