/*
 * Converts rows of the ConnectedSites table of a DataSetSyncManager into serializable
 * TConnectedSiteEntry objects and writes edits back to the table. Each row-loading constructor
 * wraps the rows as entries and fills ConnectedSitesEntries, leaving the deleted list empty. With
 * forUpdate true, each row is also registered in DataRowStore, so the entry keeps a Guid that
 * leads back to that row. UpdateDataSet later walks both arrays: unbound entries become new rows
 * through CreateDataRow, bound entries push their fields into the stored row through
 * GetBoundDataRow and ExecuteChanges, and bound deleted entries mark their rows deleted. An edit
 * reaches an existing row only if its entry was built with forUpdate true.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.IppbxServer
{
	[DataContract]
	public class TConnectedSiteEnum : TEnum
	{
		/// <summary>
		/// Entries that UpdateDataSet adds or writes back; the row-loading constructors fill it,
		/// and the parameterless constructor leaves it to deserialization or the caller.
		/// </summary>
		[DataMember]
		public TConnectedSiteEntry[] ConnectedSitesEntries;
		
		/// <summary>
		/// Entries whose bound rows UpdateDataSet marks deleted; the row-loading constructors start
		/// it as an empty array, so a freshly loaded enum deletes nothing.
		/// </summary>
		[DataMember]
		public TConnectedSiteEntry[] ConnectedSitesDeletedEntries;

		//--- standard constructor
		public TConnectedSiteEnum() : base()
		{
		}

		//--- constructor loading from DataSet
		public TConnectedSiteEnum(DataSetSyncManager dataSet) : this(dataSet, true)
		{
		}

		//--- constructor loading from DataSet for update
		public TConnectedSiteEnum(DataSetSyncManager dataSet, bool forUpdate) : base()
		{
			// Each row is cast to ConnectedSitesRow and wrapped; with forUpdate true every row is
			// also registered in DataRowStore. A table with 0 rows yields empty arrays.
			for (int i = 0; i < dataSet.ConnectedSites.Rows.Count;i++)
			{
				objectList.Add(new TConnectedSiteEntry(((DataSetSyncManager.ConnectedSitesRow)dataSet.ConnectedSites.Rows[i]), forUpdate));
			}
			// objectList is inherited from TEnum; its items are copied into the typed array
			// because UpdateDataSet, Delete and SetForeignKey read the array, not the list.
			ConnectedSitesEntries = new TConnectedSiteEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				ConnectedSitesEntries[i] = (TConnectedSiteEntry)objectList[i];
			}

			ConnectedSitesDeletedEntries = new TConnectedSiteEntry[0];
		}

		//--- constructor loading from a DataRow -- use default update mode
		public TConnectedSiteEnum(DataRow[] rows) : base()
		{
			// No forUpdate is passed, so the entry constructor applies its default of true and
			// every row is registered in DataRowStore; a row from another table fails the cast.
			for (int i = 0; i < rows.Length;i++)
			{
				objectList.Add(new TConnectedSiteEntry((DataSetSyncManager.ConnectedSitesRow)rows[i]));
			}
			ConnectedSitesEntries = new TConnectedSiteEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				ConnectedSitesEntries[i] = (TConnectedSiteEntry)objectList[i];
			}

			ConnectedSitesDeletedEntries = new TConnectedSiteEntry[0];
		}

		//--- constructor loading from DataRow, specifying update mode
		public TConnectedSiteEnum(DataRow[] rows, bool forUpdate) : base()
		{
			// Same as the DataSet constructor, but over whatever array of rows the caller
			// supplies.
			for (int i = 0; i < rows.Length;i++)
			{
				objectList.Add(new TConnectedSiteEntry((DataSetSyncManager.ConnectedSitesRow)rows[i], forUpdate));
			}
			ConnectedSitesEntries = new TConnectedSiteEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				ConnectedSitesEntries[i] = (TConnectedSiteEntry)objectList[i];
			}

			ConnectedSitesDeletedEntries = new TConnectedSiteEntry[0];
		}

		/// <summary>
		/// An entry without a DataRowId (not built for update) is added as a new row; a bound one
		/// updates its row. Deleted entries with an empty id are skipped.
		/// </summary>
		public virtual new void UpdateDataSet(ref DataSetSyncManager ds)
		{
			// Example: an enum built with forUpdate false from 2 rows holds 2 entries with
			// Guid.Empty, so this loop adds 2 new rows to ds rather than touching the source rows.
			for(int i = 0; i < this.ConnectedSitesEntries.Length; i++)
			{
				if (this.ConnectedSitesEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.ConnectedSitesEntries[i].AddToDataSet(ref ds);	
				}
				else
				{
					// The returned row is discarded; the call is made so that ExecuteChanges
					// copies the entry's fields into the stored row. It throws
					// SDBConcurrencyException if that row has been detached.
					this.ConnectedSitesEntries[i].GetBoundDataRow();
				}
			}

			for (int i = 0; i < this.ConnectedSitesDeletedEntries.Length; i++)
			{
				if (!this.ConnectedSitesDeletedEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.ConnectedSitesDeletedEntries[i].Delete();
				}
			}
		}

		//--- delete all overloader
		public virtual void Delete()
		{
			// Delete goes through GetBoundDataRow for every entry. That needs a DataRowStore id,
			// which Init sets for an entry built for update.
			for(int i = 0; i < this.ConnectedSitesEntries.Length; i++)
			{
				this.ConnectedSitesEntries[i].Delete();
			}
			for (int i = 0; i < this.ConnectedSitesDeletedEntries.Length; i++)
			{
				this.ConnectedSitesDeletedEntries[i].Delete();
			}
		}

		//--- foreign key set method
		public virtual void SetForeignKey()
		{
			// The entry's SetForeignKey has an empty body, so this loop changes no state.
			for(int i = 0; i < this.ConnectedSitesEntries.Length; i++)
			{
				this.ConnectedSitesEntries[i].SetForeignKey();
			}
		}

		//--- Parent key entry class
		[DataContract]
		public class TConnectedSiteEntry
		{
			/// <summary>
			/// DataRowStore key of the source row, or Guid.Empty for an entry built without
			/// forUpdate; UpdateDataSet uses it to choose between adding a row and updating one.
			/// </summary>
			[DataMember]
			public Guid m_DataRowId;

			[DataMember]
			public int m_ConnectedIpPbxID;
		
			/// <summary>
			/// Of the _Is_Null flags, the methods here set or read only those for InstanceId and
			/// InstanceIdSignature; the others keep whatever the caller or deserializer gives them.
			/// </summary>
			[DataMember]
			public bool m_ConnectedIpPbxID_Is_Null;
		
			[DataMember]
			public string m_SIPRealm;
		
			[DataMember]
			public bool m_SIPRealm_Is_Null;
		
			[DataMember]
			public DateTime m_LastConfirmation;
		
			[DataMember]
			public bool m_LastConfirmation_Is_Null;
		
			[DataMember]
			public Guid m_SiteGUID;
		
			[DataMember]
			public bool m_SiteGUID_Is_Null;
		
			[DataMember]
			public bool m_IsLocalSite;
		
			[DataMember]
			public bool m_IsLocalSite_Is_Null;
		
			[DataMember]
			public string m_MasterServer;
		
			[DataMember]
			public bool m_MasterServer_Is_Null;
		
			[DataMember]
			public string m_StandbyServer;
		
			[DataMember]
			public bool m_StandbyServer_Is_Null;
		
			[DataMember]
			public string m_InstanceId;
		
			[DataMember]
			public bool m_InstanceId_Is_Null;
		
			[DataMember]
			public byte[] m_InstanceIdSignature;
		
			[DataMember]
			public bool m_InstanceIdSignature_Is_Null;
		

			//--- default constructor
			public TConnectedSiteEntry()
			{
			}
		
			//--- constructor for conversion from DataRow
			//--- default update mode of entry
			public TConnectedSiteEntry(DataSetSyncManager.ConnectedSitesRow dataRow)
			{
				Init(dataRow, true);
			}

			//--- constructor for conversion from DataRow
			public TConnectedSiteEntry(DataSetSyncManager.ConnectedSitesRow dataRow, bool forUpdate)
			{
				Init(dataRow, forUpdate);
			}

			public virtual void Init(DataSetSyncManager.ConnectedSitesRow dataRow)
			{
				Init(dataRow, true);
			}

			/// <summary>
			/// As in the prefix entry, with forUpdate the row is registered in DataRowStore and the
			/// entry is bound to it; without it the entry starts unbound.
			/// </summary>
			public virtual void Init(DataSetSyncManager.ConnectedSitesRow dataRow, bool forUpdate)
			{
				// Without forUpdate the id is Guid.Empty, which UpdateDataSet treats as a row
				// still to be added.
				m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
				
				// These seven columns are copied straight through the typed accessors; only the
				// last two have their null state recorded.
				this.m_ConnectedIpPbxID = dataRow.ConnectedIpPbxID;
	
				this.m_SIPRealm = dataRow.SIPRealm;
	
				this.m_LastConfirmation = dataRow.LastConfirmation;
	
				this.m_SiteGUID = dataRow.SiteGUID;
	
				this.m_IsLocalSite = dataRow.IsLocalSite;
	
				this.m_MasterServer = dataRow.MasterServer;
	
				this.m_StandbyServer = dataRow.StandbyServer;


				// The flag is set first, so for a null column m_InstanceId stays unassigned but is
				// marked null, and CreateDataRow and ExecuteChanges then use the flag instead of
				// reading the field.
				m_InstanceId_Is_Null = dataRow.IsInstanceIdNull();
				if (!dataRow.IsInstanceIdNull())
				{
					this.m_InstanceId = dataRow.InstanceId;
				}
	
				m_InstanceIdSignature_Is_Null = dataRow.IsInstanceIdSignatureNull();
				if (!dataRow.IsInstanceIdSignatureNull())
				{
					this.m_InstanceIdSignature = dataRow.InstanceIdSignature;
				}


			}

			//--- create new DataRow in table
			public virtual DataSetSyncManager.ConnectedSitesRow CreateDataRow(DataSetSyncManager.ConnectedSitesDataTable dataTable)
			{
				// The new row is detached; AddToDataSet attaches it to a table, while
				// GetUnboundDataRow does not.
				DataSetSyncManager.ConnectedSitesRow dataRow = dataTable.NewConnectedSitesRow();

		
				//--- set new db field values
				dataRow.ConnectedIpPbxID = this.m_ConnectedIpPbxID;

				dataRow.SIPRealm = this.m_SIPRealm;

				dataRow.LastConfirmation = this.m_LastConfirmation;

				dataRow.SiteGUID = this.m_SiteGUID;

				dataRow.IsLocalSite = this.m_IsLocalSite;

				dataRow.MasterServer = this.m_MasterServer;

				dataRow.StandbyServer = this.m_StandbyServer;

				// Nullable columns follow the flag, not the field: with the flag true the column
				// becomes null even if m_InstanceId holds text.
				if (m_InstanceId_Is_Null)
				{
					dataRow.SetInstanceIdNull();
				}
				else
				{
					dataRow.InstanceId = this.m_InstanceId;
				}

				if (m_InstanceIdSignature_Is_Null)
				{
					dataRow.SetInstanceIdSignatureNull();
				}
				else
				{
					dataRow.InstanceIdSignature = this.m_InstanceIdSignature;
				}



				return dataRow;
			}

			internal virtual void ExecuteChanges(ref DataSetSyncManager.ConnectedSitesRow dataRow)
			{
				ExecuteChanges(ref dataRow, true);
			}

			internal virtual void ExecuteChanges(ref DataSetSyncManager.ConnectedSitesRow dataRow, bool SetNull)
			{
				DataSetSyncManager dataSet = (DataSetSyncManager)dataRow.Table.DataSet;
			
				try
				{

					// Each column is written only when the entry's value differs from the row's,
					// so equal columns are not assigned.
					if (!this.m_ConnectedIpPbxID.Equals(dataRow.ConnectedIpPbxID))
					{
						dataRow.ConnectedIpPbxID = this.m_ConnectedIpPbxID;
					}

					if (!this.m_SIPRealm.Equals(dataRow.SIPRealm))
					{
						dataRow.SIPRealm = this.m_SIPRealm;
					}

					if (!this.m_LastConfirmation.Equals(dataRow.LastConfirmation))
					{
						dataRow.LastConfirmation = this.m_LastConfirmation;
					}

					if (!this.m_SiteGUID.Equals(dataRow.SiteGUID))
					{
						dataRow.SiteGUID = this.m_SiteGUID;
					}

					if (!this.m_IsLocalSite.Equals(dataRow.IsLocalSite))
					{
						dataRow.IsLocalSite = this.m_IsLocalSite;
					}

					if (!this.m_MasterServer.Equals(dataRow.MasterServer))
					{
						dataRow.MasterServer = this.m_MasterServer;
					}

					if (!this.m_StandbyServer.Equals(dataRow.StandbyServer))
					{
						dataRow.StandbyServer = this.m_StandbyServer;
					}

					// Three cases: the entry has a value, so the row takes it if the row is null
					// or different; the entry is null and the row is not, so the row is cleared
					// only when SetNull is true; both are null, so nothing happens. Example: with
					// SetNull false, a null m_InstanceId keeps the row's existing InstanceId.
					if (!m_InstanceId_Is_Null)
					{
						if (dataRow.IsInstanceIdNull() || !this.m_InstanceId.Equals(dataRow.InstanceId))
						{
							dataRow.InstanceId = this.m_InstanceId;
						}
					}
					else if (!dataRow.IsInstanceIdNull())
					{
						if (SetNull)
						{
							dataRow.SetInstanceIdNull();
						}
					}

					if (!m_InstanceIdSignature_Is_Null)
					{
						if (dataRow.IsInstanceIdSignatureNull() || !this.m_InstanceIdSignature.Equals(dataRow.InstanceIdSignature))
						{
							dataRow.InstanceIdSignature = this.m_InstanceIdSignature;
						}
					}
					else if (!dataRow.IsInstanceIdSignatureNull())
					{
						if (SetNull)
						{
							dataRow.SetInstanceIdSignatureNull();
						}
					}


				}
				catch(Exception e)
				{
					// RejectChanges returns the row to its values as of the last AcceptChanges,
					// undoing columns already written in this call, and the exception is then
					// rethrown to the caller.
					if (dataRow != null)
					{
						dataRow.RejectChanges();
					}
					throw;
				}
			}

			public virtual DataSetSyncManager.ConnectedSitesRow GetBoundDataRow()
			{
				return GetBoundDataRow(true);
			}

			public virtual DataSetSyncManager.ConnectedSitesRow GetBoundDataRow(bool applyChanges)
			{
				//--- fetch reference to bound data row -- using id
				DataSetSyncManager.ConnectedSitesRow dataRow;
				// The Guid must have come from DataRowStore.Instance.Add in Init; the stored
				// object's dataRow is cast back to ConnectedSitesRow.
				dataRow = (DataSetSyncManager.ConnectedSitesRow) DataRowStore.Instance[m_DataRowId].dataRow;

				// A detached row belongs to no table, so the entry's id is stale and this is
				// reported as a concurrency conflict.
				if (dataRow.RowState == DataRowState.Detached) // row deleted in dataset
				{
					throw new SDBConcurrencyException("TConnectedSiteEntry is no longer valid.", false);
				}

				// A row already marked Deleted is returned as is, since its columns can no longer
				// be written; changes are applied only to live rows.
				if (applyChanges && dataRow.RowState != DataRowState.Deleted)
				{
					this.ExecuteChanges(ref dataRow);
				}

				return dataRow;
			}

			public virtual DataSetSyncManager GetBoundDataSet()
			{
				try
				{
					// Any exception from the lookup or the casts is replaced by
					// SDBConcurrencyException.
					return (DataSetSyncManager) DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
				}
				catch(Exception e)
				{
					throw new SDBConcurrencyException("TConnectedSiteEntry is no longer valid.", false);
				}
			}

			//--- open row that needs referencing by later methods ---
			public virtual DataSetSyncManager.ConnectedSitesRow GetUnboundDataRow()
			{
				// A fresh, empty DataSetSyncManager supplies the table schema; the row is never
				// added to it, so it stays detached and apart from any loaded data.
				DataSetSyncManager dataSet = new DataSetSyncManager();
				return CreateDataRow(dataSet.ConnectedSites);
			}

			public virtual DataSetSyncManager.ConnectedSitesRow AddToDataSet(ref DataSetSyncManager dataSet)
			{
				DataSetSyncManager.ConnectedSitesRow dataRow = this.CreateDataRow(dataSet.ConnectedSites);
				// Attaching puts the row in Added state in dataSet; m_DataRowId is not changed, so
				// the entry stays unbound.
				dataSet.ConnectedSites.AddConnectedSitesRow(dataRow);
				return dataRow;
			}
		
			//--- delete overloader
			public virtual void Delete()
			{
				// GetBoundDataRow first writes the entry's current values into the row; Delete
				// then marks it Deleted, or per DataRow.Delete removes it outright if it was still
				// Added.
				DataSetSyncManager.ConnectedSitesRow dataRow = this.GetBoundDataRow();

				dataRow.Delete();
			
				return;
			}

			public virtual void SetForeignKey()
			{
			}

		}
	}
}
