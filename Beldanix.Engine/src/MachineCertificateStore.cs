/*
 * Wraps the LocalMachine personal store for adding, removing and finding certificates by
 * thumbprint. Every operation goes through Do, which opens the store read-write, runs the given
 * action and disposes the store. Any exception is turned into a failed Result.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using FluentResults;

namespace Beldanix.Engine
{
    /// <summary>
    /// The personal store of the local machine, where the certificates bound to the services
    /// are kept.
    /// </summary>
    internal static class MachineCertificateStore
    {
        public static Result Add(X509Certificate2 certificate)
        {
            return Do(store => store.Add(certificate));
        }

        public static Result Remove(string thumbprint)
        {
            return Do(store =>
            {
                // Find with validOnly false also matches expired or untrusted certificates. Every
                // match is removed, and no match still gives Ok.
                foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                {
                    store.Remove(certificate);
                }
            });
        }

        public static X509Certificate2 Find(string thumbprint)
        {
            X509Certificate2 found = null;
            // The Result of Do is not passed on, so Find returns null both when no certificate
            // matches and when the store cannot be opened.
            Do(store =>
            {
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                found = certificates.Count > 0 ? certificates[0] : null;
            });
            return found;
        }

        private static Result Do(Action<X509Store> action)
        {
            try
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    // The store is opened ReadWrite even for Find, so every call needs write
                    // access to the machine store.
                    store.Open(OpenFlags.ReadWrite);
                    action(store);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("Could not access the certificate store of the local machine: " + ex.Message);
            }
        }
    }
}
