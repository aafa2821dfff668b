// Stand-in for IpPbxPresMgrSubs.ISubscription, the COM subscription object of the native PBX
// server (IpPbxSrv): the server creates one per watcher and hands it to the presence manager's
// site subscription manager. SubscriptionRecorder plays the server's part: it records the
// states and the end of subscription the presence manager sends.
using System;
using System.Collections.Generic;
using System.Threading;

namespace IpPbxPresMgrSubs
{
    public interface ISubscription
    {
        /// <summary>The presence manager's id of this subscription, set when it subscribes.</summary>
        long RefID { get; set; }

        /// <summary>A new state of the watched user.</summary>
        void NotifyStatusValue(int iStatus);

        /// <summary>The presence manager ended the subscription for the given reason.</summary>
        void UnSubscribeByNotifierWithReason(int iReason);
    }

    /// <summary>Records every state and the end reason it receives, and lets a caller wait for them.</summary>
    public class SubscriptionRecorder : ISubscription
    {
        private readonly List<int> m_Values = new List<int>();
        private readonly SemaphoreSlim m_Received = new SemaphoreSlim(0);

        public long RefID { get; set; }

        /// <summary>The end reason, or null while the subscription lasts.</summary>
        public int? UnsubscribeReason { get; private set; }

        public int[] Values
        {
            get { lock (m_Values) { return m_Values.ToArray(); } }
        }

        public void NotifyStatusValue(int iStatus)
        {
            lock (m_Values)
            {
                m_Values.Add(iStatus);
            }
            m_Received.Release();
        }

        public void UnSubscribeByNotifierWithReason(int iReason)
        {
            UnsubscribeReason = iReason;
            m_Received.Release();
        }

        /// <summary>Waits until something arrives that was not waited for yet; false after the timeout.</summary>
        public bool WaitForNext(TimeSpan timeout)
        {
            return m_Received.Wait(timeout);
        }
    }
}
