/*
 * Derives a user's current and upcoming presence state from calendar appointments. The dictionary
 * constructor first collects ongoing entries marked Tentative or higher. It then keeps adding
 * entries that start inside the span of the latest-ending member, which builds a chain of
 * back-to-back appointments. A second chain is seeded by the earliest such entry starting after
 * that chain ends. From both chains it computes the ShowAs value and end time for now and for the
 * next period, exposed by the read-only properties; Equals compares these results and lists, and
 * Trace dumps the lists.
 */
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;

namespace IpPbxPresMgr.PresentityManagement
{
    class BusyInfoAppointmentList
    {
        #region Private fields
        /// <summary>
        /// Highest-ShowAs ongoing appointment at construction; stays null with the parameterless
        /// constructor or when nothing Tentative or higher is ongoing, and is read only by Equals.
        /// </summary>
        private TAppointment m_CurrentAppointment;
        private List<TAppointment> m_CurrentAppointments;
        private List<TAppointment> m_NextAppointments;
        /// <summary>
        /// Analysis results; a null end time means no end is known.
        /// </summary>
        private ShowAs m_currentBusyInfo;
        private ShowAs m_nextBusyInfo;

        private DateTimeOffset? m_currentBusyTill;
        private DateTimeOffset? m_nextBusyTill;
        #endregion

        #region Public properties
        public ShowAs CurrentBusyInfo
        {
            get { return m_currentBusyInfo; }
        }        
        
        public ShowAs NextBusyInfo
        {
            get { return m_nextBusyInfo; }
        }

        public DateTimeOffset? CurrentBusyTill
        {
            get { return m_currentBusyTill; }
        }

        public DateTimeOffset? NextBusyTill
        {
            get { return m_nextBusyTill; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Unknown states with null end times and empty lists, unlike the dictionary constructor,
        /// which reports Free when nothing applies.
        /// </summary>
        public BusyInfoAppointmentList()
        {
            m_currentBusyInfo = ShowAs.Unknown;
            m_nextBusyInfo = ShowAs.Unknown;
            m_CurrentAppointments = new List<TAppointment>();
            m_NextAppointments = new List<TAppointment>();
        }

        /// <summary>
        /// Analyzes set of appointments and determines current and next busy information.
        /// </summary>
        /// <param name="appointments">Set of appointments.</param>
        public BusyInfoAppointmentList(Dictionary<int, TAppointment> appointments)
        {
            m_CurrentAppointments = new List<TAppointment>();
            m_NextAppointments = new List<TAppointment>();

            // The ShowAs filters and orderings rely on the enum's numeric order, so ">= Tentative"
            // keeps Tentative and every value above it.
            m_CurrentAppointment = appointments.Values
                .Where(x => x.IsOngoing() && x.ShowAs >= ShowAs.Tentative)
                .OrderByDescending(x => x.ShowAs)
                .FirstOrDefault();

            // Filter active appointments - ongoing busy, oof, and tentatives
            m_CurrentAppointments = appointments.Values
                .Where(x => x.IsOngoing() && x.ShowAs >= ShowAs.Tentative)
                .OrderByDescending(x => x.ShowAs)
                .ToList();

            // Working from current toward future (next StartTime and EndTime) find active appointment
            var now = m_CurrentAppointments.OrderByDescending(x => x.EndTime).FirstOrDefault();
            // With no ongoing entry both bounds fall back to the current time, so the window (now,
            // now] is empty and the loop below never runs.
            DateTimeOffset nextAfter = now?.EndTime ?? DateTimeOffset.Now;
            DateTimeOffset notBefore = now?.StartTime ?? DateTimeOffset.Now;
            var nextAppointments = appointments.Values
                .Where(x => x.StartTime <= nextAfter && x.StartTime > notBefore && x.ShowAs >= ShowAs.Tentative).ToList();

            // Each pass adds entries starting after the latest-ending member's start and no later
            // than its end, then recomputes the window. Example: A 9:00–10:00 ongoing, B
            // 9:45–11:00, C 10:30–12:00; B joins via (9:00, 10:00], C via (9:45, 11:00], and the
            // chain ends at 12:00. Later passes exclude Ids already present, so the loop stops
            // once nothing new starts in the window.
            while (nextAppointments.Count > 0)
            {
                m_CurrentAppointments.AddRange(nextAppointments);
                now = m_CurrentAppointments.OrderByDescending(x => x.EndTime).FirstOrDefault();
                nextAfter = now?.EndTime ?? DateTimeOffset.Now;
                notBefore = now?.StartTime ?? DateTimeOffset.Now;
                nextAppointments = appointments.Values
                    .Where(x =>
                        x.StartTime <= nextAfter &&
                        x.StartTime > notBefore &&
                        x.ShowAs >= ShowAs.Tentative &&
                        m_CurrentAppointments.All(ap => ap.Id != x.Id)).ToList();
            }

            // Working past current we search for next busy/availability

            m_NextAppointments = new List<TAppointment>();

            // Only entries starting strictly after the end of the current chain count, and the
            // earliest-starting one becomes the seed of the next period.
            var nextConnected = appointments.Values
                .Where(x =>
                    x.StartTime > nextAfter &&
                    x.ShowAs >= ShowAs.Tentative)
                .OrderBy(x => x.StartTime)
                .FirstOrDefault();

            // If there is no current chain, nextAfter still holds the current time, so this picks
            // the first future Tentative-or-higher appointment.
            if (nextConnected != null)
                m_NextAppointments.Add(nextConnected);

            // Hence past busy there may be availability (included free appointments)
            if (m_CurrentAppointments.Count == 0 && m_NextAppointments.Any())
            {
                // Fills the gap before the first upcoming appointment with a Free placeholder
                // starting at local midnight today, so the summary below reports Free until that
                // start.
                m_CurrentAppointments.Add(new TAppointment()
                {
                    StartTime = DateTime.Today,
                    EndTime = m_NextAppointments.First().StartTime,
                    ShowAs = ShowAs.Free
                });
            }

            // Grows the next chain like the current one, but adds only the earliest-starting
            // candidate per pass, using the window after the latest member start up to the latest
            // member end; it stops when no candidate remains.
            if (m_NextAppointments.Any())
            {
                nextAfter = m_NextAppointments.OrderByDescending(x => x.EndTime).FirstOrDefault()?.EndTime ?? default(DateTimeOffset);
                notBefore = m_NextAppointments.OrderByDescending(x => x.StartTime).FirstOrDefault()?.StartTime ?? default(DateTimeOffset);

                nextConnected = appointments.Values
                    .Where(x =>
                        x.StartTime <= nextAfter &&
                        x.StartTime > notBefore &&
                        x.ShowAs >= ShowAs.Tentative)
                    .OrderBy(x => x.StartTime)
                    .FirstOrDefault();

                while (nextConnected != null && m_NextAppointments.All(x => x.Id != nextConnected.Id))
                {
                    m_NextAppointments.Add(nextConnected);

                    nextAfter = m_NextAppointments.OrderByDescending(x => x.EndTime).FirstOrDefault()?.EndTime ?? default(DateTimeOffset);
                    notBefore = m_NextAppointments.OrderByDescending(x => x.StartTime).FirstOrDefault()?.StartTime ?? default(DateTimeOffset);

                    nextConnected = appointments.Values
                        .Where(x =>
                            x.StartTime <= nextAfter &&
                            x.StartTime > notBefore &&
                            x.ShowAs >= ShowAs.Tentative)
                        .OrderBy(x => x.StartTime)
                        .FirstOrDefault();
                }
            }

            // Current state is the highest ShowAs among chain members still ongoing. The end time
            // is the latest end anywhere in the chain, so overlapping follow-ups extend it.
            if (m_CurrentAppointments.Any())
            {
                m_currentBusyInfo = m_CurrentAppointments
                    .Where(x => x.IsOngoing())
                    .OrderByDescending(x => x.ShowAs)
                    .Select(x => x.ShowAs)
                    .FirstOrDefault();

                m_currentBusyTill = m_CurrentAppointments
                            .OrderByDescending(x => x.EndTime)
                            .Select(x => x.EndTime)
                            .FirstOrDefault();

                if (m_NextAppointments.Any())
                {
                    // Free now: the next period reports its highest ShowAs and lasts until its
                    // latest end. Busy now: the next state is Free and the stored time is when the
                    // next chain starts.
                    if (m_currentBusyInfo == ShowAs.Free)
                    {
                        m_nextBusyInfo = m_NextAppointments
                            .Where(x => !x.IsOngoing())
                            .OrderByDescending(x => x.ShowAs)
                            .Select(x => x.ShowAs)
                            .FirstOrDefault();
                        m_nextBusyTill = m_NextAppointments.Where(x => !x.IsOngoing()).OrderByDescending(x => x.EndTime).Select(x => x.EndTime).FirstOrDefault();
                    }
                    else
                    {
                        m_nextBusyInfo = ShowAs.Free;
                        m_nextBusyTill = m_NextAppointments.Where(x => !x.IsOngoing()).OrderBy(x => x.StartTime).Select(x => x.StartTime).FirstOrDefault();
                    }
                }
                else
                {
                    // Nothing follows the current chain, so the user is free afterwards with no
                    // known end.
                    m_nextBusyInfo = ShowAs.Free;
                    m_nextBusyTill = null;
                }
            }
            else
            {
                // Reached only when nothing is ongoing and nothing is upcoming, since otherwise
                // the Free placeholder was added above.
                m_currentBusyInfo = ShowAs.Free;
                m_currentBusyTill = null;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Compares the highest current appointment, both states and end times, and then both lists
        /// element by element. The same appointments in a different order therefore compare
        /// unequal.
        /// </summary>
        public bool Equals(BusyInfoAppointmentList other)
        {
            if (other == null) return false;

            if (m_CurrentAppointment == null && other.m_CurrentAppointment != null) return false;

            if (m_CurrentAppointment != null && !m_CurrentAppointment.Equals(other.m_CurrentAppointment))
                return false;

            if (m_currentBusyInfo != other.m_currentBusyInfo || m_nextBusyInfo != other.m_nextBusyInfo)
                return false;

            if (m_currentBusyTill != other.m_currentBusyTill || m_nextBusyTill != other.m_nextBusyTill)
                return false;

            if (m_CurrentAppointments.Count != other.m_CurrentAppointments.Count ||
                m_NextAppointments.Count != other.m_NextAppointments.Count)
                return false;

            for (int i = 0; i < m_CurrentAppointments.Count; i++)
                if (!m_CurrentAppointments[i].Equals(other.m_CurrentAppointments[i]))
                    return false;

            for (int i = 0; i < m_NextAppointments.Count; i++)
                if (!m_NextAppointments[i].Equals(other.m_NextAppointments[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Writes nothing unless the trace switch level is exactly Verbose. Each non-empty list is
        /// emitted as one block, after a header naming the user, with one ToString line per
        /// appointment.
        /// </summary>
        public void Trace(STraceInfo trace, string methodName, string user, int userId)
        {
            if (trace.TraceSwitch.Level != System.Diagnostics.TraceLevel.Verbose)
                return;

            if (m_CurrentAppointments.Any())
            {
                trace.TraceVerbose(methodName, $"User {user}({userId}) is in busy active appointments:");

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var appo in m_CurrentAppointments)
                    sb.AppendLine((appo.ToString()));
                STrace.WriteBlock(trace, System.Diagnostics.TraceLevel.Verbose, sb.ToString());
            }

            if (m_NextAppointments.Any())
            {
                trace.TraceVerbose(methodName, $"User {user}({userId}) has next appointments:");

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var appo in m_NextAppointments)
                    sb.AppendLine((appo.ToString()));
                STrace.WriteBlock(trace, System.Diagnostics.TraceLevel.Verbose, sb.ToString());
            }
        }
        #endregion
    }
}
