using System;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Transport
{
    /// <summary>A reporting period of a client on the reporting server: its first day and the day after its last.</summary>
    [DataContract]
    public class TReportingPeriod
    {
        [DataMember] public DateTime m_PeriodStart;
        [DataMember] public DateTime m_PeriodEnd;

        public TReportingPeriod()
        {
        }

        public TReportingPeriod(DateTime periodStart, DateTime periodEnd)
        {
            m_PeriodStart = periodStart;
            m_PeriodEnd = periodEnd;
        }

        public TReportingPeriod(DataSetReportLicensing.ReportingPeriodsRow row) : this((DateTime)row["PeriodBegin"], (DateTime)row["PeriodEnd"])
        {
        }

        /// <summary>A period as the reporting server's client proxy received it.</summary>
        public TReportingPeriod(RenviLix.WSServerRegistration.TReportingPeriod period) : this(period.m_PeriodStart, period.m_PeriodEnd)
        {
        }
    }
}
