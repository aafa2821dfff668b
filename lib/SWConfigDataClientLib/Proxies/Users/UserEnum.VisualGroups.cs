using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SWConfigDataClientLib.Proxies.Users
{
    /// <summary>The user facade's operations on one user: read by ID, save, delete.</summary>
    public partial interface IUserEnum
    {
        [OperationContract]
        TUserEnum getEnumUserIDFilterEx(int UserID, bool forUpdate);

        [OperationContract]
        void updateEntry(ref UserEntry entry, bool validateAndSave);

        [OperationContract]
        void deleteUserEntry(int UserID);
    }

    public partial class UserEnum
    {
        /// <summary>Reads the user with the ID into PrimaryCollection, bound for update.</summary>
        public void ExecuteIDFilter(int userID)
        {
            PrimaryCollection.Clear();
            foreach (UserEntry entry in Channel.getEnumUserIDFilterEx(userID, true).UsersEntries ?? new UserEntry[0])
            {
                entry.Owner = this;
                PrimaryCollection.Add(entry);
            }
        }

        public void DeleteUser(int userID) => Channel.deleteUserEntry(userID);

        internal void UpdateEntry(UserEntry entry, bool validateAndSave)
        {
            UserEntry sent = entry;
            Channel.updateEntry(ref sent, validateAndSave);
            entry.CopyFrom(sent);
        }
    }

    public partial class UserEntry
    {
        [DataMember(Name = "m_DataRowId")] private Guid dataRowId;
        [DataMember(Name = "m_UserID_Is_Null")] private bool userIdIsNull;
        [DataMember(Name = "m_ShortName")] public string ShortName;
        [DataMember(Name = "m_AdminProfileID")] public int AdminProfileID;
        [DataMember(Name = "m_MobileExtensionEnabled")] public bool MobileExtensionEnabled;
        [DataMember(Name = "m_SIPLoginAllowed")] public bool SIPLoginAllowed;
        [DataMember(Name = "m_H323LoginAllowed")] public bool H323LoginAllowed;
        [DataMember(Name = "m_Locked")] public bool Locked;
        [DataMember(Name = "m_CodecG729")] public bool CodecG729;
        [DataMember(Name = "m_CodecT38")] public bool CodecT38;
        [DataMember(Name = "m_CodecTransparent")] public bool CodecTransparent;

        internal UserEnum Owner;

        /// <summary>Makes this a new user (no UserID yet) with every setting off or empty, and NULL where a new entry sends NULL.</summary>
        public void SetDefaultValues()
        {
            var defaults = new UserEntry();
            foreach (FieldInfo field in typeof(UserEntry).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(this, field.GetValue(defaults));
            userIdIsNull = true;
        }

        /// <summary>Saves this user through the facade that read it.</summary>
        public void Update(bool validateAndSave)
        {
            if (Owner == null)
                throw new InvalidOperationException("The user was not read through a user facade.");
            Owner.UpdateEntry(this, validateAndSave);
        }

        /// <summary>Takes over the values the store saved, keeping this entry's facade.</summary>
        internal void CopyFrom(UserEntry saved)
        {
            UserEnum owner = Owner;
            foreach (FieldInfo field in typeof(UserEntry).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(this, field.GetValue(saved));
            Owner = owner;
        }
    }
}
