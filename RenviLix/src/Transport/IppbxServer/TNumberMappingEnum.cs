/*
 * Copies every NumberMapping row of a DataSetIppbxServer into a serializable TNumberMappingEntry
 * and collects the entries in NumberMappingEntries for transfer as a data contract. The dataset
 * and single-argument constructors all chain down to the (DataRow[], bool) constructor. That
 * constructor wraps each row, adds the entry to the inherited objectList and then copies the list
 * into the typed array, so array order follows row order. Each entry pairs every column value with
 * an _Is_Null flag, because a null column leaves its value field at the type's default.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.IppbxServer
{
    /// <summary>
    /// Transfer list of the NumberMapping rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TNumberMappingEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this array null, and an empty row array gives an
        /// empty array. Without an explicit Name, each [DataMember] is serialized under its field
        /// name, so renaming a field changes the transfer contract.
        /// </summary>
        [DataMember] public TNumberMappingEntry[] NumberMappingEntries;

        public TNumberMappingEnum() : base() { }

        public TNumberMappingEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TNumberMappingEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.NumberMapping.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TNumberMappingEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TNumberMappingEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array fails here with NullReferenceException before any entry is built.
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for any row that is not a NumberMappingRow,
                // so rows from other tables must not reach this constructor.
                objectList.Add(new TNumberMappingEntry((DataSetIppbxServer.NumberMappingRow)row));
            }
            NumberMappingEntries = objectList.Cast<TNumberMappingEntry>().ToArray();
        }

        [DataContract]
        public class TNumberMappingEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_InternalNumber;
            [DataMember] public bool m_InternalNumber_Is_Null;
            [DataMember] public string m_PublicNumber;
            [DataMember] public bool m_PublicNumber_Is_Null;

            public TNumberMappingEntry() : base() { }

            public TNumberMappingEntry(DataSetIppbxServer.NumberMappingRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Init is virtual and the constructor calls it, so an override runs before the body of
            /// any derived constructor. On a repeated call, a column that is now null sets its flag
            /// but leaves the earlier value in the field.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.NumberMappingRow dataRow)
            {
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                // Example: a DBNull UserID sets the flag to true and m_UserID stays 0. Only the
                // flag tells that case apart from a stored 0.
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_InternalNumber_Is_Null = dataRow.IsNull("InternalNumber");
                if (!m_InternalNumber_Is_Null) { m_InternalNumber = (string)dataRow["InternalNumber"]; }
                m_PublicNumber_Is_Null = dataRow.IsNull("PublicNumber");
                if (!m_PublicNumber_Is_Null) { m_PublicNumber = (string)dataRow["PublicNumber"]; }
            }
        }
    }
}
