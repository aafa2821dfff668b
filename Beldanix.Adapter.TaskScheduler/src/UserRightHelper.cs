/*
 * Grants a named account right to an account through the LSA policy API using P/Invoke.
 * AddAccountRights resolves the account name to a SID buffer, opens the local policy, and adds one
 * right. Any lookup failure or nonzero NTSTATUS becomes a Win32Exception, which is logged and
 * returned as a failed Result. The SID buffer and the policy handle are released in finally
 * whether or not the grant succeeded.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using FluentResults;
using Serilog;

namespace Beldanix.Adapter.TaskScheduler
{
    internal class UserRightHelper
    {
        /// <summary>
        /// LSA calls return this NTSTATUS on success; any other value is mapped with
        /// LsaNtStatusToWinError.
        /// </summary>
        internal const int StatusSuccess = 0x0;

        public static Result AddAccountRights(string account, string privilegeName, ILogger logger)
        {
            var pPolicyHandle = IntPtr.Zero;
            var pSid = IntPtr.Zero;
            try
            {
                var sidSize = 0;
                var sidNameUse = 0;
                var stringBuilderDomainName = new StringBuilder();
                var domainNameSize = stringBuilderDomainName.Capacity;
                // Sizing call: with no SID buffer and zero sizes it fails, but it writes the SID
                // and domain-name sizes the real call needs. That is why its return value is
                // ignored.
                LookupAccountName(string.Empty, account, pSid, ref sidSize, stringBuilderDomainName, ref domainNameSize,
                    ref sidNameUse);

                // The second call reuses the sizes from the first. If it still fails, the last
                // Win32 error is thrown below.
                stringBuilderDomainName = new StringBuilder(domainNameSize);
                pSid = Marshal.AllocHGlobal(sidSize);

                if (!LookupAccountName(string.Empty, account, pSid, ref sidSize, stringBuilderDomainName, ref domainNameSize,
                    ref sidNameUse))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // A zero-filled string with no buffer as system name selects the local machine's
                // policy.
                var systemName = new LsaUnicodeString();

                // PolicyAll, 0x1FFF, is the union of every access bit listed in the enum.
                var desiredAccess = (int) (LsaAccessPolicy.PolicyAll);

                // Length must be the marshalled size of the struct. The other fields stay zero
                // because LsaOpenPolicy does not use them.
                var objectAttributes = new LsaObjectAttributes
                {
                    RootDirectory = IntPtr.Zero,
                    ObjectName = IntPtr.Zero,
                    Attributes = 0,
                    SecurityDescriptor = IntPtr.Zero,
                    SecurityQualityOfService = IntPtr.Zero,
                    Length = Marshal.SizeOf(typeof(LsaObjectAttributes))
                };

                var result = LsaOpenPolicy(ref systemName, ref objectAttributes, desiredAccess, out pPolicyHandle);
                if (result != StatusSuccess)
                {
                    // NTSTATUS values are not Win32 error codes, so they are mapped first to give
                    // Win32Exception a readable message.
                    throw new Win32Exception(LsaNtStatusToWinError(result));
                }

                // One right per call; the array and count match the native signature of
                // LsaAddAccountRights.
                var privileges = new LsaUnicodeString[1];
                privileges[0] = new LsaUnicodeString(privilegeName);

                result = LsaAddAccountRights(pPolicyHandle, pSid, privileges, privileges.Length);
                if (result != StatusSuccess)
                {
                    throw new Win32Exception(LsaNtStatusToWinError(result));
                }
                
                return Result.Ok();
            }
            catch (Win32Exception ex)
            {
                // Only Win32Exception is caught here. Other exceptions, for example from the
                // buffer allocation or the string conversion, propagate after finally has run.
                logger.Error(
                    "Grant user right {batchLogonRight} of scheduled task user {username} failed with: {errorMessage}",
                    privilegeName,
                    account,
                    ex.Message);

                return Result.Fail($"Grant user right {privilegeName} of scheduled task user {account} failed with: " +
                                   ex.Message);
            }
            finally
            {
                // Both resources start as IntPtr.Zero, so finally releases only what was actually
                // obtained, even if an earlier step threw.
                if (pSid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSid);
                }

                if (pPolicyHandle != IntPtr.Zero)
                {
                    LsaClose(pPolicyHandle);
                }
            }
        }

        /// <summary>
        /// Mirrors the native counted UTF-16 string. Field order must match the native layout, and
        /// both lengths are in bytes.
        /// </summary>
        private struct LsaUnicodeString
        {
            private readonly ushort Length;
            private readonly ushort MaximumLength;
            private readonly IntPtr Buffer;

            public LsaUnicodeString(string name)
            {
                Buffer = Marshal.StringToHGlobalUni(name);
                // Example: "SeBatchLogonRight" has 17 characters, so Length is 34 and
                // MaximumLength is 36; the two extra bytes hold the terminator. For names of 32767
                // characters or more, MaximumLength overflows ushort and Convert throws.
                Length = Convert.ToUInt16(name.Length * 2);
                MaximumLength = Convert.ToUInt16((name.Length + 1) * 2);
            }
        }

        private enum LsaAccessPolicy : long
        {
            PolicyViewLocalInformation = 0x00000001L,
            PolicyViewAuditInformation = 0x00000002L,
            PolicyGetPrivateInformation = 0x00000004L,
            PolicyTrustAdmin = 0x00000008L,
            PolicyCreateAccount = 0x00000010L,
            PolicyCreateSecret = 0x00000020L,
            PolicyCreatePrivilege = 0x00000040L,
            PolicySetDefaultQuotaLimits = 0x00000080L,
            PolicySetAuditRequirements = 0x00000100L,
            PolicyAuditLogAdmin = 0x00000200L,
            PolicyServerAdmin = 0x00000400L,
            PolicyLookupNames = 0x00000800L,
            PolicyNotification = 0x00001000L,
            PolicyAll = 0x00001FFFL,
        }

        /// <summary>
        /// Returns an NTSTATUS directly instead of setting the last Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = false)]
        private static extern uint LsaOpenPolicy(
            ref LsaUnicodeString SystemName,
            ref LsaObjectAttributes ObjectAttributes,
            int DesiredAccess,
            out IntPtr PolicyHandle
        );

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle, // LSA_HANDLE
            IntPtr AccountSid, // PSID
            LsaUnicodeString[] UserRights,
            int CountOfRights
        );

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why the second lookup failed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string systemName,
            string accountName,
            IntPtr sid,
            ref int sidSize,
            StringBuilder domainName,
            ref int domainNameSize,
            ref int sidNameUse
        );

        /// <summary>
        /// Sequential layout matching the native object-attributes structure passed to
        /// LsaOpenPolicy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LsaObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("advapi32")]
        private static extern long LsaClose(
            IntPtr ObjectHandle
        );

        [DllImport("advapi32")]
        private static extern IntPtr FreeSid(
            IntPtr sid
        );

        [DllImport("advapi32")]
        private static extern int LsaNtStatusToWinError(uint status);
    }
}
