/*
 * Copies the rows of the PortParameters table of a DataSetPortManager into serializable
 * TPortParameterEntry objects. TPortEnum uses the row-array constructor to attach the child rows
 * of one port, while the data-set constructors take the whole table. Both paths wrap each row,
 * gather the entries in the inherited objectList and copy them into PortParametersEntries. Each
 * entry copies every value column of its row, each with its own _Is_Null flag.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PortManager
{
    /// <summary>
    /// Transfer list of the PortParameters rows of a DataSetPortManager.
    /// </summary>
    [DataContract]
    public class TPortParameterEnum : TEnum
    {
        /// <summary>
        /// A snapshot copied from objectList when the object is built. It stays null after the
        /// parameterless constructor.
        /// </summary>
        [DataMember] public TPortParameterEntry[] PortParametersEntries;

        public TPortParameterEnum() : base() { }

        public TPortParameterEnum(DataSetPortManager dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row of the PortParameters table in Rows order, not only the rows of one
        /// port.
        /// </summary>
        public TPortParameterEnum(DataSetPortManager dataSet, bool forUpdate) : this(dataSet.PortParameters.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortParameterEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPortParameterEnum(DataRow[] rows, bool forUpdate)
        {
            // An empty array, such as the child rows of a port without parameters, yields an empty
            // PortParametersEntries.
            foreach (DataRow row in rows)
            {
                // Throws InvalidCastException for any row that is not a PortParametersRow.
                objectList.Add(new TPortParameterEntry((DataSetPortManager.PortParametersRow)row));
            }
            // Cast throws InvalidCastException if objectList holds anything other than a
            // TPortParameterEntry.
            PortParametersEntries = objectList.Cast<TPortParameterEntry>().ToArray();
        }

        [DataContract]
        public class TPortParameterEntry
        {
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public short m_ValueType;
            [DataMember] public bool m_ValueType_Is_Null;
            [DataMember] public string m_ValueString;
            [DataMember] public bool m_ValueString_Is_Null;
            [DataMember] public string m_ValueText;
            [DataMember] public bool m_ValueText_Is_Null;
            [DataMember] public int m_ValueInt;
            [DataMember] public bool m_ValueInt_Is_Null;
            [DataMember] public decimal m_ValueDecimal;
            [DataMember] public bool m_ValueDecimal_Is_Null;
            [DataMember] public Guid m_ValueGuid;
            [DataMember] public bool m_ValueGuid_Is_Null;
            [DataMember] public byte[] m_ValueBinary;
            [DataMember] public bool m_ValueBinary_Is_Null;
            [DataMember] public bool m_ValueBit;
            [DataMember] public bool m_ValueBit_Is_Null;

            public TPortParameterEntry() : base() { }

            public TPortParameterEntry(DataSetPortManager.PortParametersRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// All value columns are copied alike; ValueType is copied like any other field and is
            /// never used to choose which one to read. The flag is set first and the value is
            /// copied only when the flag is false, so a null column leaves the field at its prior
            /// value, such as Guid.Empty or null for a fresh entry. The casts need the exact column
            /// types: Int16 for ValueType, Decimal, Guid and byte[]; any other type throws
            /// InvalidCastException.
            /// </summary>
            public virtual void Init(DataSetPortManager.PortParametersRow dataRow)
            {
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_ValueType_Is_Null = dataRow.IsNull("ValueType");
                if (!m_ValueType_Is_Null) { m_ValueType = (short)dataRow["ValueType"]; }
                m_ValueString_Is_Null = dataRow.IsNull("ValueString");
                if (!m_ValueString_Is_Null) { m_ValueString = (string)dataRow["ValueString"]; }
                m_ValueText_Is_Null = dataRow.IsNull("ValueText");
                if (!m_ValueText_Is_Null) { m_ValueText = (string)dataRow["ValueText"]; }
                m_ValueInt_Is_Null = dataRow.IsNull("ValueInt");
                if (!m_ValueInt_Is_Null) { m_ValueInt = (int)dataRow["ValueInt"]; }
                m_ValueDecimal_Is_Null = dataRow.IsNull("ValueDecimal");
                if (!m_ValueDecimal_Is_Null) { m_ValueDecimal = (decimal)dataRow["ValueDecimal"]; }
                m_ValueGuid_Is_Null = dataRow.IsNull("ValueGuid");
                if (!m_ValueGuid_Is_Null) { m_ValueGuid = (Guid)dataRow["ValueGuid"]; }
                m_ValueBinary_Is_Null = dataRow.IsNull("ValueBinary");
                if (!m_ValueBinary_Is_Null) { m_ValueBinary = (byte[])dataRow["ValueBinary"]; }
                m_ValueBit_Is_Null = dataRow.IsNull("ValueBit");
                if (!m_ValueBit_Is_Null) { m_ValueBit = (bool)dataRow["ValueBit"]; }
            }
        }
    }
}
