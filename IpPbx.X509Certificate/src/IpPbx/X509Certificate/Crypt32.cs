/*
 * Declares P/Invoke bindings to the Windows crypt32 certificate-store API, and the flag values
 * that LdapCertificateHelper passes to CertOpenStore to open a service's system store.
 */
using System;
using System.Runtime.InteropServices;

namespace IpPbx.X509Certificate
{
    public static class Crypt32
    {
        public const int CertStoreProvSystem = 10;
        public const uint CertStoreMaximumAllowedFlag = 0x00001000;
        public const uint CertStoreOpenExisting = 0x00004000;
        public const uint CertSystemStoreServices = 0x00050000;
        public const uint CertStoreCtrlAutoResync = 0x00000004;

        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error.
        /// CharSet.Auto marshals the store name as a UTF-16 string on Windows, which system
        /// provider 10 expects. A zero handle means the call failed.
        /// </summary>
        [DllImport("crypt32.dll",
            EntryPoint = "CertOpenStore",
            CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            int storeProvider,
            int encodingType,
            IntPtr provider,
            uint flags,
            string para);

        [DllImport("crypt32.dll",
            EntryPoint = "CertControlStore",
            CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertControlStore(
            IntPtr hCertStore,
            uint dwFlags,
            uint dwCtrlType,
            IntPtr pvCtrlPara);
    }
}
