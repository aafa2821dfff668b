/*
 * Finds the root CA certificate behind a usable LDAPS server certificate in a Windows service's
 * personal store. It also removes certificates that carry the IpPbx description extension,
 * together with their roots. Retrieval opens the store through Crypt32, sorts candidates by
 * expiry, and takes the first that passes IsValidServerCertificate and whose chain yields a root.
 * Every step writes its reasoning into a shared StringBuilder, and each public method returns that
 * text as an explanation string instead of throwing. Chain building in GetRootCert uses the
 * machine stores and skips revocation checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VelbeNo.Certificate;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace IpPbx.X509Certificate
{
    public static class LdapCertificateHelper
    {
        /// <summary>
        /// IsAutoGeneratedCertificate compares this value case-insensitively with the description
        /// extension to decide which certificates DeleteAutoGeneratedCertificate removes.
        /// </summary>
        public static readonly string IpPbxCertDescription = "IpPbxAutoGenCert";

        /// <summary>
        /// Returns null on every failure. Explanation is assigned in the finally block, so it is
        /// set on each return path and after a caught exception.
        /// </summary>
        public static X509Certificate2 RetrieveLdapSecRootCertificate(string ldapServiceName, List<string> serverNames, out string explanation)
        {
            var explain = new StringBuilder();

            try
            {
                if (serverNames == null || serverNames.Count < 1)
                {
                    explain.AppendLine("serverNames is empty, can not select certificate");
                    return null;
                }

                // With CertSystemStoreServices the store name takes the form service\store; for
                // example "Svc" gives "Svc\MY", the service's personal store.
                var storeName = ldapServiceName + @"\MY";
                // CertStoreOpenExisting makes the call fail instead of creating a store that does
                // not exist.
                var hCertStore =
                    Crypt32.CertOpenStore(Crypt32.CertStoreProvSystem, 0, IntPtr.Zero, Crypt32.CertStoreOpenExisting | Crypt32.CertSystemStoreServices,
                        storeName);

                if (hCertStore == IntPtr.Zero)
                {
                    // The error code is only available because the import sets SetLastError.
                    explain.AppendLine(string.Format("Failed to open certificate store {0}: {1}", storeName, Marshal.GetLastWin32Error()));
                    return null;
                }

                var store = new X509Store(hCertStore);

                try
                {
                    var rootCert = store.Certificates.GetRootCertificateForPreferredServerCertificate(serverNames, out var recommendRenewCert, out var sb);
                    explain.AppendLine("Looking for existing LDAPS certificate: " + sb);
                    if (rootCert == null)
                    {
                        explain.AppendLine("Unable to find existing LDAPS certificate.");
                        return null;
                    }

                    explain.AppendLine($"Returning cert: {rootCert.FriendlyName} ({rootCert.Thumbprint})");
                    return rootCert;
                }
                finally
                {
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                explain.AppendLine($"Excepted: {ex}");
            }
            finally
            {
                explanation = explain.ToString();
            }

            // Reached only when an exception was caught above.
            return null;
        }

        /// <summary>
        /// Tries candidates with the latest expiry first, so when several pass, the one with the
        /// latest NotAfter wins. For example, valid certificates ending in 90 and 20 days yield the
        /// 90-day certificate's root and no renewal flag.
        /// </summary>
        public static X509Certificate2 GetRootCertificateForPreferredServerCertificate(this X509Certificate2Collection collection, List<string> serverNames,
            out bool isCertRenewalRecommended, out string explanation)
        {
            // This default stays when the collection is null or nothing was logged, as with an
            // empty collection.
            explanation = "Collection does not contain X.509 certificates";
            isCertRenewalRecommended = false;
            if (collection == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            X509Certificate2 rootCert = null;
            bool renewalRecommended = false;
            // The lambda writes renewalRecommended and rootCert for every certificate it
            // evaluates, and FirstOrDefault stops at the first match, so after the query both hold
            // the winner's values. TryGetRootFor builds the chain again to fetch the root.
            var serverCert = collection.OfType<X509Certificate2>()
                .OrderByDescending(cert => cert.NotAfter)
                .FirstOrDefault(cert => cert.IsValidServerCertificate(serverNames, out renewalRecommended, sb)
                                        && TryGetRootFor(cert, sb, out rootCert));

            if (serverCert != null)
            {
                // Copied only when a certificate was selected, so a rejected candidate's flag
                // never reaches the caller.
                isCertRenewalRecommended = renewalRecommended;
            }

            if (sb.Length > 0)
            {
                explanation = sb.ToString();
            }

            return serverCert != null ? rootCert : null;
        }

        public static void DeleteAutoGeneratedCertificate(this X509Store managedStore, out string explanation)
        {
            explanation = "Collection does not contain X.509 certificates";
            // A null store returns with the default explanation and touches nothing.
            if (managedStore?.Certificates == null)
            {
                return;
            }

            var sb = new StringBuilder();
            try
            {
                // Built up front so all candidates are chosen before the first Remove.
                var autoGeneratedCerts = managedStore.Certificates.OfType<X509Certificate2>()
                    .Where(cert => cert.IsAutoGeneratedCertificate(sb))
                    .ToList();

                // Keyed by thumbprint, so a root shared by several server certificates is removed
                // once.
                var rootCerts = new Dictionary<string, X509Certificate2>();
                foreach (var siteCert in autoGeneratedCerts)
                {
                    // The root is looked up while the server certificate is still in the store; a
                    // chain that fails to build leaves its root out of the removal list.
                    var rootCert = TryGetRootFor(siteCert, sb, out var root) ? root : null;
                    var rootCertThumbprint = rootCert?.Thumbprint;
                    if (!string.IsNullOrEmpty(rootCertThumbprint))
                    {
                        rootCerts[rootCertThumbprint] = rootCert;
                    }

                    sb.AppendLine("Removing server cert " + siteCert.SubjectName.Format(false));
                    try
                    {
                        managedStore.Remove(siteCert);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"  Excepted: {ex}");
                    }
                }

                // Roots are taken from the machine Root store regardless of which store held the
                // server certificates. Opening it for writing can throw, and the outer catch logs
                // that.
                var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                try
                {
                    rootStore.Open(OpenFlags.ReadWrite);
                    foreach (var rootCert in rootCerts.Values)
                    {
                        try
                        {
                            sb.AppendLine("Removing root cert " + rootCert.SubjectName.Format(false));
                            rootStore.Remove(rootCert);
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine($"  Excepted: {ex}");
                        }
                    }
                }
                finally
                {
                    rootStore.Close();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Excepted while deleting auto-generated certs: {ex}");
            }

            if (sb.Length > 0)
            {
                explanation = sb.ToString();
            }
        }

        /// <summary>
        /// Applies the checks in order and returns false at the first failure, with its reason in
        /// sb. The expiry warning is the one check that only sets a flag. Any exception is logged
        /// and yields false.
        /// </summary>
        private static bool IsValidServerCertificate(this X509Certificate2 cert, List<string> serverNames, out bool isCertRenewalRecommended, StringBuilder sb)
        {
            isCertRenewalRecommended = false;
            try
            {
                if (cert == null)
                {
                    sb.AppendLine("Null certificate");
                    return false;
                }

                sb.AppendLine("Checking '" + cert.SubjectName.Format(false) + "'");

                var bouncyCertificate = new X509CertificateParser().ReadCertificate(cert.GetRawCertData());

                if (!bouncyCertificate.IsValidNow)
                {
                    sb.AppendLine("  Not valid now");
                    return false;
                }

                // Whole days remaining, rounded down, plus one. With 10.5 days left this gives 11,
                // which is under 30 and sets the flag; 29.5 days gives 30 and does not.
                var daysUntilExpiration = 1 + (int)(bouncyCertificate.NotAfter - DateTime.Now).TotalDays;
                if (daysUntilExpiration < 30)
                {
                    sb.AppendLine($"  The certificate will expire in less than {daysUntilExpiration} day(s), please consider getting a new one");
                    isCertRenewalRecommended = true;
                }

                // Uses the first CN, or an empty string if there is none, and needs an exact
                // case-sensitive match with a server name.
                var subjectCommonName = bouncyCertificate.SubjectDN.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? "";
                if (!serverNames.Contains(subjectCommonName))
                {
                    sb.AppendLine($"  Subject CommonName '{subjectCommonName}' does not match any of server names: {string.Join(",", serverNames)}");
                    return false;
                }

                // Only server names that parse as IP addresses take part, so a server list with no
                // IP address can never pass.
                var serverAddresses = serverNames.Where(sn => IPAddress.TryParse(sn, out var _)).ToList();
                var foundIpAddress = false;
                var certAltNames = bouncyCertificate.GetSubjectAlternativeNames();
                foreach (var altName in certAltNames)
                {
                    // Each alternative name is a [tag, value] pair, and tag 7 is the iPAddress
                    // form of GeneralName. The address is compared as text with the server names
                    // as given.
                    if (!int.TryParse(altName[0]?.ToString(), out var nameType) || nameType != 7)
                    {
                        sb.AppendLine("   Skipping a non-IP GeneralName: " + (altName.Count > 1 ? altName[1].ToString() : null));
                        continue;
                    }

                    var ipAddress = altName[1].ToString();
                    if (!serverAddresses.Contains(ipAddress))
                    {
                        sb.AppendLine("   Skipping IP " + ipAddress + " that is not in " + string.Join(",", serverAddresses));
                        continue;
                    }

                    sb.AppendLine("   Found IP " + ipAddress + " that matches " + string.Join(",", serverAddresses));
                    foundIpAddress = true;
                    break;
                }

                if (!foundIpAddress)
                {
                    sb.AppendLine("  No IP address from SubjectAlternativeNames matches server addresses");
                    return false;
                }

                var requiredKeyUsages = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment;
                if (!bouncyCertificate.CertificateHasKeyUsage(requiredKeyUsages))
                {
                    sb.AppendLine("  Does not have required KeyUsage(s)");
                    return false;
                }

                if (!bouncyCertificate.CertificateHasKeyPurposeId(KeyPurposeID.id_kp_serverAuth))
                {
                    sb.AppendLine("  Is not purposed to authenticate servers");
                    return false;
                }

                // A chain that does not build, or has no element beyond the leaf, rejects the
                // certificate.
                return cert.GetRootCert(sb) != null;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Excepted: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Reads the custom description extension under X509CertGenerator.CertificateDescriptionOid
        /// as a DirectoryString. A certificate without it gives a null description and counts as
        /// not generated.
        /// </summary>
        private static bool IsAutoGeneratedCertificate(this X509Certificate2 cert, StringBuilder sb)
        {
            try
            {
                if (cert == null)
                {
                    sb.AppendLine("Null certificate");
                    return false;
                }

                sb.AppendLine("Checking '" + cert.SubjectName.Format(false) + "'");
                var bouncyCertificate = new X509CertificateParser().ReadCertificate(cert.GetRawCertData());
                var extensionValue = bouncyCertificate.GetExtensionValue(X509CertGenerator.CertificateDescriptionOid);
                var certDescriptionAsn1 = extensionValue == null ? null : X509ExtensionUtilities.FromExtensionValue(extensionValue);
                var certDescription = certDescriptionAsn1 == null ? null : DirectoryString.GetInstance(certDescriptionAsn1)?.GetString();
                var isGeneratedByIpPbx = IpPbxCertDescription.Equals(certDescription, StringComparison.InvariantCultureIgnoreCase);
                sb.AppendLine($"  Generated by IpPbx: {isGeneratedByIpPbx} (Description='{certDescription}')");
                return isGeneratedByIpPbx;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Excepted: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Wraps GetRootCert for use inside LINQ predicates; explain may be null.
        /// </summary>
        private static bool TryGetRootFor(X509Certificate2 serverCert, StringBuilder explain, out X509Certificate2 rootCert)
        {
            rootCert = serverCert.GetRootCert(explain);
            if (rootCert == null)
            {
                explain?.AppendLine("Unable to find root certificate for the selected LDAPS certificate.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mask test: when the required bits are DigitalSignature, NonRepudiation and
        /// KeyEncipherment, a certificate that also allows DataEncipherment passes, and one lacking
        /// NonRepudiation fails.
        /// </summary>
        private static bool CertificateHasKeyUsage(this Org.BouncyCastle.X509.X509Certificate bouncyCertificate, int keyUsage)
        {
            var serverCertKeyUsage = KeyUsage.GetInstance(X509ExtensionUtilities.FromExtensionValue(bouncyCertificate.GetExtensionValue(X509Extensions.KeyUsage)));

            // There may be more than one key usages, but this is the minimum you will need in any case.
            return (serverCertKeyUsage.IntValue & keyUsage) == keyUsage;
        }

        /// <summary>
        /// Decodes the extended key usage extension and asks whether it lists the given purpose,
        /// which here is serverAuth.
        /// </summary>
        private static bool CertificateHasKeyPurposeId(this Org.BouncyCastle.X509.X509Certificate bouncyCertificate, KeyPurposeID keyPurposeId)
        {
            var extendedUsageInstance =
                ExtendedKeyUsage.GetInstance(X509ExtensionUtilities.FromExtensionValue(bouncyCertificate.GetExtensionValue(X509Extensions.ExtendedKeyUsage)));

            return extendedUsageInstance.HasKeyPurposeId(keyPurposeId);
        }

        /// <summary>
        /// Builds the chain with the machine context and no revocation checking, then returns its
        /// last element, the root. On failure it returns null and appends the reason to explain.
        /// </summary>
        private static X509Certificate2 GetRootCert(this X509Certificate2 leafCert, StringBuilder explain)
        {
            using (var chain = new X509Chain(true)
                   {
                       ChainPolicy =
                       {
                           RevocationMode = X509RevocationMode.NoCheck,
                       }
                   })
            {
                try
                {
                    if (!chain.Build(leafCert))
                    {
                        explain?.AppendLine("Failed to build certificate chain.");
                        foreach (var chainStatus in chain.ChainStatus)
                        {
                            explain?.AppendLine($"  Chain error: {chainStatus.Status} {chainStatus.StatusInformation}");
                        }

                        return null;
                    }

                    // A one-element chain holds only the leaf itself, as with a self-signed
                    // certificate, so there is no separate root to return.
                    if (chain.ChainElements.Count <= 1)
                    {
                        explain?.AppendLine("Too few elements in the certificate chain.");
                        return null;
                    }

                    // Chain elements run from the leaf to the root, so the last index is the root.
                    return chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                }
                catch (Exception ex)
                {
                    explain?.AppendLine(ex.ToString());
                }
            }

            return null;
        }
    }
}
