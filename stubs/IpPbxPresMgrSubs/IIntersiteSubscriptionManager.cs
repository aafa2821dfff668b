// Stand-in for IpPbxPresMgrSubs.IIntersiteSubscriptionManager, the COM object of the native PBX
// server (IpPbxSrv) that the server hands to the presence manager's Init. The presence manager
// writes its trace lines into the server's trace through it; IntersiteSubscriptionManagerRecorder
// plays the server's part and keeps those lines.
using System.Collections.Generic;

namespace IpPbxPresMgrSubs
{
    public interface IIntersiteSubscriptionManager
    {
        void TraceString(string sModule, string sText);
    }

    public class IntersiteSubscriptionManagerRecorder : IIntersiteSubscriptionManager
    {
        private readonly List<string> m_Lines = new List<string>();

        public string[] Lines
        {
            get { lock (m_Lines) { return m_Lines.ToArray(); } }
        }

        public void TraceString(string sModule, string sText)
        {
            lock (m_Lines)
            {
                m_Lines.Add(sModule + ": " + sText);
            }
        }
    }
}
