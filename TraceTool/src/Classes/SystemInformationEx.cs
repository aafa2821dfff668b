/*
 * Reads the screen's colour depth through GDI. GetColorDepthInt takes a device context from a
 * Graphics built for the null window handle, asks GetDeviceCaps for bits per pixel, and releases
 * the context and the Graphics in finally. It returns -1 if no context was obtained.
 */
using System;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;

namespace TraceTool.Classes
{
    static class SystemInformationEx
    {
        /// <summary>
        /// Casts the number directly: 32 maps to ColorDepth.Depth32Bit, while -1 matches no named
        /// member.
        /// </summary>
        public static ColorDepth GetColorDepth()
        {
            return (ColorDepth)GetColorDepthInt();
        }

        public static int GetColorDepthInt()
        {
            IntPtr hDC = IntPtr.Zero;
            var unmanaged = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
            unmanaged.Assert();
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            try
            {
                hDC = g.GetHdc();
                if (hDC != IntPtr.Zero)
                {
                    return NativeApi.GetDeviceCapsApi(hDC, NativeApi.BITSPIXEL);
                }
            }
            finally
            {
                if (hDC != IntPtr.Zero)
                {
                    g.ReleaseHdc(hDC);
                }
                if (g != null)
                {
                    g.Dispose();
                }
            }

            return -1;
        }
    }
}
