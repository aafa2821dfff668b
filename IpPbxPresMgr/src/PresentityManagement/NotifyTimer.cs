using System;
using System.Collections.Generic;
using System.Threading;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.PresentityManagement
{
    /// <summary>
    /// A point in time (UTC) at which a presentity must compute its state again, for example when
    /// an away state, an appointment text or a publication expires, or an appointment begins.
    /// </summary>
    internal class NotifyTrigger
    {
        public NotifyTrigger(DateTime dDueTimeUtc, PresentitiyContext cContext)
        {
            DueTimeUtc = dDueTimeUtc;
            Context = cContext;
        }

        public DateTime DueTimeUtc { get; }

        public PresentitiyContext Context { get; }
    }

    /// <summary>
    /// The triggers of one site manager. A single timer waits for the earliest one; when it is
    /// due, the notify of its presentity is queued.
    /// </summary>
    internal class NotifyTimer
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_MANAGEMENT, typeof(NotifyTimer));
        private static readonly TimeSpan ms_MaxWait = TimeSpan.FromHours(1);
        private readonly int m_iSiteID;
        private readonly List<NotifyTrigger> m_Triggers = new List<NotifyTrigger>();
        private readonly Timer m_Timer;

        public NotifyTimer(int iSiteID)
        {
            m_iSiteID = iSiteID;
            m_Timer = new Timer(OnTimer);
        }

        public void AddTrigger(NotifyTrigger cTrigger)
        {
            lock (m_Triggers)
            {
                int index = m_Triggers.FindIndex(x => x.DueTimeUtc > cTrigger.DueTimeUtc);
                m_Triggers.Insert(index < 0 ? m_Triggers.Count : index, cTrigger);
                Schedule();
            }
        }

        public void Clear()
        {
            lock (m_Triggers)
            {
                m_Triggers.Clear();
                m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Schedule()
        {
            if (m_Triggers.Count == 0)
            {
                m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            TimeSpan wait = m_Triggers[0].DueTimeUtc - DateTime.UtcNow;
            m_Timer.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : (wait > ms_MaxWait ? ms_MaxWait : wait), Timeout.InfiniteTimeSpan);
        }

        private void OnTimer(object state)
        {
            List<NotifyTrigger> due = new List<NotifyTrigger>();
            lock (m_Triggers)
            {
                while (m_Triggers.Count > 0 && m_Triggers[0].DueTimeUtc <= DateTime.UtcNow)
                {
                    due.Add(m_Triggers[0]);
                    m_Triggers.RemoveAt(0);
                }
                Schedule();
            }
            foreach (NotifyTrigger trigger in due)
            {
                ClassTrace.TraceVerbose("OnTimer", "Trigger of {0} due (SiteId: {1})", trigger.Context.Name, m_iSiteID);
                trigger.Context.EnqueueNotify(false);
            }
        }
    }
}
