/*
 * Presence publication kinds numbered 0 to 4; despite the hex notation they are sequential, not
 * bit flags.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
    [ComVisible(true)]
    public enum CdsRestApiPresencePublicationType
    {
        None = 0x0,
        LoggedIn = 0x1,
        Speaking = 0x2,
        Away = 0x3,
        DoNotDisturb = 0x4,
    }
    
}
