using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;

namespace IpPbx.Web.Model
{
    // The bodies of the user service's list updates; each names the subscription that sent it so
    // the change is not pushed back to its sender.

    public class PutLineKeyListParameters : PutParameters
    {
        /// <summary>
        /// How many line keys the phone has in total; unset leaves the stored count.
        /// </summary>
        public int? TotalNumberOfLineKeys { get; set; }
        public List<LineKey> LineKeys { get; set; }
    }

    public class PutTabListParameters : PutParameters
    {
        public int TotalNumberOfTabs { get; set; }
        public List<TabInfo> TabInfos { get; set; }
    }

    public class PutRingingSoundListParameters : PutParameters
    {
        public int TotalNumberOfRingingSounds { get; set; }
        public List<RingingSoundInfo> RingingSoundInfos { get; set; }
    }

    public class PutHotKeyListParameters : PutParameters
    {
        public int HotKeyCount { get; set; }
        public List<HotKeyInfo> HotKeys { get; set; }
    }

    public class PutKeyValueListParameters : PutParameters
    {
        public List<KeyValuePairInfo> KeyValuePairs { get; set; }
    }

    public class PutCallbackOnBusyRequestsParameters : PutParameters
    {
        public List<CallbackOnBusyRequestWebDto> CallbackOnBusyRequests { get; set; }
    }

    /// <summary>
    /// The hot keys of a list with the number of hot keys the client shows.
    /// </summary>
    public class GetHotKeyListResult
    {
        public int HotKeyCount { get; set; }
        public List<HotKeyInfo> HotKeys { get; set; }
    }
}
