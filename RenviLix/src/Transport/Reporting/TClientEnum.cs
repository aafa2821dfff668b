/*
 * Copies the rows of the Client table of a DataSetReportLicensing into serializable TClientEntry
 * objects. The data-set constructors pass the whole table, and every path ends in the row-array
 * constructor, which wraps each row, gathers the entries in the inherited objectList and then
 * copies them into ClientEntries. Each entry pairs every column with an _Is_Null flag, which is
 * the only way a receiver can tell a missing date or ID from a default one.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Reporting
{
    /// <summary>
    /// Transfer list of the Client rows of a DataSetReportLicensing.
    /// </summary>
    [DataContract]
    public class TClientEnum : TEnum
    {
        /// <summary>
        /// A snapshot taken once by ToArray; later changes to objectList do not reach it. It is
        /// null after the parameterless constructor.
        /// </summary>
        [DataMember] public TClientEntry[] ClientEntries;

        public TClientEnum() : base() { }

        public TClientEnum(DataSetReportLicensing dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row of the Client table in Rows order.
        /// </summary>
        public TClientEnum(DataSetReportLicensing dataSet, bool forUpdate) : this(dataSet.Client.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TClientEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TClientEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Throws InvalidCastException for any row that is not a ClientRow; a null array
                // fails at the foreach.
                objectList.Add(new TClientEntry((DataSetReportLicensing.ClientRow)row));
            }
            // Cast throws InvalidCastException if objectList holds anything other than a
            // TClientEntry.
            ClientEntries = objectList.Cast<TClientEntry>().ToArray();
        }

        [DataContract]
        public class TClientEntry
        {
            [DataMember] public Guid m_ClientID;
            [DataMember] public bool m_ClientID_Is_Null;
            [DataMember] public Guid m_ResellerID;
            [DataMember] public bool m_ResellerID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Server;
            [DataMember] public bool m_Server_Is_Null;
            [DataMember] public string m_DataSource;
            [DataMember] public bool m_DataSource_Is_Null;
            [DataMember] public string m_DataBaseName;
            [DataMember] public bool m_DataBaseName_Is_Null;
            [DataMember] public string m_ClientConnection;
            [DataMember] public bool m_ClientConnection_Is_Null;
            [DataMember] public DateTime m_FirstClientAccess;
            [DataMember] public bool m_FirstClientAccess_Is_Null;
            [DataMember] public DateTime m_ExpirationDate;
            [DataMember] public bool m_ExpirationDate_Is_Null;
            [DataMember] public DateTime m_DeactivationDate;
            [DataMember] public bool m_DeactivationDate_Is_Null;
            [DataMember] public short m_Status;
            [DataMember] public bool m_Status_Is_Null;

            public TClientEntry() : base() { }

            public TClientEntry(DataSetReportLicensing.ClientRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// The flag is set first and the value is copied only when the flag is false. A null
            /// column leaves the field at its prior value, which on a new entry is the type
            /// default: Guid.Empty for the IDs, null for the strings, 0 for Status and
            /// DateTime.MinValue for the dates. The casts need exact column types, Guid, String,
            /// DateTime and Int16 for Status, or they throw InvalidCastException.
            /// </summary>
            public virtual void Init(DataSetReportLicensing.ClientRow dataRow)
            {
                m_ClientID_Is_Null = dataRow.IsNull("ClientID");
                if (!m_ClientID_Is_Null) { m_ClientID = (Guid)dataRow["ClientID"]; }
                m_ResellerID_Is_Null = dataRow.IsNull("ResellerID");
                if (!m_ResellerID_Is_Null) { m_ResellerID = (Guid)dataRow["ResellerID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Server_Is_Null = dataRow.IsNull("Server");
                if (!m_Server_Is_Null) { m_Server = (string)dataRow["Server"]; }
                m_DataSource_Is_Null = dataRow.IsNull("DataSource");
                if (!m_DataSource_Is_Null) { m_DataSource = (string)dataRow["DataSource"]; }
                m_DataBaseName_Is_Null = dataRow.IsNull("DataBaseName");
                if (!m_DataBaseName_Is_Null) { m_DataBaseName = (string)dataRow["DataBaseName"]; }
                m_ClientConnection_Is_Null = dataRow.IsNull("ClientConnection");
                if (!m_ClientConnection_Is_Null) { m_ClientConnection = (string)dataRow["ClientConnection"]; }
                m_FirstClientAccess_Is_Null = dataRow.IsNull("FirstClientAccess");
                // A null date leaves DateTime.MinValue here. Code that reads the date without
                // checking m_FirstClientAccess_Is_Null would take it for a real date; the same
                // holds for ExpirationDate and DeactivationDate.
                if (!m_FirstClientAccess_Is_Null) { m_FirstClientAccess = (DateTime)dataRow["FirstClientAccess"]; }
                m_ExpirationDate_Is_Null = dataRow.IsNull("ExpirationDate");
                if (!m_ExpirationDate_Is_Null) { m_ExpirationDate = (DateTime)dataRow["ExpirationDate"]; }
                m_DeactivationDate_Is_Null = dataRow.IsNull("DeactivationDate");
                if (!m_DeactivationDate_Is_Null) { m_DeactivationDate = (DateTime)dataRow["DeactivationDate"]; }
                m_Status_Is_Null = dataRow.IsNull("Status");
                if (!m_Status_Is_Null) { m_Status = (short)dataRow["Status"]; }
            }
        }
    }
}
