/*
 * Presence states numbered 0 to 5, with LoggedOff as zero and thus the default.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
    [ComVisible(true)]
    public enum CdsRestApiPresenceStatus
    {
        LoggedOff = 0,
        LoggedOn = 1,
        Active = 2,
        NoStatus = 3,
        Away = 4,
        DoNotDisturb = 5,
    }
}
