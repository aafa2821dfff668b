/*
 * Login device kinds, each a distinct power of two from 1 to 128, so values combine by bitwise OR.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
    [ComVisible(true)]
    public enum CdsRestApiLoginDeviceType
    {
        Default = 1,
        DesktopClient = 2,
        DesktopPhone = 4,
        PortablePhone = 8,
        SIP = 16,
        Port = 32,
        External = 64,
        MobileClient = 128,
    }
}
