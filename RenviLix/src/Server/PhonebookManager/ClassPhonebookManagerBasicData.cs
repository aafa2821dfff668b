/*
 * Defines the serializable phonebook records: sites, users, groups, editable entries, internal,
 * public and external numbers, user e-mail addresses, user pictures and status. It also turns an
 * entity with its attached records into rows of the phone client's PBX phonebook table. Each
 * record overrides SetData to merge a newer instance field by field, takes over the incoming
 * m_lTimeStamp only when some field differed, and writes a trace line. Equals and GetHashCode use
 * identity fields only, so two copies of the same record compare equal whatever their payload.
 * PBXPhonebookDataEntry2 applies the hidden and search filters and decides how much status each
 * row may show.
 */
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSWebServicesLib.Server.Common;
using IpPbxCDSWebServicesLib.Server.UniqueDataId;
using System;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using RenviLix.Server.SyncManager;
using IpPbx.Cloud.RegistrationApi.Model.IdentityProviders;

namespace RenviLix.Server.PhonebookManager
{
    #region //Site data

    /// <summary>
    /// Phonebook record for one site. Its identity is the GUID m_gSiteID, not the inherited entity
    /// ID, so two instances with the same GUID compare equal even if their numeric site IDs differ.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookSiteData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public System.Guid m_gSiteID;

        [DataMember]
        public int m_iSiteID;

        [DataMember]
        public string m_strSipRealm;

        [DataMember]
        public string m_MasterServer;

        [DataMember]
        public string m_StandbyServer;

        /// <summary>
        /// Merges the SIP realm and the master and standby server names from a newer site record;
        /// this override never copies the GUID or the numeric site ID. A record of another type
        /// goes to the base merge instead. The comparisons are ordinal and case-sensitive, so a
        /// realm that changes only in letter case still counts as a change and takes over the
        /// incoming timestamp.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            //SetValue Function
            if (data is TPBXPhonebookSiteData)
            {
                bool bUpdatedChanges = false;
                TPBXPhonebookSiteData siteData = (TPBXPhonebookSiteData)data;

                if (!m_strSipRealm.Equals(siteData.m_strSipRealm))
                {
                    bUpdatedChanges = true;
                    this.m_strSipRealm = siteData.m_strSipRealm;
                }
                if (!m_MasterServer.Equals(siteData.m_MasterServer))
                {
                    bUpdatedChanges = true;
                    this.m_MasterServer = siteData.m_MasterServer;
                }
                if (!m_StandbyServer.Equals(siteData.m_StandbyServer))
                {
                    bUpdatedChanges = true;
                    this.m_StandbyServer = siteData.m_StandbyServer;
                }
                // The timestamp follows the incoming one only when a field differed, so an
                // identical resend leaves the stored timestamp untouched.
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = siteData.m_lTimeStamp;
                }
                // The trace records the type name and the change flag, e.g.
                // "TPBXPhonebookSiteData, False" for an identical resend.
                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }

        /// <summary>
        /// Site equality is by GUID alone, and any other object type falls back to the base
        /// comparison. GetHashCode below uses the same GUID, so equal sites hash alike.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookSiteData)
            {
				return this.m_gSiteID.Equals(((TPBXPhonebookSiteData)obj).m_gSiteID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
			return this.m_gSiteID.GetHashCode();
        }
    }
    #endregion

    #region //User data

    /// <summary>
    /// Phonebook record for a user entity, identified by the inherited m_EntityID. It carries the
    /// name, description, e-mail and chat user ID used for the user's phonebook rows.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookUserData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public string m_strName;

        [DataMember]
        public string m_strDescription;

        [DataMember]
        public string m_strEmail;

        [DataMember]
        public string m_strChatUserId;

        /// <summary>
        /// Merges name, e-mail, description and chat user ID from a newer user record. Like the
        /// e-mail record but unlike the other records, a real change here also calls Notify. A
        /// changed chat ID additionally queues a dedicated chat-ID notice after the general one.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data is TPBXPhonebookUserData)
            {
                bool bUpdatedChanges = false;
                bool bChatUserIdChanged = false;
                TPBXPhonebookUserData userData = (TPBXPhonebookUserData)data;

                if (!m_strName.Equals(userData.m_strName))
                {
                    bUpdatedChanges = true;
                    this.m_strName = userData.m_strName;
                }
                if (!m_strEmail.Equals(userData.m_strEmail))
                {
                    bUpdatedChanges = true;
                    this.m_strEmail = userData.m_strEmail;
                }
                if (!m_strDescription.Equals(userData.m_strDescription))
                {
                    bUpdatedChanges = true;
                    this.m_strDescription = userData.m_strDescription;
                }
                
                // The static String.Compare with OrdinalIgnoreCase means a chat ID that differs
                // only in case, e.g. "Abc" against "abc", is no change and triggers no
                // notification. A null on either side is compared without an exception.
                if (String.Compare(userData.m_strChatUserId, m_strChatUserId, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    bUpdatedChanges = true;
                    bChatUserIdChanged = true;
                    this.m_strChatUserId = userData.m_strChatUserId;
                }
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = userData.m_lTimeStamp;
                    // Notify runs only after the new values and the timestamp are stored, so
                    // anything it queues refers to the updated record.
                    Notify();
                }
                // This is tested separately from bUpdatedChanges because only a chat ID change
                // gets the dedicated queue entry; a name-only change produces just the general
                // notification.
                if (bChatUserIdChanged)
                {
                    RenviLix.ChangeManagement.UserNotifyQueue.NotifyChatUserIdChanged(this);
                }

                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }

        /// <summary>
        /// Users are equal when their entity IDs match, whatever their name or e-mail. The hash
        /// code uses the same ID to stay consistent with this.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookUserData)
            {
                return this.m_EntityID.Equals(((TPBXPhonebookUserData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode();
        }
    }
    #endregion

    #region //Internal Number data

    /// <summary>
    /// Internal number attached to an entity. Its identity is the pair of number string and owning
    /// entity ID, so the same number under two entities gives two distinct records.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookInternalNumberData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public int m_iInternalNumberId;

        [DataMember]
        public string m_strNumber;

        [DataMember]
        public bool m_bHide;

        /// <summary>
        /// Both the number string and the entity ID must match. The hash below XORs their two hash
        /// codes, so records equal by this rule get the same hash.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookInternalNumberData)
            {
                return this.m_strNumber.Equals(((TPBXPhonebookInternalNumberData)obj).m_strNumber) &&
                    this.m_EntityID.Equals(((TPBXPhonebookInternalNumberData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode() ^ this.m_strNumber.GetHashCode();
        }

        /// <summary>
        /// Runs the base merge first for every input. It then merges the hidden flag and the
        /// internal number ID only when the source is the same type. This override does not copy
        /// the number string, which is part of the identity used by Equals.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            //Call Base SetValue Function
            base.SetData(data);
            bool bUpdatedChanges = false;

            if (data is TPBXPhonebookInternalNumberData)
            {
                if (m_bHide != ((TPBXPhonebookInternalNumberData)data).m_bHide)
                {
                    m_bHide = ((TPBXPhonebookInternalNumberData)data).m_bHide;
                    bUpdatedChanges = true;
                }
                if (m_iInternalNumberId != ((TPBXPhonebookInternalNumberData)data).m_iInternalNumberId)
                {
                    m_iInternalNumberId = ((TPBXPhonebookInternalNumberData)data).m_iInternalNumberId;
                    bUpdatedChanges = true;
                }
            }
            // bUpdatedChanges can only become true inside the type check above, so the cast here
            // is reached only for a matching type.
            if (bUpdatedChanges)
            {
                this.m_lTimeStamp = ((TPBXPhonebookInternalNumberData)data).m_lTimeStamp;
            }
            PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
        }
    }
    #endregion

    #region //Public Number data

    /// <summary>
    /// Public number record with the same fields and identity rule as the internal number record:
    /// number string plus owning entity ID.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookPublicNumberData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public int m_iInternalNumberId;

        [DataMember]
        public string m_strNumber;

        [DataMember]
        public bool m_bHide;

        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookPublicNumberData)
            {
                return this.m_strNumber.Equals(((TPBXPhonebookPublicNumberData)obj).m_strNumber) &&
                    this.m_EntityID.Equals(((TPBXPhonebookPublicNumberData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode() ^ this.m_strNumber.GetHashCode();
        }

        /// <summary>
        /// Uses the same merge order as the internal number: the base merge on every input, then
        /// the hidden flag and internal number ID if the source is a public number. This override
        /// leaves the number string, part of the identity, as it is.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            bool bUpdatedChanges = false;
            //Call Base SetValue Function
            base.SetData(data);
            if (data is TPBXPhonebookPublicNumberData)
            {
                if (m_bHide != ((TPBXPhonebookPublicNumberData)data).m_bHide)
                {
                    m_bHide = ((TPBXPhonebookPublicNumberData)data).m_bHide;
                    bUpdatedChanges = true;
                }
                if (m_iInternalNumberId != ((TPBXPhonebookPublicNumberData)data).m_iInternalNumberId)
                {
                    m_iInternalNumberId = ((TPBXPhonebookPublicNumberData)data).m_iInternalNumberId;
                    bUpdatedChanges = true;
                }
            }
            if (bUpdatedChanges)
            {
                this.m_lTimeStamp = ((TPBXPhonebookPublicNumberData)data).m_lTimeStamp;
            }
            PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
        }
    }
    #endregion

    #region //External Number data

    /// <summary>
    /// External number attached to an entity. Besides the hidden flag, it records whether the
    /// number is internal and its own external number ID. Identity is again number string plus
    /// entity ID.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookExternalNumberData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public string m_strNumber;

        [DataMember]
        public bool m_bHide;

        [DataMember]
        public bool m_bIsInternalNumber;

        [DataMember]
        public int m_iExternalNumberID;

        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookExternalNumberData)
            {
                return this.m_strNumber.Equals(((TPBXPhonebookExternalNumberData)obj).m_strNumber) &&
                    this.m_EntityID.Equals(((TPBXPhonebookExternalNumberData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode() ^ this.m_strNumber.GetHashCode();
        }

        /// <summary>
        /// Runs the base merge first, then compares and copies the hidden flag, the internal-number
        /// flag and the external number ID. A difference in any one of them takes over the incoming
        /// timestamp.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            bool bUpdatedChanges = false;
            //Call Base SetValue Function
            base.SetData(data);
            if (data is TPBXPhonebookExternalNumberData)
            {
                if (m_bHide != ((TPBXPhonebookExternalNumberData)data).m_bHide)
                {
                    m_bHide = ((TPBXPhonebookExternalNumberData)data).m_bHide;
                    bUpdatedChanges = true;
                }
                if (m_bIsInternalNumber != ((TPBXPhonebookExternalNumberData)data).m_bIsInternalNumber)
                {
                    m_bIsInternalNumber = ((TPBXPhonebookExternalNumberData)data).m_bIsInternalNumber;
                    bUpdatedChanges = true;
                }
                if (m_iExternalNumberID != ((TPBXPhonebookExternalNumberData)data).m_iExternalNumberID)
                {
                    m_iExternalNumberID = ((TPBXPhonebookExternalNumberData)data).m_iExternalNumberID;
                    bUpdatedChanges = true;
                }
            }

            if (bUpdatedChanges)
            {
                this.m_lTimeStamp = ((TPBXPhonebookExternalNumberData)data).m_lTimeStamp;
            }
            PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
        }
    }
    #endregion

    #region //Editable entry data

    /// <summary>
    /// Editable phonebook entry: a standalone name and number with a separate dial number, a hidden
    /// flag and a description, identified by its entity ID.
    /// </summary>
    [DataContract]
    public class TPBXEditablePhonebookEntryData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public string m_strName;

        [DataMember]
        public string m_strNumber;

        [DataMember]
        public string m_strDialNumber;

        [DataMember]
        public bool m_bHide;

        [DataMember]
        public string m_strDescription;

        /// <summary>
        /// Merges name, number, dial number, hidden flag and description from a newer editable
        /// entry; other record types go to the base merge.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data is TPBXEditablePhonebookEntryData)
            {
                bool bUpdatedChanges = false;
                TPBXEditablePhonebookEntryData editableEntryData = (TPBXEditablePhonebookEntryData)data;

                if (!m_strName.Equals(editableEntryData.m_strName))
                {
                    bUpdatedChanges = true;
                    this.m_strName = editableEntryData.m_strName;
                }
                if (!m_strNumber.Equals(editableEntryData.m_strNumber))
                {
                    bUpdatedChanges = true;
                    this.m_strNumber = editableEntryData.m_strNumber;
                }
                if (!m_strDialNumber.Equals(editableEntryData.m_strDialNumber))
                {
                    bUpdatedChanges = true;
                    this.m_strDialNumber = editableEntryData.m_strDialNumber;
                }
                if (!m_bHide.Equals(editableEntryData.m_bHide))
                {
                    bUpdatedChanges = true;
                    this.m_bHide = editableEntryData.m_bHide;
                }
                // The description is compared with InvariantCultureIgnoreCase, so a change only in
                // case, e.g. "Office" to "office", is not applied and the stored text keeps its
                // old casing. The other strings compare case-sensitively.
                if (!m_strDescription.Equals(editableEntryData.m_strDescription, StringComparison.InvariantCultureIgnoreCase))
                {
                    bUpdatedChanges = true;
                    this.m_strDescription = editableEntryData.m_strDescription;
                }
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = editableEntryData.m_lTimeStamp;
                }
                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }

        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXEditablePhonebookEntryData)
            {
                return this.m_EntityID.Equals(((TPBXEditablePhonebookEntryData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode();
        }
    }
    #endregion

    #region // Group data

    /// <summary>
    /// Group record with a name and description, identified by entity ID like the user record.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookGroupData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public string m_strName;

        [DataMember]
        public string m_strDescription;

        /// <summary>
        /// Merges name and description. Unlike the user record, a change here updates the timestamp
        /// but raises no notification.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data is TPBXPhonebookGroupData)
            {
                bool bUpdatedChanges = false;
                TPBXPhonebookGroupData groupData = (TPBXPhonebookGroupData)data;

                if (!m_strName.Equals(groupData.m_strName))
                {
                    bUpdatedChanges = true;
                    this.m_strName = groupData.m_strName;
                }
                if (!m_strDescription.Equals(groupData.m_strDescription))
                {
                    bUpdatedChanges = true;
                    this.m_strDescription = groupData.m_strDescription;
                }
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = groupData.m_lTimeStamp;
                }
                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }

        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookGroupData)
            {
                return this.m_EntityID.Equals(((TPBXPhonebookGroupData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return this.m_EntityID.GetHashCode();
        }
    }
    #endregion

    #region // User Email Address
    /// <summary>
    /// E-mail address of a user, with an address type, the address text and the owning user's
    /// qualified ID.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookUserEmailAddressData : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public int m_iType;

        [DataMember]
        public string m_strAddress;

        [DataMember]
        public QualilifiedEntityID m_cUserID;

        /// <summary>
        /// Merges type, address and owning user ID. A real change takes the incoming timestamp and
        /// calls the overridden Notify below, which queues a phonebook-changed notice for this
        /// record.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data is TPBXPhonebookUserEmailAddressData)
            {
                bool bUpdatedChanges = false;
                TPBXPhonebookUserEmailAddressData emailAddressData = (TPBXPhonebookUserEmailAddressData)data;

                if (!m_iType.Equals(emailAddressData.m_iType))
                {
                    bUpdatedChanges = true;
                    this.m_iType = emailAddressData.m_iType;
                }
                // The incoming address is trimmed before both the comparison and the store. An
                // incoming value with a trailing space therefore equals a stored value without it
                // and counts as unchanged.
                if (!m_strAddress.Equals(emailAddressData.m_strAddress.Trim()))
                {
                    bUpdatedChanges = true;
                    this.m_strAddress = emailAddressData.m_strAddress.Trim();
                }
                if (!m_cUserID.Equals(emailAddressData.m_cUserID))
                {
                    bUpdatedChanges = true;
                    this.m_cUserID = emailAddressData.m_cUserID;
                }
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = emailAddressData.m_lTimeStamp;
                    Notify();
                }
                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }

        /// <summary>
        /// Overrides the base Notify so that e-mail changes, and deletions when deleted is true, go
        /// to the phonebook-changed queue together with this record.
        /// </summary>
        internal override void Notify(bool deleted = false)
        {
            ChangeManagement.UserNotifyQueue.NotifyPhonebookChanged(this, deleted);
        }

        /// <summary>
        /// Two records are equal when the stored address matches the other's trimmed address and
        /// the types match. The owning user ID is not part of the comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TPBXPhonebookUserEmailAddressData)
            {
                return this.m_strAddress.Equals(((TPBXPhonebookUserEmailAddressData)obj).m_strAddress.Trim()) &&
                        this.m_iType.Equals(((TPBXPhonebookUserEmailAddressData)obj).m_iType);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return m_strAddress.GetHashCode();
        }
    }
    #endregion

    #region // User Bitmap Data
    /// <summary>
    /// Picture record of a user, describing a stored file by GUID, file name, last modification
    /// time and compression flag. Its identity is the file GUID plus the owning entity ID.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookUserBitmapData : TPBXPhonebookDataEntryBase
    {
		[DataMember]
		public System.Guid	FileId { get; set; }
        
		[DataMember]
        public string FileName { get; set; }

        [DataMember]
        public DateTime LastModificationTime { get; set; }

        [DataMember]
        public Boolean Compressed { get; set; }

        public override Boolean Equals(Object obj)
        {
            if (obj is TPBXPhonebookUserBitmapData)
            {
                return this.FileId.Equals(((TPBXPhonebookUserBitmapData)obj).FileId)
				&& this.m_EntityID.Equals(((TPBXPhonebookUserBitmapData)obj).m_EntityID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return (this.m_EntityID.GetHashCode() ^ this.FileId.GetHashCode());
        }

        /// <summary>
        /// Runs the base merge first, then compares and copies each file property. FileId is part
        /// of the identity, so merging a different file GUID changes what this record equals and
        /// hashes to.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            base.SetData(data);
            bool bUpdatedChanges = false;
            if (data is TPBXPhonebookUserBitmapData)
            {
				if (!this.FileId.Equals(((TPBXPhonebookUserBitmapData)data).FileId))
				{
					this.FileId = ((TPBXPhonebookUserBitmapData)data).FileId;
					bUpdatedChanges = true;
				}

				if (!this.FileName.Equals(((TPBXPhonebookUserBitmapData)data).FileName))
                {
                    this.FileName = ((TPBXPhonebookUserBitmapData)data).FileName;
                    bUpdatedChanges = true;
                }
                if (!this.LastModificationTime.Equals(((TPBXPhonebookUserBitmapData)data).LastModificationTime))
                {
                    this.LastModificationTime = ((TPBXPhonebookUserBitmapData)data).LastModificationTime;
                    bUpdatedChanges = true;
                }
                if (!this.Compressed.Equals(((TPBXPhonebookUserBitmapData)data).Compressed))
                {
                    this.Compressed = ((TPBXPhonebookUserBitmapData)data).Compressed;
                    bUpdatedChanges = true;
                }
            }

            if (bUpdatedChanges)
			{
                this.m_lTimeStamp = ((TPBXPhonebookUserBitmapData)data).m_lTimeStamp;
            }
				
            PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
        }
    }
    #endregion

    #region //Status entry for PBX-Phonebook

    /// <summary>
    /// Presence status of a user. It has a public parameterless constructor and an internal one
    /// that builds the user's qualified ID from site and user numbers; SetData is not overridden,
    /// so merging uses the base behaviour.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookStatusEntry2 : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public IpPbxCDSSharedServiceLib.CDS.PhonebookStatus m_eStatus;
        public TPBXPhonebookStatusEntry2()
        {
        }

        /// <summary>
        /// The entity ID is always typed ET_USER; for example, site 3 and user 17 give the ID (3,
        /// 17, ET_USER).
        /// </summary>
        internal TPBXPhonebookStatusEntry2(int iSiteID, int iUserID, PhonebookStatus eStatus)
        {
            this.m_EntityID = new QualilifiedEntityID(iSiteID, iUserID, QualilifiedEntityType.ET_USER);
            this.m_eStatus = eStatus;
        }
    }
    #endregion

    #region //Rich status entry for PBX-Phonebook

    /// <summary>
    /// Rich status of a user: away text, unconditional forwarding to a number or to voicemail, and
    /// the current and next busy states with their end times.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookRichStatusEntry : TPBXPhonebookDataEntryBase
    {
        [DataMember]
        public string m_sAwayText;
        [DataMember]
        public bool m_bUnconditionalForwarding;
        [DataMember]
        public string m_sForwardingNumber;
        [DataMember]
        public bool m_bUnconditionalForwardingToVoiceMail;
        [DataMember]
        public ShowAs m_eCurrentBusyState;
        [DataMember]
        public DateTime? m_dCurrentBusyStateTill;
        [DataMember]
        public ShowAs? m_eNextBusyState;
        [DataMember]
        public DateTime? m_dNextBusyStateTill;

        /// <summary>
        /// Starts the away text as an empty string rather than null; SetData calls Equals on this
        /// field.
        /// </summary>
        public TPBXPhonebookRichStatusEntry()
        {
            m_sAwayText = string.Empty;
        }

        internal TPBXPhonebookRichStatusEntry(int iSiteID, int iUserID,
            string sAwayText, bool bUnconditionalForwarding, string sForwardingNumber, bool bUnconditionalForwardingToVoiceMail,
            ShowAs currentBusyInfoState, DateTimeOffset? currentBusyStateTill,
            ShowAs? nextBusyState, DateTimeOffset? nextBusyStateTill)
        {
            this.m_EntityID = new QualilifiedEntityID(iSiteID, iUserID, QualilifiedEntityType.ET_USER);

            this.m_sAwayText = sAwayText;
            this.m_bUnconditionalForwarding = bUnconditionalForwarding;
            this.m_bUnconditionalForwardingToVoiceMail = bUnconditionalForwardingToVoiceMail;
            this.m_sForwardingNumber = sForwardingNumber;
            this.m_eCurrentBusyState = currentBusyInfoState;
            // Each DateTimeOffset is converted to the server's local clock time and loses its
            // offset. For example, 12:00 +00:00 on a server at UTC+01:00 is stored as 13:00. A
            // null input stays null.
            this.m_dCurrentBusyStateTill = currentBusyStateTill == null ? (DateTime?)null : currentBusyStateTill.Value.LocalDateTime;
            this.m_eNextBusyState = nextBusyState;
            this.m_dNextBusyStateTill = nextBusyStateTill == null ? (DateTime?)null : nextBusyStateTill.Value.LocalDateTime;
        }

        /// <summary>
        /// Merges every rich-status field. The nullable busy states and end times use Nullable
        /// Equals, so null against null is no change, while null against a value is one.
        /// </summary>
        internal override void SetData(TPBXPhonebookDataEntryBase data)
        {
            if (data is TPBXPhonebookRichStatusEntry)
            {
                bool bUpdatedChanges = false;
                TPBXPhonebookRichStatusEntry dataEntry = (TPBXPhonebookRichStatusEntry)data;

                if (!this.m_sAwayText.Equals(dataEntry.m_sAwayText))
                {
                    bUpdatedChanges = true;
                    this.m_sAwayText = dataEntry.m_sAwayText;
                }
                if (!this.m_sForwardingNumber.Equals(dataEntry.m_sForwardingNumber))
                {
                    bUpdatedChanges = true;
                    this.m_sForwardingNumber = dataEntry.m_sForwardingNumber;
                }
                if (this.m_bUnconditionalForwardingToVoiceMail != dataEntry.m_bUnconditionalForwardingToVoiceMail)
                {
                    bUpdatedChanges = true;
                    this.m_bUnconditionalForwardingToVoiceMail = dataEntry.m_bUnconditionalForwardingToVoiceMail;
                }
                if (this.m_bUnconditionalForwarding != dataEntry.m_bUnconditionalForwarding)
                {
                    bUpdatedChanges = true;
                    this.m_bUnconditionalForwarding = dataEntry.m_bUnconditionalForwarding;
                }
                if (!this.m_eCurrentBusyState.Equals(dataEntry.m_eCurrentBusyState))
                {
                    bUpdatedChanges = true;
                    this.m_eCurrentBusyState = dataEntry.m_eCurrentBusyState;
                }
                if (!this.m_dCurrentBusyStateTill.Equals(dataEntry.m_dCurrentBusyStateTill))
                {
                    bUpdatedChanges = true;
                    this.m_dCurrentBusyStateTill = dataEntry.m_dCurrentBusyStateTill;
                }
                if (!this.m_eNextBusyState.Equals(dataEntry.m_eNextBusyState))
                {
                    bUpdatedChanges = true;
                    this.m_eNextBusyState = dataEntry.m_eNextBusyState;
                }
                if (!this.m_dNextBusyStateTill.Equals(dataEntry.m_dNextBusyStateTill))
                {
                    bUpdatedChanges = true;
                    this.m_dNextBusyStateTill = dataEntry.m_dNextBusyStateTill;
                }

                // As in the other records, the timestamp moves only on a real change; no
                // notification is raised for rich status.
                if (bUpdatedChanges)
                {
                    this.m_lTimeStamp = dataEntry.m_lTimeStamp;
                }
                PhonebookManager.ClassTrace.TraceVerbose("SetData", "{0}, {1}", GetType().Name, bUpdatedChanges);
            }
            else
                base.SetData(data);
        }
    }

    #endregion

    #region //Class for phonebook enty transfer

    /// <summary>
    /// Transfer wrapper that pairs one entity record (user, group or editable entry) with the
    /// records attached to it. It is used to fill the phone client's PBX phonebook table.
    /// </summary>
    public class PBXPhonebookDataEntry2
    {
        private TPBXPhonebookDataEntryBase m_EntityData;				// Data (user or group) of the entry	
        private TPBXPhonebookDataEntryBase[] m_aElements;				// List of elements of the entry

        public PBXPhonebookDataEntry2(TPBXPhonebookDataEntryBase entityData, TPBXPhonebookDataEntryBase[] aElements)
        {
            m_aElements = aElements;
            m_EntityData = entityData;
        }

        /// <summary>
        /// Qualified ID of the wrapped entity record.
        /// </summary>
        public QualilifiedEntityID EntitiyID
        {
            get { return this.m_EntityData.m_EntityID; }
        }

        /// <summary>
        /// Display name for rows, taken from a group, user or editable-entry record. It is an empty
        /// string for any other entity type.
        /// </summary>
        private string Name
        {
            get
            {
                if (this.m_EntityData is TPBXPhonebookGroupData)
                {
                    return ((TPBXPhonebookGroupData)this.m_EntityData).m_strName;
                }
                else if (this.m_EntityData is TPBXPhonebookUserData)
                {
                    return ((TPBXPhonebookUserData)this.m_EntityData).m_strName;
                }
                else if (this.m_EntityData is TPBXEditablePhonebookEntryData)
                {
                    return ((TPBXEditablePhonebookEntryData)this.m_EntityData).m_strName;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Row comment: the description of a group or user. Editable entries and other types yield
        /// an empty string, so an editable entry's own description is not placed in its row.
        /// </summary>
        private string Comment
        {
            get
            {
                if (this.m_EntityData is TPBXPhonebookGroupData)
                {
                    return ((TPBXPhonebookGroupData)this.m_EntityData).m_strDescription;
                }
                else if (this.m_EntityData is TPBXPhonebookUserData)
                {
                    return ((TPBXPhonebookUserData)this.m_EntityData).m_strDescription;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #region //Setter
        /// <summary>
        /// Add Row
        /// </summary>
        public void AddPBXPhonebookRows(TPBXPhonebookStatusEntry2 statusEntry, int iReceiverSiteID, int iReceiverUserID, DataSetPhoneClient ds, bool bShowHidden, 
            bool bSearchNumbers, bool bSearchNames, string SearchString)
        {
            // An editable entry becomes exactly one row and returns early. A group or user must
            // pass the name search before its numbers are considered, and any other entity type
            // goes straight to its elements. Hidden filtering applies only when bShowHidden is
            // false. When both search flags are set, a row needs both its name and its number to
            // match SearchString.
            if (this.m_EntityData is TPBXEditablePhonebookEntryData)
            {
                TPBXEditablePhonebookEntryData editableEntryData = (TPBXEditablePhonebookEntryData)this.m_EntityData;

                if (!bShowHidden && editableEntryData.m_bHide)
                {
                    return;
                }
                if (bSearchNumbers && !PhonebookManager.IsSqlLikeMatch(editableEntryData.m_strNumber, SearchString))
                {
                    return;
                }
                if (bSearchNames && !PhonebookManager.IsSqlLikeMatch(editableEntryData.m_strName, SearchString))
                {
                    return;
                }

                // The editable row always carries UNDEFINED status and passes true where number
                // rows pass false. It puts the entity's ID in the editable-entry column and sets
                // UserID to 0.
                PhonebookStatus eStatus = IpPbxCDSSharedServiceLib.CDS.PhonebookStatus.UNDEFINED;
                //Add numbers on PBX-Side and for DD2-Online numbers, piggy-Back the correct status
                DataSetPhoneClient.PBXPhoneBookRow newRow = ds.PBXPhoneBook.AddPBXPhoneBookRow(this.Name, editableEntryData.m_strNumber, editableEntryData.m_bHide,
                    true, this.Comment, editableEntryData.m_EntityID.iEntityID, (Int16)eStatus);
                newRow.UserID = 0;
                return;
            }
            else if (this.m_EntityData is TPBXPhonebookGroupData)
            {
                // A group whose name fails the search contributes no rows at all, even if one of
                // its numbers would match.
                if (bSearchNames && !PhonebookManager.IsSqlLikeMatch(this.Name, SearchString))
                {
                    return;
                }
            }
            else if (this.m_EntityData is TPBXPhonebookUserData)
            {
                // The same rule applies to a user: a failed name search drops all of the user's
                // numbers.
                if (bSearchNames && !PhonebookManager.IsSqlLikeMatch(this.Name, SearchString))
                {
                    return;
                }
            }

            // Elements other than internal and external numbers, such as public numbers, e-mail
            // addresses or pictures, add no rows. Each element adds at most one row.
            foreach (TPBXPhonebookDataEntryBase data in this.m_aElements)
            {
                if (data is TPBXPhonebookInternalNumberData)
                {
                    TPBXPhonebookInternalNumberData number = (TPBXPhonebookInternalNumberData)data;
                    if (!bShowHidden && number.m_bHide)
                    {
                        continue;
                    }
                    if (bSearchNumbers && !PhonebookManager.IsSqlLikeMatch(number.m_strNumber, SearchString))
                    {
                        continue;
                    }

                    PhonebookStatus eStatus = IpPbxCDSSharedServiceLib.CDS.PhonebookStatus.UNDEFINED;

                    // Status is filled in only for user entities that have a status record.
                    // Groups, other entities or a null status entry leave the row at UNDEFINED.
                    if (this.m_EntityData is TPBXPhonebookUserData && statusEntry != null)
                    {
                        if (iReceiverUserID == 0)
                        {
                            //Request from server (No User ID) -> Always return the full status
                            eStatus = statusEntry.m_eStatus;
                        }
                        else
                        {
                            // For a real receiver, the permission check uses the number's own site
                            // and entity IDs. For example, receiver user 5 on site 1 asking about
                            // a number of user 9 on site 2 gets the status only if that pair is
                            // allowed; otherwise the row is still added, showing UNDEFINED.
                            if (PhonebookManager.IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID,
                                number.m_EntityID.iSiteID, number.m_EntityID.iEntityID))
                            {
                                eStatus = statusEntry.m_eStatus;
                            }
                        }
                    }

                    // Number rows pass 0 as the editable entry ID and clear that column to null
                    // just below.
                    DataSetPhoneClient.PBXPhoneBookRow newRow = ds.PBXPhoneBook.AddPBXPhoneBookRow(this.Name, number.m_strNumber, number.m_bHide,
                        false, this.Comment, 0, (Int16)eStatus);
                    newRow.UserID = 0;
                    // UserID is filled only for user entities on the site held by
                    // SyncManager.iSideID. Users of other sites and all groups keep 0.
                    if ((this.m_EntityData.m_EntityID.eQualilifiedEntityType == QualilifiedEntityType.ET_USER) &&
                        (this.m_EntityData.m_EntityID.iSiteID == SyncManager.SyncManager.iSideID))
                    {
                        newRow.UserID = this.m_EntityData.m_EntityID.iEntityID;
                    }
                    // Leaves the editable-entry column null for number rows, whereas the
                    // editable-entry row above carries its entity ID there.
                    newRow.SetEditableEntryIDNull();
                }

                // External numbers get no hidden check. They are listed even when bShowHidden is
                // false, and their row's hidden column is always false, whatever m_bHide holds.
                if (data is TPBXPhonebookExternalNumberData)
                {
                    TPBXPhonebookExternalNumberData number = (TPBXPhonebookExternalNumberData)data;
                    if (bSearchNumbers && !PhonebookManager.IsSqlLikeMatch(number.m_strNumber, SearchString))
                    {
                        continue;
                    }

                    PhonebookStatus eStatus = IpPbxCDSSharedServiceLib.CDS.PhonebookStatus.UNDEFINED;

                    // This uses the same status rule as internal numbers: full status for receiver
                    // user ID 0, otherwise only with permission for the number's owner.
                    if (this.m_EntityData is TPBXPhonebookUserData && statusEntry != null)
                    {
                        if (iReceiverUserID == 0)
                        {
                            //Request from server (No User ID) -> Always return the full status
                            eStatus = statusEntry.m_eStatus;
                        }
                        else
                        {
                            if (PhonebookManager.IsUserAAllowedToReceivePhonebookStatusFromUserB(iReceiverSiteID, iReceiverUserID,
                                number.m_EntityID.iSiteID, number.m_EntityID.iEntityID))
                            {
                                eStatus = statusEntry.m_eStatus;
                            }
                        }
                    }

                    DataSetPhoneClient.PBXPhoneBookRow newRow = ds.PBXPhoneBook.AddPBXPhoneBookRow(this.Name, number.m_strNumber, false,
                        false, this.Comment, 0, (Int16)eStatus);
                    newRow.UserID = 0;
                    // The same rule as for internal numbers fills UserID: only for a user entity
                    // on the SyncManager.iSideID site.
                    if ((this.m_EntityData.m_EntityID.eQualilifiedEntityType == QualilifiedEntityType.ET_USER) &&
                        (this.m_EntityData.m_EntityID.iSiteID == SyncManager.SyncManager.iSideID))
                    {
                        newRow.UserID = this.m_EntityData.m_EntityID.iEntityID;
                    }
                    newRow.SetEditableEntryIDNull();
                }
            }
        }
        #endregion
    }
    #endregion

}
