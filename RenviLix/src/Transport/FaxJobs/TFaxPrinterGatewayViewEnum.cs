/*
 * Copies the rows of a DataSetFaxServer's FaxJobs table into serializable entries for the printer
 * gateway listing. The transfer runs one way only: entries are never registered in DataRowStore,
 * and this type has no method that writes them back into a data set. Each column becomes a value
 * field with an _Is_Null flag beside it.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.FaxJobs
{
    /// <summary>
    /// The fax jobs of the FaxPrinterGatewayView view; the data manager fills them into the FaxJobs table.
    /// </summary>
    [DataContract]
    public class TFaxPrinterGatewayViewEnum : TEnum
    {
        /// <summary>
        /// One entry per given row, in row order; this is the only data member this class adds.
        /// </summary>
        [DataMember] public TFaxPrinterGatewayViewEntry[] FaxPrinterGatewayViewEntries;

        public TFaxPrinterGatewayViewEnum() : base() { }

        public TFaxPrinterGatewayViewEnum(DataSetFaxServer dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Includes every row of the FaxJobs table; a row in Deleted state would make Init throw
        /// when it reads the row's values.
        /// </summary>
        public TFaxPrinterGatewayViewEnum(DataSetFaxServer dataSet, bool forUpdate) : this(dataSet.FaxJobs.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxPrinterGatewayViewEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TFaxPrinterGatewayViewEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast requires FaxJobsRow instances; rows of any other table throw
                // InvalidCastException.
                objectList.Add(new TFaxPrinterGatewayViewEntry((DataSetFaxServer.FaxJobsRow)row));
            }
            FaxPrinterGatewayViewEntries = objectList.Cast<TFaxPrinterGatewayViewEntry>().ToArray();
        }

        /// <summary>
        /// Read-only snapshot of one FaxJobs row. While a flag is true, its value field keeps its
        /// type's default (0, null or DateTime.MinValue) and carries no data.
        /// </summary>
        [DataContract]
        public class TFaxPrinterGatewayViewEntry
        {
            [DataMember] public int m_JobID;
            [DataMember] public bool m_JobID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_Direction;
            [DataMember] public bool m_Direction_Is_Null;
            [DataMember] public int m_Priority;
            [DataMember] public bool m_Priority_Is_Null;
            [DataMember] public int m_Status;
            [DataMember] public bool m_Status_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public string m_Subject;
            [DataMember] public bool m_Subject_Is_Null;
            [DataMember] public int m_Pages;
            [DataMember] public bool m_Pages_Is_Null;
            [DataMember] public string m_PrinterGateway;
            [DataMember] public bool m_PrinterGateway_Is_Null;
            [DataMember] public DateTime m_CreationTime;
            [DataMember] public bool m_CreationTime_Is_Null;
            [DataMember] public DateTime m_LastModification;
            [DataMember] public bool m_LastModification_Is_Null;

            /// <summary>
            /// All flags start false, so a default-constructed entry reports every column as
            /// present with its default value.
            /// </summary>
            public TFaxPrinterGatewayViewEntry() : base() { }

            public TFaxPrinterGatewayViewEntry(DataSetFaxServer.FaxJobsRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Columns are read by name, so a column missing from the table makes IsNull throw
            /// ArgumentException.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxJobsRow dataRow)
            {
                m_JobID_Is_Null = dataRow.IsNull("JobID");
                // The unboxing casts need the exact stored type: JobID must hold an Int32 and
                // CreationTime a DateTime, or InvalidCastException is thrown.
                if (!m_JobID_Is_Null) { m_JobID = (int)dataRow["JobID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Direction_Is_Null = dataRow.IsNull("Direction");
                if (!m_Direction_Is_Null) { m_Direction = (int)dataRow["Direction"]; }
                m_Priority_Is_Null = dataRow.IsNull("Priority");
                if (!m_Priority_Is_Null) { m_Priority = (int)dataRow["Priority"]; }
                m_Status_Is_Null = dataRow.IsNull("Status");
                if (!m_Status_Is_Null) { m_Status = (int)dataRow["Status"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Subject_Is_Null = dataRow.IsNull("Subject");
                if (!m_Subject_Is_Null) { m_Subject = (string)dataRow["Subject"]; }
                m_Pages_Is_Null = dataRow.IsNull("Pages");
                if (!m_Pages_Is_Null) { m_Pages = (int)dataRow["Pages"]; }
                m_PrinterGateway_Is_Null = dataRow.IsNull("PrinterGateway");
                // PrinterGateway, Number and Subject are strings, so their flags and a null field
                // both mark the missing value.
                if (!m_PrinterGateway_Is_Null) { m_PrinterGateway = (string)dataRow["PrinterGateway"]; }
                m_CreationTime_Is_Null = dataRow.IsNull("CreationTime");
                if (!m_CreationTime_Is_Null) { m_CreationTime = (DateTime)dataRow["CreationTime"]; }
                m_LastModification_Is_Null = dataRow.IsNull("LastModification");
                if (!m_LastModification_Is_Null) { m_LastModification = (DateTime)dataRow["LastModification"]; }
            }
        }
    }
}
