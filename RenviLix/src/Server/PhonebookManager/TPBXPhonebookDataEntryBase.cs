using System.Runtime.Serialization;
using IpPbxCDSSharedServiceLib.CommonModules;
using RenviLix.ChangeManagement;

namespace RenviLix.Server.PhonebookManager
{
    /// <summary>
    /// Base of the entries of the global phonebook: the entity the entry belongs to, the reference id under
    /// which clients address it, and the timestamp of its last change (clients ask for the entries newer
    /// than their own timestamp). Derived entries compare and copy their own fields in SetData.
    /// </summary>
    [DataContract]
    [KnownType(typeof(TPBXPhonebookSiteData))]
    [KnownType(typeof(TPBXPhonebookUserData))]
    [KnownType(typeof(TPBXPhonebookInternalNumberData))]
    [KnownType(typeof(TPBXPhonebookPublicNumberData))]
    [KnownType(typeof(TPBXPhonebookExternalNumberData))]
    [KnownType(typeof(TPBXEditablePhonebookEntryData))]
    [KnownType(typeof(TPBXPhonebookGroupData))]
    [KnownType(typeof(TPBXPhonebookUserEmailAddressData))]
    [KnownType(typeof(TPBXPhonebookUserBitmapData))]
    [KnownType(typeof(TPBXPhonebookStatusEntry2))]
    [KnownType(typeof(TPBXPhonebookRichStatusEntry))]
    public class TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public QualilifiedEntityID m_EntityID;

        [DataMember]
        public long m_lRefID;

        [DataMember]
        public long m_lTimeStamp;

        /// <summary>A new entry is newer than everything the clients have (data contracts are read without it).</summary>
        public TPBXPhonebookDataEntryBase()
        {
            m_lTimeStamp = PhonebookManager.NextTimestamp();
        }

        /// <summary>
        /// Takes over the data of an entry of the same entity. On this level only the entity itself can
        /// differ; a change takes the timestamp of the new data and is notified.
        /// </summary>
        internal virtual void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data.m_EntityID != null && !data.m_EntityID.Equals(m_EntityID))
            {
                m_EntityID = data.m_EntityID;
                m_lTimeStamp = data.m_lTimeStamp;
                Notify();
            }
        }

        /// <summary>
        /// Tells the phonebook subscribers that the entry changed (or was deleted); they fetch the entries
        /// newer than their timestamp.
        /// </summary>
        internal virtual void Notify(bool deleted = false)
        {
            ChangeManager.NotifyChanged(SubscriptionType.PhoneBook, m_EntityID?.m_iEntityID ?? 0, deleted, false);
        }
    }
}
