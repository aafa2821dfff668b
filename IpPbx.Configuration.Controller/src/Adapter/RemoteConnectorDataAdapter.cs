/*
 * Keeps the single remote connector configuration, which is the row with the lowest Id, together
 * with its four endpoints and the certificates it refers to. Certificates are stored as
 * password-protected PFX rows in Certificates, keyed by thumbprint. A root certificate signs the
 * server certificate, the master client certificate and each user's client certificate;
 * thumbprints in the configuration and in Users point to these rows. Reading methods get the PFX
 * password by decrypting the configuration's key with a LocalMachine certificate, while the
 * creating methods take the password from the caller. Each public method uses its own context and
 * passes exceptions through HandleException.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using X509CertGenerator = VelbeNo.Certificate.X509CertGenerator;

namespace IpPbx.Configuration.Controller.Adapter
{
    using Certificate = IpPbx.Configuration.Controller.Model.Certificate;

    /// <summary>
    /// The remote connector configuration and its certificates: a root certificate that signs the
    /// server certificate, a master client certificate and one client certificate per user. All
    /// are kept as PFX in Certificates under the password the configuration holds encrypted.
    /// </summary>
    public class RemoteConnectorDataAdapter : Common.Controller
    {
        /// <summary>
        /// Exportable lets StoreCertificate export the generated private keys into PFX. The same
        /// flags are used when a PFX is loaded back, so loaded certificates keep an exportable,
        /// persisted key.
        /// </summary>
        private const X509KeyStorageFlags KeyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

        public RemoteConnectorDataAdapter()
        {
        }

        public RemoteConnectorDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #region Configuration

        /// <summary>
        /// The configuration, with its endpoints unless withEndpoints is false; null when the
        /// remote connector was never configured.
        /// </summary>
        public RemoteConnectorConfig GetRemoteConnectorConfig(bool withEndpoints = true)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // AsNoTracking returns a detached object, so callers such as
                    // GetRemoteConnectorConfigforTransport can blank fields on it without the
                    // change reaching the database.
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    if (config != null && withEndpoints)
                    {
                        // The main endpoints fall back to an empty EndPoint so callers can read
                        // them without null checks; the fallback endpoints stay null when they are
                        // not set.
                        config.AuthenticationEndpoint = LoadEndPoint(context, config.AuthenticationEndpointId) ?? new EndPoint();
                        config.AuthenticationFallbackEndpoint = LoadEndPoint(context, config.AuthenticationFallbackEndpointId);
                        config.ConnectorEndpoint = LoadEndPoint(context, config.ConnectorEndpointId) ?? new EndPoint();
                        config.ConnectorFallbackEndpoint = LoadEndPoint(context, config.ConnectorFallbackEndpointId);
                    }
                    return config;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The configuration as it is sent to other services: without the encrypted certificate
        /// password.
        /// </summary>
        public RemoteConnectorConfig GetRemoteConnectorConfigforTransport()
        {
            var config = GetRemoteConnectorConfig();
            if (config != null)
            {
                // Only this detached copy is cleared; the stored key and thumbprint are unchanged.
                config.SystemManagedCertificateSecurityKey = null;
                config.EncThumbprint = null;
            }
            return config;
        }

        /// <summary>
        /// Stores the configuration and its endpoints, creating the row on the first save; an
        /// endpoint without a host is removed. The key's thumbprint defaults to the encryption
        /// certificate's.
        /// </summary>
        public void SaveRemoteConnectorConfig(RemoteConnectorConfig config, X509Certificate2 encryptionCertificate)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The row is tracked here, unlike in the readers, so the assignments below are
                    // saved.
                    var stored = context.RemoteConnectorConfigs.OrderBy(x => x.Id).FirstOrDefault();
                    if (stored == null)
                    {
                        stored = new RemoteConnectorConfig();
                        context.RemoteConnectorConfigs.Add(stored);
                    }

                    // Only the fields listed here are copied; anything else on the incoming config
                    // is ignored.
                    stored.Enabled = config.Enabled;
                    stored.CertificateMode = config.CertificateMode;
                    stored.RootCertificateThumbprint = config.RootCertificateThumbprint;
                    stored.ServerCertificateThumbprint = config.ServerCertificateThumbprint;
                    stored.ClientCertificateThumbprint = config.ClientCertificateThumbprint;
                    stored.SystemManagedCertificateSecurity = config.SystemManagedCertificateSecurity;
                    stored.CreateClientCertificatesAutomatically = config.CreateClientCertificatesAutomatically;
                    stored.SystemManagedCertificateSecurityKey = config.SystemManagedCertificateSecurityKey;
                    // Without a key, no thumbprint is kept. With a key, an explicit EncThumbprint
                    // wins, then the encryption certificate's thumbprint, and the result is null
                    // if both are missing.
                    stored.EncThumbprint = config.SystemManagedCertificateSecurityKey == null
                        ? null
                        : config.EncThumbprint ?? encryptionCertificate?.Thumbprint;

                    // SaveEndPoint calls SaveChanges itself, so this first call also stores a
                    // newly added configuration row.
                    stored.AuthenticationEndpointId = SaveEndPoint(context, stored.AuthenticationEndpointId, config.AuthenticationEndpoint);
                    stored.AuthenticationFallbackEndpointId = SaveEndPoint(context, stored.AuthenticationFallbackEndpointId, config.AuthenticationFallbackEndpoint);
                    stored.ConnectorEndpointId = SaveEndPoint(context, stored.ConnectorEndpointId, config.ConnectorEndpoint);
                    stored.ConnectorFallbackEndpointId = SaveEndPoint(context, stored.ConnectorFallbackEndpointId, config.ConnectorFallbackEndpoint);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        private static EndPoint LoadEndPoint(IpPbxContext context, int? id)
        {
            // A null id means there is no endpoint; the row is read detached, like the
            // configuration.
            return id.HasValue ? context.EndPoints.AsNoTracking().FirstOrDefault(x => x.EndPointId == id.Value) : null;
        }

        /// <summary>
        /// Writes an endpoint over the stored one and returns its id; null, and the stored row
        /// removed, when the endpoint has no host.
        /// </summary>
        private static int? SaveEndPoint(IpPbxContext context, int? storedId, EndPoint endPoint)
        {
            // The row is tracked, so the writes below update the existing endpoint instead of
            // adding a new one.
            var stored = storedId.HasValue ? context.EndPoints.FirstOrDefault(x => x.EndPointId == storedId.Value) : null;
            // A missing endpoint or an empty host clears the slot: the old row is removed and the
            // caller stores a null id.
            if (endPoint == null || string.IsNullOrEmpty(endPoint.Host))
            {
                if (stored != null)
                {
                    context.EndPoints.Remove(stored);
                }
                return null;
            }

            if (stored == null)
            {
                stored = context.EndPoints.Add(new EndPoint());
            }
            stored.Protocol = endPoint.Protocol;
            stored.Host = endPoint.Host;
            stored.Path = endPoint.Path;
            stored.Port = endPoint.Port;
            // Saving here gives a newly added row its database id before the id is returned and
            // stored on the configuration.
            context.SaveChanges();
            return stored.EndPointId;
        }

        public byte[] GetSystemManagedCertificateSecurityKey(out string thumbprint)
        {
            // Reads the configuration without endpoints; both outputs are null when there is no
            // configuration.
            var config = GetRemoteConnectorConfig(false);
            thumbprint = config?.EncThumbprint;
            return config?.SystemManagedCertificateSecurityKey;
        }

        /// <summary>
        /// The certificate password, decrypted with the LocalMachine\My certificate whose
        /// thumbprint the configuration holds; null when it cannot be read.
        /// </summary>
        private static string GetCertificatePassword(RemoteConnectorConfig config)
        {
            // Both the encrypted key and the thumbprint of the certificate that decrypts it are
            // needed.
            if (config?.SystemManagedCertificateSecurityKey == null || string.IsNullOrEmpty(config.EncThumbprint))
            {
                return null;
            }

            var certificate = AESEncryption.GetCertificateFromStoreByThumbprint(StoreName.My, StoreLocation.LocalMachine, config.EncThumbprint);
            // The store certificate must hold a private key to decrypt. Otherwise the result is
            // null, and every reader below that depends on it gets null.
            if (certificate == null || !certificate.HasPrivateKey)
            {
                return null;
            }
            // The decrypted bytes are read as UTF-16 text.
            return Encoding.Unicode.GetString(new AESEncryption(certificate).Decode(config.SystemManagedCertificateSecurityKey));
        }

        public string GetClientTumbprint()
        {
            return GetRemoteConnectorConfig(false)?.ClientCertificateThumbprint;
        }

        #endregion

        #region Root, server and master client certificate

        private static bool CertificateExists(IpPbxContext context, string thumbprint)
        {
            // An empty thumbprint gives false without a database query.
            return !string.IsNullOrEmpty(thumbprint) && context.Certificates.Any(x => x.CertificateThumbprint == thumbprint);
        }

        private bool IsCertificateAvailable(Func<RemoteConnectorConfig, string> thumbprint)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    // Also false when there is no configuration or the thumbprint points to no
                    // stored row.
                    return config != null && CertificateExists(context, thumbprint(config));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The three checks differ only in which thumbprint of the configuration they look up.
        /// </summary>
        public bool IsRootCertificateAvailable() => IsCertificateAvailable(x => x.RootCertificateThumbprint);

        public bool IsServerCertificateAvailable() => IsCertificateAvailable(x => x.ServerCertificateThumbprint);

        public bool IsClientCertificateAvailable() => IsCertificateAvailable(x => x.ClientCertificateThumbprint);

        private DateTime? GetExpirationDate(Func<RemoteConnectorConfig, string> thumbprint)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    // The date comes from the stored row's ExpirationDate, which is set from
                    // NotAfter when the certificate is stored, so no password is needed.
                    string value = config == null ? null : thumbprint(config);
                    return context.Certificates.Where(x => x.CertificateThumbprint == value).Select(x => x.ExpirationDate).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public DateTime? GetServerCertificateExpirationDate() => GetExpirationDate(x => x.ServerCertificateThumbprint);

        public DateTime? GetClientCertificateExpirationDate() => GetExpirationDate(x => x.ClientCertificateThumbprint);

        /// <summary>
        /// Removes the certificate the configuration names and clears its thumbprint there; false
        /// when there is no configuration.
        /// </summary>
        private bool DeleteCertificate(Func<RemoteConnectorConfig, string> thumbprint, Action<RemoteConnectorConfig> clear)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The row is tracked so that the thumbprint cleared by clear is saved.
                    var config = context.RemoteConnectorConfigs.OrderBy(x => x.Id).FirstOrDefault();
                    if (config == null)
                    {
                        return false;
                    }
                    string value = thumbprint(config);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Only the named certificate is removed. Deleting the root leaves the
                        // server and client certificates it signed in place.
                        context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == value));
                    }
                    // The thumbprint is cleared even when it was already empty, so the call still
                    // saves and returns true.
                    clear(config);
                    context.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool DeleteRootCertificate() => DeleteCertificate(x => x.RootCertificateThumbprint, x => x.RootCertificateThumbprint = null);

        public bool DeleteServerCertificate() => DeleteCertificate(x => x.ServerCertificateThumbprint, x => x.ServerCertificateThumbprint = null);

        public bool DeleteClientCertificate() => DeleteCertificate(x => x.ClientCertificateThumbprint, x => x.ClientCertificateThumbprint = null);

        private static X509CertGenerator CreateGenerator(string commonName, TimeSpan validity)
        {
            var generator = new X509CertGenerator();
            // Only the common name and the localized organization are set; the other name parts
            // stay empty.
            generator.SetDistinguishedNames(commonName, string.Empty, string.Empty, string.Empty,
                SResourceManager.Localize(SStringResources.Certificate_Organization), string.Empty);
            generator.ValiditySpan = validity;
            return generator;
        }

        /// <summary>
        /// Stores a certificate in place of the one with the old thumbprint and returns the new
        /// thumbprint.
        /// </summary>
        private static string StoreCertificate(IpPbxContext context, X509Certificate2 certificate, string password, string oldThumbprint)
        {
            // The old row is only marked for removal here. The caller's SaveChanges stores the
            // removal and the addition together.
            if (!string.IsNullOrEmpty(oldThumbprint))
            {
                context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == oldThumbprint));
            }
            // Certificates created with KeyStorageFlags export with their private key.
            // ExpirationDate copies NotAfter for the expiration queries.
            context.Certificates.Add(new Certificate
            {
                CertificateThumbprint = certificate.Thumbprint,
                CertificateData = certificate.Export(X509ContentType.Pfx, password),
                ExpirationDate = certificate.NotAfter
            });
            return certificate.Thumbprint;
        }

        private static X509Certificate2 LoadCertificate(IpPbxContext context, string thumbprint, string password)
        {
            // A null password, which is what GetCertificatePassword returns when the key cannot be
            // read, yields null without a database query. An empty password is still tried.
            if (string.IsNullOrEmpty(thumbprint) || password == null)
            {
                return null;
            }
            var data = context.Certificates.Where(x => x.CertificateThumbprint == thumbprint).Select(x => x.CertificateData).FirstOrDefault();
            // With a wrong password the X509Certificate2 constructor throws, and the exception
            // reaches HandleException in the calling method.
            return data == null ? null : new X509Certificate2(data, password, KeyStorageFlags);
        }

        /// <summary>
        /// Creates the selected certificates under the given password; a new root always brings a
        /// new server and master client certificate, since those are signed by it. Null when there
        /// is no configuration or, without a new root, the stored root cannot be read.
        /// </summary>
        public CertificateChangeInfo CreateNewCertificates(string password, bool rootCertificate, bool serverCertificate, bool clientCertificate,
            TimeSpan serverValidityPeriod, TimeSpan clientValidityPeriod)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.OrderBy(x => x.Id).FirstOrDefault();
                    // A null password returns before anything is changed.
                    if (config == null || password == null)
                    {
                        return null;
                    }

                    // The old thumbprints are recorded before anything is replaced; missing ones
                    // become empty strings, as do the new ones below.
                    var change = new CertificateChangeInfo
                    {
                        OldRootThumbprint = config.RootCertificateThumbprint ?? string.Empty,
                        OldServerThumbprint = config.ServerCertificateThumbprint ?? string.Empty,
                        OldClientThumbprint = config.ClientCertificateThumbprint ?? string.Empty
                    };

                    X509Certificate2 root;
                    if (rootCertificate)
                    {
                        // The root takes the server validity period.
                        root = CreateGenerator(SResourceManager.Localize(SStringResources.Certificate_Common_1), serverValidityPeriod).CreateRootCert(KeyStorageFlags);
                        config.RootCertificateThumbprint = StoreCertificate(context, root, password, config.RootCertificateThumbprint);
                        // Both flags are forced because the old server and client certificates
                        // were signed by the replaced root. Example: root false, server true,
                        // client false replaces only the server certificate; root true with both
                        // others false replaces all three.
                        serverCertificate = clientCertificate = true;
                    }
                    else
                    {
                        // Without a new root, the stored root is needed with its private key to
                        // sign, so it must open with the given password.
                        root = LoadCertificate(context, config.RootCertificateThumbprint, password);
                        if (root == null)
                        {
                            return null;
                        }
                    }

                    if (serverCertificate)
                    {
                        // The tick count appended to the common name gives each new server
                        // certificate a different subject.
                        var server = CreateGenerator($"{SResourceManager.Localize(SStringResources.Certificate_Server_1)}_{DateTime.Now.Ticks}", serverValidityPeriod)
                            .CreateServerCert(root, KeyStorageFlags);
                        config.ServerCertificateThumbprint = StoreCertificate(context, server, password, config.ServerCertificateThumbprint);
                    }

                    if (clientCertificate)
                    {
                        var client = CreateGenerator($"{SResourceManager.Localize(SStringResources.Certificate_User_1)}_{DateTime.Now.Ticks}", clientValidityPeriod)
                            .CreateClientCert(root, KeyStorageFlags);
                        config.ClientCertificateThumbprint = StoreCertificate(context, client, password, config.ClientCertificateThumbprint);
                    }

                    // One SaveChanges stores all replaced certificates and thumbprints. If
                    // generation fails before this point, the stored certificates stay as they
                    // were.
                    context.SaveChanges();

                    change.NewRootThumbprint = config.RootCertificateThumbprint ?? string.Empty;
                    change.NewServerThumbprint = config.ServerCertificateThumbprint ?? string.Empty;
                    change.NewClientThumbprint = config.ClientCertificateThumbprint ?? string.Empty;
                    // The root is returned with its private key, whether it was just created or
                    // loaded.
                    change.RootCertificate = root;
                    return change;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The public root certificate and the server certificate with its key, as PEM; false when
        /// either cannot be read.
        /// </summary>
        public bool GetRootAndServerCertificate(out string certificates)
        {
            certificates = null;
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    // The password comes from the configuration's encrypted key, not from the
                    // caller. A missing configuration leads to a null password and null
                    // certificates, so the method returns false.
                    string password = GetCertificatePassword(config);
                    var root = LoadCertificate(context, config?.RootCertificateThumbprint, password);
                    var server = LoadCertificate(context, config?.ServerCertificateThumbprint, password);
                    if (root == null || server == null)
                    {
                        return false;
                    }

                    // Rebuilding the root from RawData drops its private key, so only the server
                    // certificate's key is exported.
                    certificates = X509CertGenerator.ExportPem(new List<X509Certificate2> { new X509Certificate2(root.RawData) }, server);
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The master client certificate with its key, or null.
        /// </summary>
        public X509Certificate2 GetClientCertificate()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    // Uses the same password source as GetRootAndServerCertificate; returns null
                    // when any step along the way finds nothing.
                    return LoadCertificate(context, config?.ClientCertificateThumbprint, GetCertificatePassword(config));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region Client certificates of the users

        /// <summary>
        /// The user's client certificate with its key, or null.
        /// </summary>
        public X509Certificate2 GetClientCertificate(int userId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    // The thumbprint is null for an unknown user or a user without a certificate,
                    // and LoadCertificate turns that into null.
                    string thumbprint = context.Users.Where(x => x.UserID == userId).Select(x => x.CertificateThumbprint).FirstOrDefault();
                    return LoadCertificate(context, thumbprint, GetCertificatePassword(config));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Issues a new client certificate for the user, signed by the root, and replaces the old
        /// one; false when the root cannot be read or the user is unknown.
        /// </summary>
        public bool CreateUserClientCertificate(int userId, string userName, string password, TimeSpan validityPeriod,
            out string newThumbprint, out string oldThumbprint)
        {
            newThumbprint = oldThumbprint = null;
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var config = context.RemoteConnectorConfigs.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                    // Unlike the readers, this opens the root with the caller's password, which
                    // must match the one the root was stored under.
                    var root = LoadCertificate(context, config?.RootCertificateThumbprint, password);
                    if (user == null || root == null)
                    {
                        return false;
                    }

                    // The old thumbprint is returned to the caller while its row is replaced
                    // below.
                    oldThumbprint = user.CertificateThumbprint;
                    var certificate = CreateGenerator(userName, validityPeriod).CreateClientCert(root, KeyStorageFlags);
                    // The user row is tracked, so the new thumbprint is saved together with the
                    // certificate in one SaveChanges.
                    newThumbprint = user.CertificateThumbprint = StoreCertificate(context, certificate, password, oldThumbprint);
                    context.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes the client certificates of all users and returns those users.
        /// </summary>
        public List<User> RemoveAllClientUserCertificates()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Null and empty thumbprints both mean no certificate, the same rule
                    // GetUsersWithoutCertificate uses.
                    var users = context.Users.Where(x => x.CertificateThumbprint != null && x.CertificateThumbprint != string.Empty).ToList();
                    var thumbprints = users.Select(x => x.CertificateThumbprint).ToList();
                    context.Certificates.RemoveRange(context.Certificates.Where(x => thumbprints.Contains(x.CertificateThumbprint)));
                    // The returned users already have their thumbprint cleared. The master client
                    // certificate in the configuration is not touched.
                    users.ForEach(x => x.CertificateThumbprint = null);
                    context.SaveChanges();
                    return users;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The ids of the users that have no client certificate yet.
        /// </summary>
        public List<int> GetUsersWithoutCertificate()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Users.Where(x => x.CertificateThumbprint == null || x.CertificateThumbprint == string.Empty)
                        .Select(x => x.UserID).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The earliest expiration of the users' client certificates, with their number.
        /// </summary>
        public DateTime? GetNextUserClientExpirationDate(out int numberOfClients)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // This is an inner join, so users without a certificate, or whose thumbprint
                    // has no stored row, are left out.
                    var expirations = (from user in context.Users
                                       join certificate in context.Certificates on user.CertificateThumbprint equals certificate.CertificateThumbprint
                                       select certificate.ExpirationDate).ToList();
                    // The count is one per matched user and certificate pair.
                    numberOfClients = expirations.Count;
                    return expirations.Min();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The users whose client certificate expires before the given date.
        /// </summary>
        public List<User> GetRenewalClients(DateTime expiresBefore)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The comparison is strict, so a certificate expiring exactly at expiresBefore
                    // is not returned. The users come back detached.
                    return (from user in context.Users
                            join certificate in context.Certificates on user.CertificateThumbprint equals certificate.CertificateThumbprint
                            where certificate.ExpirationDate < expiresBefore
                            select user).AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion
    }
}
