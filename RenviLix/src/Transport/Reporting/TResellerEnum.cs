/*
 * Copies the rows of the Reseller table of a DataSetReportLicensing into serializable
 * TResellerEntry objects. All data constructors lead to the row-array constructor, which wraps
 * each row, gathers the entries in the inherited objectList and copies them into ResellerEntries.
 * Apart from the ID, every column is a string, and each travels with an _Is_Null flag.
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
    /// Transfer list of the Reseller rows of a DataSetReportLicensing.
    /// </summary>
    [DataContract]
    public class TResellerEnum : TEnum
    {
        /// <summary>
        /// A snapshot from objectList made once at construction. It is null after the parameterless
        /// constructor.
        /// </summary>
        [DataMember] public TResellerEntry[] ResellerEntries;

        public TResellerEnum() : base() { }

        public TResellerEnum(DataSetReportLicensing dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row of the Reseller table in Rows order.
        /// </summary>
        public TResellerEnum(DataSetReportLicensing dataSet, bool forUpdate) : this(dataSet.Reseller.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TResellerEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TResellerEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Throws InvalidCastException for any row that is not a ResellerRow; a null array
                // fails at the foreach.
                objectList.Add(new TResellerEntry((DataSetReportLicensing.ResellerRow)row));
            }
            // Cast throws InvalidCastException if objectList holds anything other than a
            // TResellerEntry.
            ResellerEntries = objectList.Cast<TResellerEntry>().ToArray();
        }

        [DataContract]
        public class TResellerEntry
        {
            [DataMember] public Guid m_ResellerID;
            [DataMember] public bool m_ResellerID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_EMail;
            [DataMember] public bool m_EMail_Is_Null;
            [DataMember] public string m_Street;
            [DataMember] public bool m_Street_Is_Null;
            [DataMember] public string m_ZIP;
            [DataMember] public bool m_ZIP_Is_Null;
            [DataMember] public string m_City;
            [DataMember] public bool m_City_Is_Null;
            [DataMember] public string m_ProviderEMail;
            [DataMember] public bool m_ProviderEMail_Is_Null;

            public TResellerEntry() : base() { }

            public TResellerEntry(DataSetReportLicensing.ResellerRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// The flag is set first and the value is copied only when the flag is false. A null
            /// column keeps the prior value, which on a new entry is Guid.Empty for the ID and null
            /// for the strings. The strings are copied as they stand, without trimming or format
            /// checks, and a non-String column throws InvalidCastException.
            /// </summary>
            public virtual void Init(DataSetReportLicensing.ResellerRow dataRow)
            {
                m_ResellerID_Is_Null = dataRow.IsNull("ResellerID");
                if (!m_ResellerID_Is_Null) { m_ResellerID = (Guid)dataRow["ResellerID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_EMail_Is_Null = dataRow.IsNull("EMail");
                if (!m_EMail_Is_Null) { m_EMail = (string)dataRow["EMail"]; }
                m_Street_Is_Null = dataRow.IsNull("Street");
                if (!m_Street_Is_Null) { m_Street = (string)dataRow["Street"]; }
                m_ZIP_Is_Null = dataRow.IsNull("ZIP");
                if (!m_ZIP_Is_Null) { m_ZIP = (string)dataRow["ZIP"]; }
                m_City_Is_Null = dataRow.IsNull("City");
                if (!m_City_Is_Null) { m_City = (string)dataRow["City"]; }
                m_ProviderEMail_Is_Null = dataRow.IsNull("ProviderEMail");
                if (!m_ProviderEMail_Is_Null) { m_ProviderEMail = (string)dataRow["ProviderEMail"]; }
            }
        }
    }
}
