/*
 * Builds a SecureString from a password argument, reading it from the console with masked echo
 * when the argument is "-". It also converts a SecureString back to a managed string through an
 * unmanaged buffer that is zeroed afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Beldanix.Utility
{
    public static class PasswordHelper
    {
        public static SecureString GetSecurePassword(string password)
        {
            var securePassword = new SecureString();
            // A null password yields an empty SecureString, not null.
            if (password == null) return securePassword;

            if (password == "-")
            {
                Console.Write("Enter password: ");
                ConsoleKeyInfo key;
                do
                {
                    key = Console.ReadKey(true);

                    // Backspace Should Not Work
                    if (key.Key < ConsoleKey.D0)
                    {
                        continue;
                    }

                    securePassword.AppendChar(key.KeyChar);
                    Console.Write("*");

                } while (key.Key != ConsoleKey.Enter);

                Console.Write(Environment.NewLine);

            }
            else
            {
                foreach (var t in password)
                {
                    securePassword.AppendChar(t);
                }
            }

            return securePassword;
        }

        public static string SecureStringToString(SecureString value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                // Wipes and frees the unmanaged copy even if the conversion throws, but the
                // returned managed string stays readable.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

    }
}
