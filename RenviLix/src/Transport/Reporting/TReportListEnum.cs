/*
 * Copies the rows of the ReportList table of a DataSetReportLicensing into serializable
 * TReportListEntry objects. Every data path ends in the row-array constructor, which wraps each
 * row, collects the entries in the inherited objectList and copies them into ReportListEntries.
 * Each column travels with an _Is_Null flag, so receivers can tell a null period or date from
 * DateTime.MinValue.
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
    /// Transfer list of the ReportList rows of a DataSetReportLicensing.
    /// </summary>
    [DataContract]
    public class TReportListEnum : TEnum
    {
        /// <summary>
        /// A snapshot from objectList taken at construction. It is null after the parameterless
        /// constructor.
        /// </summary>
        [DataMember] public TReportListEntry[] ReportListEntries;

        public TReportListEnum() : base() { }

        public TReportListEnum(DataSetReportLicensing dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row of the ReportList table in Rows order.
        /// </summary>
        public TReportListEnum(DataSetReportLicensing dataSet, bool forUpdate) : this(dataSet.ReportList.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TReportListEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TReportListEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Throws InvalidCastException for any row that is not a ReportListRow.
                objectList.Add(new TReportListEntry((DataSetReportLicensing.ReportListRow)row));
            }
            // Cast throws InvalidCastException if objectList holds anything other than a
            // TReportListEntry.
            ReportListEntries = objectList.Cast<TReportListEntry>().ToArray();
        }

        [DataContract]
        public class TReportListEntry
        {
            [DataMember] public Guid m_ReportID;
            [DataMember] public bool m_ReportID_Is_Null;
            [DataMember] public Guid m_ResellerID;
            [DataMember] public bool m_ResellerID_Is_Null;
            [DataMember] public short m_ReportType;
            [DataMember] public bool m_ReportType_Is_Null;
            [DataMember] public DateTime m_PeriodBegin;
            [DataMember] public bool m_PeriodBegin_Is_Null;
            [DataMember] public DateTime m_PeriodEnd;
            [DataMember] public bool m_PeriodEnd_Is_Null;
            [DataMember] public DateTime m_GenerationDate;
            [DataMember] public bool m_GenerationDate_Is_Null;

            public TReportListEntry() : base() { }

            public TReportListEntry(DataSetReportLicensing.ReportListRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// The flag is set first and the value is copied only when the flag is false, so a null
            /// column leaves the prior value. On a new entry that value is Guid.Empty, 0 or
            /// DateTime.MinValue. The casts require exact Guid, Int16 and DateTime columns or they
            /// throw InvalidCastException. No check ties PeriodBegin to PeriodEnd; both are copied
            /// as they stand.
            /// </summary>
            public virtual void Init(DataSetReportLicensing.ReportListRow dataRow)
            {
                m_ReportID_Is_Null = dataRow.IsNull("ReportID");
                if (!m_ReportID_Is_Null) { m_ReportID = (Guid)dataRow["ReportID"]; }
                m_ResellerID_Is_Null = dataRow.IsNull("ResellerID");
                if (!m_ResellerID_Is_Null) { m_ResellerID = (Guid)dataRow["ResellerID"]; }
                m_ReportType_Is_Null = dataRow.IsNull("ReportType");
                if (!m_ReportType_Is_Null) { m_ReportType = (short)dataRow["ReportType"]; }
                m_PeriodBegin_Is_Null = dataRow.IsNull("PeriodBegin");
                if (!m_PeriodBegin_Is_Null) { m_PeriodBegin = (DateTime)dataRow["PeriodBegin"]; }
                m_PeriodEnd_Is_Null = dataRow.IsNull("PeriodEnd");
                if (!m_PeriodEnd_Is_Null) { m_PeriodEnd = (DateTime)dataRow["PeriodEnd"]; }
                m_GenerationDate_Is_Null = dataRow.IsNull("GenerationDate");
                if (!m_GenerationDate_Is_Null) { m_GenerationDate = (DateTime)dataRow["GenerationDate"]; }
            }
        }
    }
}
