/*
 * Wraps gdi32's GetDeviceCaps for SystemInformationEx; BITSPIXEL is the index that requests a
 * device context's bits per pixel.
 */
using System;
using System.Runtime.InteropServices;

namespace TraceTool.Classes
{
    static class NativeApi
    {
        internal const int BITSPIXEL = 12;

        [DllImport("gdi32")]
        private static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

        internal static int GetDeviceCapsApi(IntPtr hDC, int index)
        {
            return GetDeviceCaps(hDC, index);
        }
    }
}
