/*
 * Converts typed Groups rows into serializable group entries and writes edited entries back into a
 * DataSetGroups. Each TGroupEntry copies one row's columns, keeping a separate flag for each
 * nullable column, and builds membership, internal-number and substituted-number collections from
 * the row's child rows. When an entry is built for update, it registers its source row in
 * DataRowStore and keeps the returned Guid, which later binds it back to that row; Guid.Empty
 * marks an entry with no source row. UpdateDataSet then inserts unbound entries, pushes changed
 * fields into bound rows, and deletes the rows of entries placed in GroupsDeletedEntries.
 */
namespace RenviLix.Transport.Groups
{
	using System;
	using System.Data;
	
	using System.Runtime.Serialization;
	using SWConfigDataSharedLib;
	using SWConfigDataSharedLib.BLL;
	using SWConfigDataSharedLib.Datamanager;
	using SWConfigDataSharedLib.Types;
	using SWConfigDataSharedLib.Exceptions;
	using SWConfigDataLib;
	using SWConfigDataLib.Datamanager;
	using SWConfigDataLib.Types;
	
	///<summary>
	///	TGroupEnum.
	///</summary>
	
	[DataContract]
	public class TGroupEnum : TEnum
	{
		/// <summary>
		/// Entries to insert or update on the next UpdateDataSet call. The constructors fill it in
		/// the order of the source rows.
		/// </summary>
		[DataMember] public TGroupEnum.TGroupEntry[] GroupsEntries;
		/// <summary>
		/// Entries whose bound rows UpdateDataSet deletes. The constructors leave it empty, so
		/// deletions only happen after a caller places entries here.
		/// </summary>
		[DataMember] public TGroupEnum.TGroupEntry[] GroupsDeletedEntries;


		public TGroupEnum() : base() {}
		
		/// <summary>
		/// Defaults forUpdate to true, so every entry registers its row in DataRowStore and can
		/// later be written back to that same row.
		/// </summary>
		public TGroupEnum(DataSetGroups dataSet) : this (dataSet, true) {}
		
		/// <summary>
		/// With forUpdate false, every entry gets Guid.Empty. A later UpdateDataSet then treats all
		/// of them as new and adds fresh rows instead of editing the loaded ones.
		/// </summary>
		public TGroupEnum(DataSetGroups dataSet, bool forUpdate)
		{
			int i = 0;
			for (i=0; i<dataSet.Groups.Rows.Count; i++)
			{
                // Rows are gathered in objectList first and copied into the typed array
                // afterwards, because the array size is known only after the loop.
                objectList.Add( new TGroupEntry((DataSetGroups.GroupsRow) dataSet.Groups.Rows[i], forUpdate) );
			}
				
			GroupsEntries = new TGroupEntry[ objectList.Count ];
			for (i=0; i<objectList.Count; i++) { GroupsEntries[i] = (TGroupEntry) objectList[i]; }
			GroupsDeletedEntries = new TGroupEntry[0];

		}
		
		/// <summary>
		/// Each row is cast to GroupsRow, so passing rows from another table throws
		/// InvalidCastException. Entries are built with forUpdate true.
		/// </summary>
		public TGroupEnum(DataRow[] rows)
		{
            int i = 0;
            for (i = 0; i < rows.Length; i++)
            {
                objectList.Add(new TGroupEntry((DataSetGroups.GroupsRow)rows[i]));
            }

            GroupsEntries = new TGroupEntry[objectList.Count];
            for (i = 0; i < objectList.Count; i++) { GroupsEntries[i] = (TGroupEntry)objectList[i]; }
            GroupsDeletedEntries = new TGroupEntry[0];

        }
		
		/// <summary>
		/// Same as the constructor above, but passes forUpdate through to each entry.
		/// TGroupEntry.Init uses this path to build child collections with the same binding mode as
		/// their parent.
		/// </summary>
		public TGroupEnum(DataRow[] rows, bool forUpdate)
		{
            int i = 0;
            for (i = 0; i < rows.Length; i++)
            {
                objectList.Add(new TGroupEntry((DataSetGroups.GroupsRow)rows[i], forUpdate));
            }

            GroupsEntries = new TGroupEntry[objectList.Count];
            for (i = 0; i < objectList.Count; i++) { GroupsEntries[i] = (TGroupEntry)objectList[i]; }
            GroupsDeletedEntries = new TGroupEntry[0];
		}


		/// <summary>
		/// Inserts new entries before handling deletions. For bound entries, GetBoundDataRow() with
		/// no arguments applies the entry's fields to its row through ExecuteChanges. Deleted
		/// entries with Guid.Empty are skipped, since they never had a stored row to remove.
		/// </summary>
		public virtual void UpdateDataSet(ref DataSetGroups ds)
		{
			int i = 0;
			for (i=0; i<GroupsEntries.Length; i++)
			{
				if (GroupsEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					GroupsEntries[i].AddToDataSet(ref ds);
				}
				else
				{
					GroupsEntries[i].GetBoundDataRow();
				}
			}
			
			for (i=0; i<GroupsDeletedEntries.Length; i++)
			{
				if (!GroupsDeletedEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					GroupsDeletedEntries[i].Delete();
				}
			}
		}


		/// <summary>
		/// Deletes the bound row of every entry in both arrays, together with their child rows,
		/// through TGroupEntry.Delete. Each of those calls first applies pending field changes.
		/// </summary>
		public virtual void Delete()
		{
			int i = 0;
			for (i=0; i<GroupsEntries.Length; i++)
			{
				GroupsEntries[i].Delete();
			}
			
			for (i=0; i<GroupsDeletedEntries.Length; i++)
			{
				GroupsDeletedEntries[i].Delete();
			}
		}


		/// <summary>
		/// Forwards to each entry. The entry-level SetForeignKey has an empty body, so this loop
		/// changes no group row.
		/// </summary>
		public virtual void SetForeignKey()
		{
			for (int i=0; i<GroupsEntries.Length; i++)
			{
				GroupsEntries[i].SetForeignKey();
			}
		}
		
		
		
		
		///<summary>
		///	TGroupEntry.
		///</summary>
		
		[DataContract]
		public class TGroupEntry
		{
			/// <summary>
			/// Key into DataRowStore for the row this entry was read from. It is Guid.Empty when
			/// the entry was built without update binding or created directly.
			/// </summary>
			[DataMember] public Guid m_DataRowId;
			[DataMember] public TMembershipEnum m_TMembershipEnum;
			[DataMember] public TInternalNumberEnum m_TInternalNumberEnum;
			[DataMember] public TSubstitutedNumberEnum m_TSubstitutedNumberEnum;
			[DataMember] public int m_GroupID;
			/// <summary>
			/// Of the _Is_Null flags, only those that Init sets for the nullable columns (Comment,
			/// InternalName, IsEveryoneGroup, EMailAddr, RemoteInquiryPinHash, Salt,
			/// AnnouncementFile, MaxVoiceRecLen, RecordingCodec) are read by CreateDataRow and
			/// ExecuteChanges. When such a flag is true, the paired value is ignored and the column
			/// is written as DBNull.
			/// </summary>
			[DataMember] public bool m_GroupID_Is_Null;
			[DataMember] public string m_Name;
			[DataMember] public bool m_Name_Is_Null;
			[DataMember] public string m_Comment;
			[DataMember] public bool m_Comment_Is_Null;
			[DataMember] public string m_InternalName;
			[DataMember] public bool m_InternalName_Is_Null;
			[DataMember] public bool m_IsEveryoneGroup;
			[DataMember] public bool m_IsEveryoneGroup_Is_Null;
			[DataMember] public int m_CallingType;
			[DataMember] public bool m_CallingType_Is_Null;
			[DataMember] public int m_CallingTimeout;
			[DataMember] public bool m_CallingTimeout_Is_Null;
			[DataMember] public int m_LastCalledPosition;
			[DataMember] public bool m_LastCalledPosition_Is_Null;
			[DataMember] public bool m_AllowMemCalls;
			[DataMember] public bool m_AllowMemCalls_Is_Null;
			[DataMember] public string m_EMailAddr;
			[DataMember] public bool m_EMailAddr_Is_Null;
			[DataMember] public string m_RemoteInquiryPinHash;
			[DataMember] public bool m_RemoteInquiryPinHash_Is_Null;
			[DataMember] public string m_Salt;
			[DataMember] public bool m_Salt_Is_Null;
			[DataMember] public bool m_PlayAnnouncement;
			[DataMember] public bool m_PlayAnnouncement_Is_Null;
			[DataMember] public bool m_RecordVoiceMessage;
			[DataMember] public bool m_RecordVoiceMessage_Is_Null;
			[DataMember] public string m_AnnouncementFile;
			[DataMember] public bool m_AnnouncementFile_Is_Null;
			[DataMember] public int m_MaxVoiceRecLen;
			[DataMember] public bool m_MaxVoiceRecLen_Is_Null;
			[DataMember] public byte m_RecordingCodec;
			[DataMember] public bool m_RecordingCodec_Is_Null;
			[DataMember] public bool m_RemoteInquiryEnabled;
			[DataMember] public bool m_RemoteInquiryEnabled_Is_Null;
			[DataMember] public bool m_VoiceTranscriptionEnabled;
			[DataMember] public bool m_VoiceTranscriptionEnabled_Is_Null;
			[DataMember] public int m_ProfileID;
			[DataMember] public bool m_ProfileID_Is_Null;
			[DataMember] public int m_LocationID;
			[DataMember] public bool m_LocationID_Is_Null;
			
			
			/// <summary>
			/// Creates an empty entry with Guid.Empty and null child collections. UpdateDataSet
			/// would insert it, and AddToDataSet skips the null children.
			/// </summary>
			public TGroupEntry() : base() {}
			public TGroupEntry(DataSetGroups.GroupsRow dataRow)
			{
				this.Init(dataRow, true);
			}
			public TGroupEntry(DataSetGroups.GroupsRow dataRow, bool forUpdate)
			{
				this.Init(dataRow, forUpdate);
			}
		
			
			public virtual void Init(DataSetGroups.GroupsRow dataRow)
			{
                Init(dataRow, true);
			}


			/// <summary>
			/// Columns read here without an Is...Null check are treated as non-null; a typed row
			/// throws if one of them holds DBNull. For each nullable column, the value field is
			/// assigned only when the column is not null, so a null column leaves its value field
			/// at whatever it held before.
			/// </summary>
			public virtual void Init(DataSetGroups.GroupsRow dataRow, bool forUpdate)
			{
                // Remember the Guid of the used DataRow
                if (forUpdate) { m_DataRowId = DataRowStore.Instance.Add(dataRow); }
                else { m_DataRowId = Guid.Empty; }


                
				// GroupID is read for display and for foreign keys, but neither CreateDataRow nor
				// ExecuteChanges writes it back to a row.
				this.m_GroupID = dataRow.GroupID;
				this.m_Name = dataRow.Name;
				this.m_Comment_Is_Null = dataRow.IsCommentNull();
				if (!dataRow.IsCommentNull())
				{
					this.m_Comment = dataRow.Comment;
				}

				this.m_InternalName_Is_Null = dataRow.IsInternalNameNull();
				if (!dataRow.IsInternalNameNull())
				{
					this.m_InternalName = dataRow.InternalName;
				}

				this.m_IsEveryoneGroup_Is_Null = dataRow.IsIsEveryoneGroupNull();
				if (!dataRow.IsIsEveryoneGroupNull())
				{
					this.m_IsEveryoneGroup = dataRow.IsEveryoneGroup;
				}

				this.m_CallingType = dataRow.CallingType;
				this.m_CallingTimeout = dataRow.CallingTimeout;
				this.m_LastCalledPosition = dataRow.LastCalledPosition;
				this.m_AllowMemCalls = dataRow.AllowMemCalls;
				this.m_EMailAddr_Is_Null = dataRow.IsEMailAddrNull();
				if (!dataRow.IsEMailAddrNull())
				{
					this.m_EMailAddr = dataRow.EMailAddr;
				}

				this.m_RemoteInquiryPinHash_Is_Null = dataRow.IsRemoteInquiryPinHashNull();
				if (!dataRow.IsRemoteInquiryPinHashNull())
				{
					this.m_RemoteInquiryPinHash = dataRow.RemoteInquiryPinHash;
				}

				this.m_Salt_Is_Null = dataRow.IsSaltNull();
				if (!dataRow.IsSaltNull())
				{
					this.m_Salt = dataRow.Salt;
				}

				this.m_PlayAnnouncement = dataRow.PlayAnnouncement;
				this.m_RecordVoiceMessage = dataRow.RecordVoiceMessage;
				this.m_AnnouncementFile_Is_Null = dataRow.IsAnnouncementFileNull();
				if (!dataRow.IsAnnouncementFileNull())
				{
					this.m_AnnouncementFile = dataRow.AnnouncementFile;
				}

				this.m_MaxVoiceRecLen_Is_Null = dataRow.IsMaxVoiceRecLenNull();
				if (!dataRow.IsMaxVoiceRecLenNull())
				{
					this.m_MaxVoiceRecLen = dataRow.MaxVoiceRecLen;
				}

				this.m_RecordingCodec_Is_Null = dataRow.IsRecordingCodecNull();
				if (!dataRow.IsRecordingCodecNull())
				{
					this.m_RecordingCodec = dataRow.RecordingCodec;
				}

				this.m_RemoteInquiryEnabled = dataRow.RemoteInquiryEnabled;
				this.m_VoiceTranscriptionEnabled = dataRow.VoiceTranscriptionEnabled;
				this.m_ProfileID = dataRow.ProfileID;
				this.m_LocationID = dataRow.LocationID;

				
				// Child rows are found through the typed relations of the parent row. They share
				// its forUpdate flag, so a bound group has bound children and an unbound group has
				// unbound children.
				DataRow[] rows;
				rows = dataRow.GetMembershipRows();
          		this.m_TMembershipEnum = new TMembershipEnum(rows, forUpdate);
				
				rows = dataRow.GetInternalNumbersRows();
          		this.m_TInternalNumberEnum = new TInternalNumberEnum(rows, forUpdate);
				
				rows = dataRow.GetSubstitutedNumbersRows();
          		this.m_TSubstitutedNumberEnum = new TSubstitutedNumberEnum(rows, forUpdate);
				
			}
			

			/// <summary>
			/// Builds a detached row from the entry's fields without adding it to the table.
			/// GroupID is not set here, so the row keeps whatever value the table supplies by
			/// default.
			/// </summary>
			public virtual DataSetGroups.GroupsRow CreateDataRow(DataSetGroups.GroupsDataTable dataTable)
			{
				DataSetGroups.GroupsRow newGroupsRow = dataTable.NewGroupsRow();
				newGroupsRow.Name = this.m_Name;
				if (this.m_Comment_Is_Null) { newGroupsRow.SetCommentNull(); }
				else { newGroupsRow.Comment = this.m_Comment; }

				if (this.m_InternalName_Is_Null) { newGroupsRow.SetInternalNameNull(); }
				else { newGroupsRow.InternalName = this.m_InternalName; }

				if (this.m_IsEveryoneGroup_Is_Null) { newGroupsRow.SetIsEveryoneGroupNull(); }
				else { newGroupsRow.IsEveryoneGroup = this.m_IsEveryoneGroup; }

				newGroupsRow.CallingType = this.m_CallingType;
				newGroupsRow.CallingTimeout = this.m_CallingTimeout;
				newGroupsRow.LastCalledPosition = this.m_LastCalledPosition;
				newGroupsRow.AllowMemCalls = this.m_AllowMemCalls;
				if (this.m_EMailAddr_Is_Null) { newGroupsRow.SetEMailAddrNull(); }
				else { newGroupsRow.EMailAddr = this.m_EMailAddr; }

				if (this.m_RemoteInquiryPinHash_Is_Null) { newGroupsRow.SetRemoteInquiryPinHashNull(); }
				else { newGroupsRow.RemoteInquiryPinHash = this.m_RemoteInquiryPinHash; }

				if (this.m_Salt_Is_Null) { newGroupsRow.SetSaltNull(); }
				else { newGroupsRow.Salt = this.m_Salt; }

				newGroupsRow.PlayAnnouncement = this.m_PlayAnnouncement;
				newGroupsRow.RecordVoiceMessage = this.m_RecordVoiceMessage;
				if (this.m_AnnouncementFile_Is_Null) { newGroupsRow.SetAnnouncementFileNull(); }
				else { newGroupsRow.AnnouncementFile = this.m_AnnouncementFile; }

				if (this.m_MaxVoiceRecLen_Is_Null) { newGroupsRow.SetMaxVoiceRecLenNull(); }
				else { newGroupsRow.MaxVoiceRecLen = this.m_MaxVoiceRecLen; }

				if (this.m_RecordingCodec_Is_Null) { newGroupsRow.SetRecordingCodecNull(); }
				else { newGroupsRow.RecordingCodec = this.m_RecordingCodec; }

				newGroupsRow.RemoteInquiryEnabled = this.m_RemoteInquiryEnabled;
				newGroupsRow.VoiceTranscriptionEnabled = this.m_VoiceTranscriptionEnabled;
				newGroupsRow.ProfileID = this.m_ProfileID;
				newGroupsRow.LocationID = this.m_LocationID;

				return newGroupsRow;
			}


			/// <summary>
			/// Defaults SetNull to true, so a null flag on the entry clears a non-null column in
			/// the row.
			/// </summary>
			internal virtual void ExecuteChanges(ref DataSetGroups.GroupsRow dataRow)
			{
				this.ExecuteChanges(ref dataRow, true);
			}
			/// <summary>
			/// Writes a column only when the entry's value differs from the row's, so columns that
			/// are already equal are left untouched. With SetNull false, a null flag on the entry
			/// never clears a row value; for example, if m_Comment_Is_Null is true while the row
			/// holds a comment, the comment is kept.
			/// </summary>
			internal virtual void ExecuteChanges(ref DataSetGroups.GroupsRow dataRow, bool SetNull)
			{
				DataSetGroups dataSet = (DataSetGroups) dataRow.Table.DataSet;
				try
				{
					// m_Name must be non-null here; a null makes the comparison throw, and the
					// catch then rolls back the row and rethrows.
					if (!(this.m_Name).Equals(dataRow.Name)) { dataRow.Name = this.m_Name; }
					if (!this.m_Comment_Is_Null)
					{
						if ( dataRow.IsCommentNull() || !(this.m_Comment).Equals(dataRow.Comment) ) { dataRow.Comment = this.m_Comment; }
					}
					else
					{
						if (!dataRow.IsCommentNull()) { if (SetNull) { dataRow.SetCommentNull(); } }
					}

					if (!this.m_InternalName_Is_Null)
					{
						if ( dataRow.IsInternalNameNull() || !(this.m_InternalName).Equals(dataRow.InternalName) ) { dataRow.InternalName = this.m_InternalName; }
					}
					else
					{
						if (!dataRow.IsInternalNameNull()) { if (SetNull) { dataRow.SetInternalNameNull(); } }
					}

					if (!this.m_IsEveryoneGroup_Is_Null)
					{
						if ( dataRow.IsIsEveryoneGroupNull() || !(this.m_IsEveryoneGroup).Equals(dataRow.IsEveryoneGroup) ) { dataRow.IsEveryoneGroup = this.m_IsEveryoneGroup; }
					}
					else
					{
						if (!dataRow.IsIsEveryoneGroupNull()) { if (SetNull) { dataRow.SetIsEveryoneGroupNull(); } }
					}

					if (!(this.m_CallingType).Equals(dataRow.CallingType)) { dataRow.CallingType = this.m_CallingType; }
					if (!(this.m_CallingTimeout).Equals(dataRow.CallingTimeout)) { dataRow.CallingTimeout = this.m_CallingTimeout; }
					if (!(this.m_LastCalledPosition).Equals(dataRow.LastCalledPosition)) { dataRow.LastCalledPosition = this.m_LastCalledPosition; }
					if (!(this.m_AllowMemCalls).Equals(dataRow.AllowMemCalls)) { dataRow.AllowMemCalls = this.m_AllowMemCalls; }
					if (!this.m_EMailAddr_Is_Null)
					{
						if ( dataRow.IsEMailAddrNull() || !(this.m_EMailAddr).Equals(dataRow.EMailAddr) ) { dataRow.EMailAddr = this.m_EMailAddr; }
					}
					else
					{
						if (!dataRow.IsEMailAddrNull()) { if (SetNull) { dataRow.SetEMailAddrNull(); } }
					}

					if (!this.m_RemoteInquiryPinHash_Is_Null)
					{
						if ( dataRow.IsRemoteInquiryPinHashNull() || !(this.m_RemoteInquiryPinHash).Equals(dataRow.RemoteInquiryPinHash) ) { dataRow.RemoteInquiryPinHash = this.m_RemoteInquiryPinHash; }
					}
					else
					{
						if (!dataRow.IsRemoteInquiryPinHashNull()) { if (SetNull) { dataRow.SetRemoteInquiryPinHashNull(); } }
					}

					if (!this.m_Salt_Is_Null)
					{
						if ( dataRow.IsSaltNull() || !(this.m_Salt).Equals(dataRow.Salt) ) { dataRow.Salt = this.m_Salt; }
					}
					else
					{
						if (!dataRow.IsSaltNull()) { if (SetNull) { dataRow.SetSaltNull(); } }
					}

					if (!(this.m_PlayAnnouncement).Equals(dataRow.PlayAnnouncement)) { dataRow.PlayAnnouncement = this.m_PlayAnnouncement; }
					if (!(this.m_RecordVoiceMessage).Equals(dataRow.RecordVoiceMessage)) { dataRow.RecordVoiceMessage = this.m_RecordVoiceMessage; }
					if (!this.m_AnnouncementFile_Is_Null)
					{
						if ( dataRow.IsAnnouncementFileNull() || !(this.m_AnnouncementFile).Equals(dataRow.AnnouncementFile) ) { dataRow.AnnouncementFile = this.m_AnnouncementFile; }
					}
					else
					{
						if (!dataRow.IsAnnouncementFileNull()) { if (SetNull) { dataRow.SetAnnouncementFileNull(); } }
					}

					if (!this.m_MaxVoiceRecLen_Is_Null)
					{
						if ( dataRow.IsMaxVoiceRecLenNull() || !(this.m_MaxVoiceRecLen).Equals(dataRow.MaxVoiceRecLen) ) { dataRow.MaxVoiceRecLen = this.m_MaxVoiceRecLen; }
					}
					else
					{
						if (!dataRow.IsMaxVoiceRecLenNull()) { if (SetNull) { dataRow.SetMaxVoiceRecLenNull(); } }
					}

					if (!this.m_RecordingCodec_Is_Null)
					{
						if ( dataRow.IsRecordingCodecNull() || !(this.m_RecordingCodec).Equals(dataRow.RecordingCodec) ) { dataRow.RecordingCodec = this.m_RecordingCodec; }
					}
					else
					{
						if (!dataRow.IsRecordingCodecNull()) { if (SetNull) { dataRow.SetRecordingCodecNull(); } }
					}

					if (!(this.m_RemoteInquiryEnabled).Equals(dataRow.RemoteInquiryEnabled)) { dataRow.RemoteInquiryEnabled = this.m_RemoteInquiryEnabled; }
					if (!(this.m_VoiceTranscriptionEnabled).Equals(dataRow.VoiceTranscriptionEnabled)) { dataRow.VoiceTranscriptionEnabled = this.m_VoiceTranscriptionEnabled; }
					if (!(this.m_ProfileID).Equals(dataRow.ProfileID)) { dataRow.ProfileID = this.m_ProfileID; }
					if (!(this.m_LocationID).Equals(dataRow.LocationID)) { dataRow.LocationID = this.m_LocationID; }
					
					// The child collections update their own rows in the same DataSet that owns
					// this row, taken from dataRow.Table.DataSet above.
					if (this.m_TMembershipEnum != null) { this.m_TMembershipEnum.UpdateDataSet(ref dataSet); }
					if (this.m_TInternalNumberEnum != null) { this.m_TInternalNumberEnum.UpdateDataSet(ref dataSet); }
					if (this.m_TSubstitutedNumberEnum != null) { this.m_TSubstitutedNumberEnum.UpdateDataSet(ref dataSet); }
				}
				catch(Exception)
				{
					// If something went wrong revert all changes
					if (dataRow != null) { dataRow.RejectChanges(); }
					// RejectChanges restores only this group row. Edits that the child collections
					// already made to their own rows are not undone by it.
					throw;
				}
			}


			/// <summary>
			/// Calls the one-parameter overload with applyChanges true, so merely fetching the row
			/// also pushes the entry's field values into it.
			/// </summary>
			public virtual DataSetGroups.GroupsRow GetBoundDataRow()
			{
				return (this.GetBoundDataRow(true));
			}
			public virtual DataSetGroups.GroupsRow GetBoundDataRow(bool applyChanges)
			{
				// Looks the row up by m_DataRowId. A row removed from its table is reported as
				// SDBConcurrencyException rather than being edited.
				DataSetGroups.GroupsRow boundDataRow = (DataSetGroups.GroupsRow) DataRowStore.Instance[this.m_DataRowId].dataRow;
				if (boundDataRow.RowState == DataRowState.Detached)
				{
					throw new SDBConcurrencyException("TGroupEntry is no longer valid.", false);
				}
				
				// A row already marked Deleted is returned as is, because changing its values
				// would fail.
				if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

			/// <summary>
			/// With bGetEmptyRowIfNotFound an entry whose row is no longer in DataRowStore gets a new,
			/// unbound row instead of an error.
			/// </summary>
			public virtual DataSetGroups.GroupsRow GetBoundDataRow(bool applyChanges = true, bool bGetEmptyRowIfNotFound = false)
			{
				// Checks for the key before the lookup, so an entry whose row is gone from
				// DataRowStore yields a detached copy built from its fields. When the flag is
				// false, the call behaves like GetBoundDataRow(applyChanges).
				if (bGetEmptyRowIfNotFound && !DataRowStore.Instance.Contains(this.m_DataRowId))
				{
					return this.GetUnboundDataRow();
				}
				return this.GetBoundDataRow(applyChanges);
			}
		

			/// <summary>
			/// Any failure while resolving the stored row or its DataSet is rethrown as
			/// SDBConcurrencyException, losing the original exception.
			/// </summary>
			public virtual DataSetGroups GetBoundDataSet()
			{
				try 
				{
					return (DataSetGroups) DataRowStore.Instance[this.m_DataRowId].dataRow.Table.DataSet;
				}
				catch(Exception)
				{
					throw new SDBConcurrencyException("TGroupEntry is no longer valid.", false);
				}

			}


			/// <summary>
			/// Builds the row inside a throwaway DataSetGroups, so the result is detached and
			/// belongs to no caller's DataSet.
			/// </summary>
			public virtual DataSetGroups.GroupsRow GetUnboundDataRow()
			{
				DataSetGroups dataSetTemp = new DataSetGroups();
				return CreateDataRow(dataSetTemp.Groups);
			}
		
				
			/// <summary>
			/// Adds the entry as a new row, then copies the row's GroupID back into m_GroupID. Each
			/// child collection gets that id as its foreign key before its own UpdateDataSet runs,
			/// so child rows reference the new group.
			/// </summary>
			public virtual DataSetGroups.GroupsRow AddToDataSet(ref DataSetGroups dataSet)
			{
				DataSetGroups.GroupsRow newGroupsRow = this.CreateDataRow(dataSet.Groups);
        		dataSet.Groups.AddGroupsRow(newGroupsRow);
				this.m_GroupID = newGroupsRow.GroupID; 

				if (this.m_TMembershipEnum != null) 
				{
					this.m_TMembershipEnum.SetForeignKey(newGroupsRow.GroupID);
					this.m_TMembershipEnum.UpdateDataSet(ref dataSet);
				}

				this.m_GroupID = newGroupsRow.GroupID; 

				if (this.m_TInternalNumberEnum != null) 
				{
					this.m_TInternalNumberEnum.SetForeignKey(newGroupsRow.GroupID);
					this.m_TInternalNumberEnum.UpdateDataSet(ref dataSet);
				}

				this.m_GroupID = newGroupsRow.GroupID; 

				if (this.m_TSubstitutedNumberEnum != null) 
				{
					this.m_TSubstitutedNumberEnum.SetForeignKey(newGroupsRow.GroupID);
					this.m_TSubstitutedNumberEnum.UpdateDataSet(ref dataSet);
				}

				return newGroupsRow;
			}
		
		
			/// <summary>
			/// Fetching the bound row first applies pending changes and throws if the row is
			/// detached. Child rows are deleted before the group row itself.
			/// </summary>
			public virtual void Delete()
			{
				DataSetGroups.GroupsRow boundDataRow = this.GetBoundDataRow();
				
				if (this.m_TMembershipEnum != null) { this.m_TMembershipEnum.Delete(); }
				if (this.m_TInternalNumberEnum != null) { this.m_TInternalNumberEnum.Delete(); }
				if (this.m_TSubstitutedNumberEnum != null) { this.m_TSubstitutedNumberEnum.Delete(); }
				
				boundDataRow.Delete();
			}

			
			/// <summary>
			/// Has an empty body, so calling it leaves the entry and its children unchanged.
			/// </summary>
			public virtual void SetForeignKey()
			{
			}

		}
	}
}
