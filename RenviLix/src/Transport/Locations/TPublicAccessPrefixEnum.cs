/*
 * Wraps the PublicAccessPrefix rows of a DataSetLocations as serializable TPublicAccessPrefixEntry
 * objects, each holding a prefix string and the LocationID it belongs to. With forUpdate true, the
 * constructors register each row in DataRowStore. UpdateDataSet can then push edited fields back
 * into those same rows, and it adds new rows for entries that have no id. SetForeignKey stamps one
 * LocationID onto every entry and must run before UpdateDataSet for that value to reach the rows.
 * Delete and UpdateDataSet both skip entries whose DataRowId is Guid.Empty.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Locations
{
	[DataContract]
	public class TPublicAccessPrefixEnum : TEnum
	{
		/// <summary>
		/// Entries written back by UpdateDataSet; SetForeignKey changes only these, not the deleted
		/// ones.
		/// </summary>
		[DataMember]
		public TPublicAccessPrefixEntry[] PublicAccessPrefixEntries;
		
		/// <summary>
		/// Empty after any row-loading constructor; entries placed here have their bound rows
		/// deleted by UpdateDataSet.
		/// </summary>
		[DataMember]
		public TPublicAccessPrefixEntry[] PublicAccessPrefixDeletedEntries;

		//--- standard constructor
		public TPublicAccessPrefixEnum() : base()
		{
		}

		//--- constructor loading from DataSet
		public TPublicAccessPrefixEnum(DataSetLocations dataSet) : this(dataSet, true)
		{
		}

		//--- constructor loading from DataSet for update
		public TPublicAccessPrefixEnum(DataSetLocations dataSet, bool forUpdate) : base()
		{
			// Example: a table of 3 rows with forUpdate false gives 3 entries with Guid.Empty ids,
			// and a later UpdateDataSet adds 3 new rows instead of editing these.
			for (int i = 0; i < dataSet.PublicAccessPrefix.Rows.Count;i++)
			{
				objectList.Add(new TPublicAccessPrefixEntry(((DataSetLocations.PublicAccessPrefixRow)dataSet.PublicAccessPrefix.Rows[i]), forUpdate));
			}
			PublicAccessPrefixEntries = new TPublicAccessPrefixEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				PublicAccessPrefixEntries[i] = (TPublicAccessPrefixEntry)objectList[i];
			}

			PublicAccessPrefixDeletedEntries = new TPublicAccessPrefixEntry[0];
		}

		//--- constructor loading from a DataRow -- use default update mode
		public TPublicAccessPrefixEnum(DataRow[] rows) : base()
		{
			for (int i = 0; i < rows.Length;i++)
			{
				// The default mode is true, so every row is registered in DataRowStore.
				objectList.Add(new TPublicAccessPrefixEntry((DataSetLocations.PublicAccessPrefixRow)rows[i]));
			}
			PublicAccessPrefixEntries = new TPublicAccessPrefixEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				PublicAccessPrefixEntries[i] = (TPublicAccessPrefixEntry)objectList[i];
			}

			PublicAccessPrefixDeletedEntries = new TPublicAccessPrefixEntry[0];
		}

		//--- constructor loading from DataRow, specifying update mode
		public TPublicAccessPrefixEnum(DataRow[] rows, bool forUpdate) : base()
		{
			for (int i = 0; i < rows.Length;i++)
			{
				objectList.Add(new TPublicAccessPrefixEntry((DataSetLocations.PublicAccessPrefixRow)rows[i], forUpdate));
			}
			PublicAccessPrefixEntries = new TPublicAccessPrefixEntry[objectList.Count];
			for (int i = 0; i < objectList.Count; i++)
			{
				PublicAccessPrefixEntries[i] = (TPublicAccessPrefixEntry)objectList[i];
			}

			PublicAccessPrefixDeletedEntries = new TPublicAccessPrefixEntry[0];
		}

		public virtual new void UpdateDataSet(ref DataSetLocations ds)
		{
			// All additions and updates happen before any deletion; a deleted entry has an effect
			// only if it is bound to a stored row.
			for(int i = 0; i < this.PublicAccessPrefixEntries.Length; i++)
			{
				if (this.PublicAccessPrefixEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.PublicAccessPrefixEntries[i].AddToDataSet(ref ds);	
				}
				else
				{
					// The return value is ignored; the call writes Prefix and LocationID into the
					// stored row through ExecuteChanges and throws SDBConcurrencyException if that
					// row is detached.
					this.PublicAccessPrefixEntries[i].GetBoundDataRow();
				}
			}

			for (int i = 0; i < this.PublicAccessPrefixDeletedEntries.Length; i++)
			{
				if (!this.PublicAccessPrefixDeletedEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.PublicAccessPrefixDeletedEntries[i].Delete();
				}
			}
		}

		//--- delete all overloader
		public virtual void Delete()
		{
			// Here every bound entry is deleted. An entry with an empty DataRowId was never
			// stored, so it is skipped.
			for(int i = 0; i < this.PublicAccessPrefixEntries.Length; i++)
			{
				if (!this.PublicAccessPrefixEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.PublicAccessPrefixEntries[i].Delete();
				}
			}
			for (int i = 0; i < this.PublicAccessPrefixDeletedEntries.Length; i++)
			{
				if (!this.PublicAccessPrefixDeletedEntries[i].m_DataRowId.Equals(Guid.Empty))
				{
					this.PublicAccessPrefixDeletedEntries[i].Delete();
				}
			}
		}

		//--- foreign key set method
		public virtual void SetForeignKey(int valueLocationID)
		{
			//--- foreign key is located in child table, therefore we need to loop through all childs.
			for(int i = 0; i < this.PublicAccessPrefixEntries.Length; i++)
			{
				// Example: SetForeignKey(42) sets m_LocationID to 42 on every entry; the next
				// UpdateDataSet writes 42 into new rows through CreateDataRow and into bound rows
				// whose LocationID differs through ExecuteChanges.
				this.PublicAccessPrefixEntries[i].SetForeignKey(valueLocationID);
			}
		}

		//--- Parent key entry class
		[DataContract]
		public class TPublicAccessPrefixEntry
		{
			/// <summary>
			/// DataRowStore key of the source row, or Guid.Empty for an entry built without
			/// forUpdate; Guid.Empty means UpdateDataSet adds the entry as a new row.
			/// </summary>
			[DataMember]
			public Guid m_DataRowId;

			[DataMember]
			public int m_PublicAccessPrefixID;
		
			/// <summary>
			/// The _Is_Null flags of this entry are neither set by Init nor read by any method
			/// here.
			/// </summary>
			[DataMember]
			public bool m_PublicAccessPrefixID_Is_Null;
		
			[DataMember]
			public string m_Prefix;
		
			[DataMember]
			public bool m_Prefix_Is_Null;
		
			[DataMember]
			public int m_LocationID;
		
			[DataMember]
			public bool m_LocationID_Is_Null;
		

			//--- default constructor
			public TPublicAccessPrefixEntry()
			{
			}
		
			//--- constructor for conversion from DataRow
			//--- default update mode of entry
			public TPublicAccessPrefixEntry(DataSetLocations.PublicAccessPrefixRow dataRow)
			{
				Init(dataRow, true);
			}

			//--- constructor for conversion from DataRow
			public TPublicAccessPrefixEntry(DataSetLocations.PublicAccessPrefixRow dataRow, bool forUpdate)
			{
				Init(dataRow, forUpdate);
			}

			public virtual void Init(DataSetLocations.PublicAccessPrefixRow dataRow)
			{
				Init(dataRow, true);
			}

			public virtual void Init(DataSetLocations.PublicAccessPrefixRow dataRow, bool forUpdate)
			{
				//--- collect row reference only if needed
				if (forUpdate == true)
				{
					this.m_DataRowId = DataRowStore.Instance.Add(dataRow);
				}
				else
				{
					m_DataRowId = Guid.Empty;
				
				}
				// m_PublicAccessPrefixID is only read from the row: CreateDataRow and
				// ExecuteChanges never write it back.
				this.m_PublicAccessPrefixID = dataRow.PublicAccessPrefixID;
	
				this.m_Prefix = dataRow.Prefix;

				this.m_LocationID = dataRow.LocationID;


			}

			//--- create new DataRow in table
			public virtual DataSetLocations.PublicAccessPrefixRow CreateDataRow(DataSetLocations.PublicAccessPrefixDataTable dataTable)
			{
				DataSetLocations.PublicAccessPrefixRow dataRow = dataTable.NewPublicAccessPrefixRow();

		
				//--- set new db field values
				dataRow.Prefix = this.m_Prefix;

				dataRow.LocationID = this.m_LocationID;



				return dataRow;
			}

			internal virtual void ExecuteChanges(ref DataSetLocations.PublicAccessPrefixRow dataRow)
			{
				ExecuteChanges(ref dataRow, true);
			}

			internal virtual void ExecuteChanges(ref DataSetLocations.PublicAccessPrefixRow dataRow, bool SetNull)
			{
				DataSetLocations dataSet = (DataSetLocations)dataRow.Table.DataSet;
			
				try
				{

					// Only Prefix and LocationID are compared, and each is written only when it
					// differs; the ID column is left as is.
					if (!this.m_Prefix.Equals(dataRow.Prefix))
					{
						dataRow.Prefix = this.m_Prefix;
					}

					if (!this.m_LocationID.Equals(dataRow.LocationID))
					{
						dataRow.LocationID = this.m_LocationID;
					}

		

				}
				catch(Exception e)
				{
					// RejectChanges returns the row to its last accepted values, undoing a Prefix
					// already written in this call if the LocationID assignment throws; the
					// exception is then rethrown.
					if (dataRow != null)
					{
						dataRow.RejectChanges();
					}
					throw;
				}
			}

			public virtual DataSetLocations.PublicAccessPrefixRow GetBoundDataRow()
			{
				return GetBoundDataRow(true);
			}

			public virtual DataSetLocations.PublicAccessPrefixRow GetBoundDataRow(bool applyChanges)
			{
				//--- fetch reference to bound data row -- using id
				DataSetLocations.PublicAccessPrefixRow dataRow;
				dataRow = (DataSetLocations.PublicAccessPrefixRow) DataRowStore.Instance[m_DataRowId].dataRow;

				if (dataRow.RowState == DataRowState.Detached) // row deleted in dataset
				{
					throw new SDBConcurrencyException("TPublicAccessPrefixEntry is no longer valid.", false);
				}

				// A row already marked Deleted is returned without writing, since its columns can
				// no longer be set.
				if (applyChanges && dataRow.RowState != DataRowState.Deleted)
				{
					this.ExecuteChanges(ref dataRow);
				}

				return dataRow;
			}

			public virtual DataSetLocations GetBoundDataSet()
			{
				try
				{
					// Any exception from the lookup or the casts becomes SDBConcurrencyException.
					return (DataSetLocations) DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
				}
				catch(Exception e)
				{
					throw new SDBConcurrencyException("TPublicAccessPrefixEntry is no longer valid.", false);
				}
			}

			//--- open row that needs referencing by later methods ---
			public virtual DataSetLocations.PublicAccessPrefixRow GetUnboundDataRow()
			{
				// A fresh, empty DataSetLocations supplies the table schema; the returned row
				// stays detached.
				DataSetLocations dataSet = new DataSetLocations();
				return CreateDataRow(dataSet.PublicAccessPrefix);
			}

			public virtual DataSetLocations.PublicAccessPrefixRow AddToDataSet(ref DataSetLocations dataSet)
			{
				DataSetLocations.PublicAccessPrefixRow dataRow = this.CreateDataRow(dataSet.PublicAccessPrefix);
				// The row joins dataSet in Added state; m_DataRowId is left unchanged, so this
				// entry stays unbound.
				dataSet.PublicAccessPrefix.AddPublicAccessPrefixRow(dataRow);
				return dataRow;
			}
		
			//--- delete overloader
			public virtual void Delete()
			{
				// GetBoundDataRow first writes the entry's current values, and the row is then
				// marked Deleted.
				DataSetLocations.PublicAccessPrefixRow dataRow = this.GetBoundDataRow();

				dataRow.Delete();
			
				return;
			}

			public virtual void SetForeignKey(int valueLocationID)
			{
				// Only the entry's field changes here; the bound row receives it the next time
				// GetBoundDataRow or UpdateDataSet runs.
				this.m_LocationID = valueLocationID;
			}

		


			
		}
	}
}
