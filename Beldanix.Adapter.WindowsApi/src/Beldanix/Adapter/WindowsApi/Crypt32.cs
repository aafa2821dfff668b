/*
 * P/Invoke declarations for opening a Windows certificate store and sending it control codes
 * through crypt32.dll, with named constants for their arguments. Both imports set SetLastError, so
 * a failed call's Win32 error can be read with Marshal.GetLastWin32Error immediately afterwards.
 */
namespace Beldanix.Adapter.WindowsApi
{
    using System;
    using System.Runtime.InteropServices;

    public static class Crypt32
    {
        public const int CertStoreProvSystem = 10;

        public const uint CertStoreMaximumAllowedFlag = 4096;

        public const uint CertStoreOpenExisting = 16384;

        public const uint CertSystemStoreServices = 327680;

        public const uint CertStoreCtrlAutoResync = 4;

        [DllImport("crypt32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr provider, uint flags, string para);

        [DllImport("crypt32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertControlStore(IntPtr hCertStore, uint dwFlags, uint dwCtrlType, IntPtr pvCtrlPara);
    }
}
