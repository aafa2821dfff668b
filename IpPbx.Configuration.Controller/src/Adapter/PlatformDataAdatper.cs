/*
 * Reads and writes platform-wide settings and bookkeeping through Entity Framework contexts:
 * change log, vendor packages, schema version rows, Beldanix configuration and certificate info,
 * S3 settings and client, file usage figures, mail server and SMTP credentials, emergency numbers,
 * admin notes and typed global config items. Each public method creates its own context in a using
 * block, does its query or update, and disposes the context before returning, so no database state
 * is kept between calls. Any failure is passed to HandleException and the exception it returns is
 * thrown. Writers that take an Action<ChangeInfo> walk the change tracker before saving and report
 * each added or changed property, with secrets reported as masked text.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Entities;
using Export.Database.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.X509Certificate;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Extensions;
using SWConfigDataSharedLib.Tracing;
using FileEntryCategory = IpPbx.Configuration.Controller.Model.FileEntryCategory;
using FileListEntry = IpPbx.Configuration.Controller.Model.FileListEntry;
using File = System.IO.File;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Adapter for platform data
    /// </summary>
    public class PlatformDataAdatper : Common.Controller
    {
        #region ctor

        /// <summary>
        /// Creates an adapter
        /// </summary>
        public PlatformDataAdatper()
        { }
           

        /// <inheritdoc />
        public PlatformDataAdatper(string connectionString) : base(connectionString)
        {
            // The parameterless constructor leaves ConnectionString unset; this one assigns it in
            // addition to handing the same string to the base constructor.
            ConnectionString = connectionString;
        }

        #endregion

        #region Interface functions

        #region ChangeLogEntry

        /// <summary>
        /// Gets the change log entries. If page and pageSize are null, then the entire list of changes will be returned.
        /// </summary>
        /// <param name="start">Start date</param>
        /// <param name="end">End date</param>
        /// <param name="page">Page number (optional)</param>
        /// <param name="pageSize">Size of the page if page is defined (1 based)</param>
        /// <param name="totalCount">Total count</param>
        /// <returns>list of change log entries</returns>
        public List<ChangeLogEntry> GetChangeLog(DateTime start, DateTime end, int? page, int? pageSize, out int totalCount)
        {
            // Passing null as the user name makes the overload below skip its user filter, so all
            // users' entries within the date range are returned.
            return GetChangeLog(null, start, end, page, pageSize, out totalCount);
        }

        /// <summary>
        /// Gets the change log entries. If page and pageSize are null, then the entire list of changes will be returned.
        /// </summary>
        /// <param name="userName">User name optional filter</param>
        /// <param name="start">Start date</param>
        /// <param name="end">End date</param>
        /// <param name="page">Page number (optional)</param>
        /// <param name="pageSize">Size of the page if page is defined (1 based)</param>
        /// <param name="totalCount">Total count</param>
        /// <returns>list of change log entries</returns>
        public List<ChangeLogEntry> GetChangeLog(string userName, DateTime start, DateTime end, int? page, int? pageSize, out int totalCount)
        {
            // Every public method follows this pattern: exceptions from query building, execution
            // or saving are caught here and the exception that HandleException returns is thrown,
            // so callers get that exception, never the raw one.
            try
            {
                // The context is disposed when the block ends, so the returned entries are plain
                // objects that are no longer tracked and will not lazy-load anything later.
                using (var context = CreateScaleUnitContext())
                {
                    // The query stays an IQueryable while filters are added, so the user filter,
                    // date range, ordering and paging are sent to the database as one statement
                    // that runs only at Count or ToList.
                    IQueryable<ChangeLogEntry> changeLogEntries = context.ChangeLog;

                    // Null and empty user names both mean no user filter; a user name is compared
                    // for equality with the User column.
                    if (!string.IsNullOrEmpty(userName))
                    {
                        changeLogEntries = changeLogEntries.Where(x => x.User == userName);
                    }

                    // Both ends of the date range are inclusive. Ordering by descending
                    // ChangeLogId puts the newest entries first and gives Skip and Take a fixed
                    // order to page through.
                    changeLogEntries = changeLogEntries
                        .Where(x => x.Date >= start && x.Date <= end)
                        .OrderByDescending(x => x.ChangeLogId);

                    // Paging needs both values; if only one of page or pageSize is given, the
                    // whole filtered list is returned as if neither were set.
                    if (pageSize.HasValue && page.HasValue)
                    {
                        // totalCount is counted before Skip and Take, so it is the number of all
                        // matching entries, not of the page. Example: 45 matches, page 3, pageSize
                        // 20 skips 40, takes 20, returns 5 entries and totalCount 45.
                        totalCount = changeLogEntries.Count();
                        changeLogEntries = changeLogEntries
                            .Skip((page.Value - 1) * pageSize.Value)
                            .Take(pageSize.Value);

                        return changeLogEntries.ToList();
                    }
                    // Without paging the total is simply the size of the full list, so no second
                    // count query is run.
                    var result = changeLogEntries.ToList();
                    totalCount = result.Count;
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the change log entry by id. If not found, returns null.
        /// </summary>
        /// <param name="changeLogId">change log entry id</param>
        /// <returns>change log entry</returns>
        public ChangeLogEntry GetChangeLog(int changeLogId)
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // Returns null when no entry has the id.
                    return context.ChangeLog.FirstOrDefault(x => x.ChangeLogId == changeLogId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region VendorPackage

        /// <summary>
        /// Sets the vendor package. If it already exists, it's updated. The vendor package is identified by packageId / version pair.
        /// </summary>
        /// <param name="package">new or existing package to set</param>
        public void PutVendorPackage(VendorPackage package)
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // A package is keyed by the PackageId and Version pair: the same PackageId
                    // with another Version is a separate row, so publishing a new version adds a
                    // row instead of replacing the old one.
                    var ce = context.VendorPackages.FirstOrDefault(x => x.PackageId == package.PackageId && x.Version == package.Version);
                    if (ce == null)
                    {
                        // The caller's object itself is added and tracked by this short-lived
                        // context; after SaveChanges it carries whatever values the database
                        // generated.
                        context.VendorPackages.Add(package);
                    }
                    else
                    {
                        // On update only FileID, VendorName and State are copied onto the stored
                        // row; the key pair already matches and any other property of the argument
                        // is not written.
                        ce.FileID = package.FileID;
                        ce.VendorName = package.VendorName;
                        ce.State = package.State;
                    }

                    // One SaveChanges commits either the insert or the update.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// Delete the vendor package. The vendor package is identified by packageId / version pair.
        /// </summary>
        /// <param name="package">new or existing package to set</param>
        /// <returns>true if successful</returns>
        public bool DeleteVendorPackage(VendorPackage package)
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // Only PackageId and Version of the argument are used to find the row; its
                    // other properties play no part in the deletion.
                    var ce = context.VendorPackages.FirstOrDefault(x => x.PackageId == package.PackageId && x.Version == package.Version);
                    if (ce == null)
                    {
                        // No matching row is not an error: false is returned and nothing is saved.
                        return false;
                    }

                    context.VendorPackages.Remove(ce);
                    // True only when SaveChanges reports at least one affected row for the
                    // removal.
                    return (context.SaveChanges() > 0);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns a package with the given id or null, if it does not exist.
        /// </summary>
        /// <param name="packid">package id</param>
        /// <param name="version">package version</param>
        /// <returns>vendor package or null</returns>
        public VendorPackage GetVendorPackage(string packid, string version)
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // Both id and version must match exactly; null is returned when either differs
                    // from every stored row.
                    return context.VendorPackages.FirstOrDefault(x => x.PackageId == packid && x.Version == version);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets all install vendor packages that can be downloaded.
        /// </summary>
        /// <returns>collection of vendor packages</returns>
        public ICollection<VendorPackage> GetVendorPackages()
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // Every row of the table is materialised before the context is disposed; no
                    // filter is applied here.
                    return context.VendorPackages.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region SchemaVersion

        /// <summary>
        /// Sets the schema version to the given one. Write only function.
        /// </summary>
        /// <param name="version">new version or.</param>
        public void SetSchemaVersion(Version version)
        {
            try
            {
                using (var context = CreateScaleUnitContext())
                {
                    // The latest row is the one with the highest Version counter, not the newest
                    // DateTime; its DacPackVersion is what the new version is compared against.
                    var ce = context.SchemaVersions.OrderByDescending(x => x.Version).FirstOrDefault();
                    // An empty table or a latest row whose DacPackVersion does not parse as a
                    // Version both start over with a new row holding the counter 1000010, without
                    // looking at older rows.
                    if (ce == null || !Version.TryParse(ce.DacPackVersion, out var dbVersion))
                    {
                        context.SchemaVersions.Add(new SchemaVersion()
                        {
                            DacPackVersion = version.ToString(),
                            DateTime = DateTime.UtcNow,
                            Version = 1000010
                        });
                        context.SaveChanges();
                        return;
                    }

                    if (dbVersion.Equals(version))
                    {
                        // nothing to do, same version
                        return;
                    }

                    // Rows are never updated, only appended, so the table keeps a history.
                    // Example: latest row has counter 1000012 and DacPackVersion 1.0.0; setting
                    // 1.1.0 adds a row with counter 1000013 and the current UTC time.
                    context.SchemaVersions.Add(new SchemaVersion()
                    {
                        DacPackVersion = version.ToString(),
                        DateTime = DateTime.UtcNow,
                        Version = ce.Version + 1
                    });
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region BeldanixConfiguration

        /// <summary>
        /// Gets the beldanix configuration. Returs null if not found.
        /// </summary>
        /// <param name="name">The name of the BeldanixConfiguration block</param>
        /// <returns>the configuration or null, if it does not exist</returns>
        public BeldanixConfiguration GetBeldanixConfiguration(string name = "IpPbxServer")
        {
            try
            {
                // Beldanix configuration is read from the global-settings context, not from the
                // scale-unit context used for change log and packages.
                using (var context = CreateGlobalSettingsContext())
                {
                    // The row is matched by ConfigName; the default argument selects the
                    // IpPbxServer block and null is returned when no row has the name.
                    return context.BeldanixConfigurations.FirstOrDefault(x => x.ConfigName == name);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Creates or sets the beldanix configuration.
        /// </summary>
        /// <param name="configuration">Configuration. Use BeldanixConfiguration.DefaultName for the name if you don't know what you are doing.</param>
        /// <param name="onChange">Action that is called on parameter change. In some cases can be called multiple times (e.g. name and id on new db entry)</param>
        public void PutBeldanixConfiguration(BeldanixConfiguration configuration, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // An existing row found by ConfigName is updated in place; otherwise the
                    // caller's object itself is added, so all its properties, including the name,
                    // become the new row.
                    var ce = context.BeldanixConfigurations.FirstOrDefault(x => x.ConfigName == configuration.ConfigName);
                    if (ce == null)
                    {
                        context.BeldanixConfigurations.Add(configuration);
                    }
                    else
                    {
                        // On update only these five properties are copied; anything else on the
                        // argument is ignored, and properties that end up with their old value are
                        // not marked modified and so not reported below.
                        ce.ServerName = configuration.ServerName;
                        ce.TlsCertificateMode = configuration.TlsCertificateMode;
                        ce.ServerNameMode = configuration.ServerNameMode;
                        ce.PublicIpAddress = configuration.PublicIpAddress;
                        ce.LetsEncryptEmail = configuration.LetsEncryptEmail;
                    }

                    // Every property of an added entry and each changed property of a modified
                    // entry is reported. For a new row the
                    // old value is null, which is why the callback can see the name and id as
                    // well.
                    foreach (var Item in context.ChangeTracker.Entries<BeldanixConfiguration>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Added))
                    {
                        // PropertyNames lists every scalar property of the entity, so for an added
                        // row each property, key included, produces one callback.
                        foreach (var field in Item.CurrentValues.PropertyNames)
                        {
                            if (Item.State == EntityState.Modified && !Item.Property(field).IsModified)
                                continue;

                            // onChange is called directly, so it must not be null once any change
                            // is found. ItemId is always 0 and ItemName is the requested
                            // ConfigName, not a value read from the database.
                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.BeldanixConfigurationChange,
                                ItemId = 0,
                                ItemName = configuration.ConfigName,
                                ItemAttributeName = field,
                                ParentName = string.Empty,
                                NewValue = Item.CurrentValues[field]?.ToString(),
                                OldValue = Item.State == EntityState.Modified ? Item.OriginalValues[field]?.ToString() : null
                            });
                        }
                    }

                    // All callbacks have already run when this save happens; if the save fails,
                    // the reported changes are not in the database.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes beldanix configuration database entry. If it does not exist, it silently returns.
        /// </summary>
        /// <param name="name">The name of the BeldanixConfiguration block.</param>
        public void RemoveBeldanixConfiguration(string name = "IpPbxServer")
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Nothing to remove is not an error; the method returns without saving.
                    var ce = context.BeldanixConfigurations.FirstOrDefault(x => x.ConfigName == name);
                    if (ce == null)
                        return;

                    context.BeldanixConfigurations.Remove(ce);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion

        #region BeldanixCertificateInfos

        /// <summary>
        /// Gets the beldanix certificate info. Returs null if not found.
        /// </summary>
        /// <param name="name">The name of the BeldanixConfiguration block</param>
        /// <returns>the certificate info or null, if it does not exist</returns>
        public BeldanixCertificateInfo GetBeldanixCertificateInfo(string name = "IpPbxServer")
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Include loads the installation states in the same query, so ToInfo, called
                    // while the context is still open, sees them without extra loads.
                    var entry = context.BeldanixCertificateInfos
                        .Where(x => x.ConfigName == name)
                        .Include(x => x.BeldanixCertificateInstallationStates)
                        .FirstOrDefault();

                    // ToInfo turns the entity and its installation states into the info type; null
                    // when no row has the name.
                    return entry?.ToInfo();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Creates or sets the beldanix certificate info.
        /// </summary>
        /// <param name="configuration">Configuration. Use BeldanixConfiguration.DefaultName for the name if you don't know what you are doing.</param>
        /// <param name="onChange">Action that is called on parameter change. In some cases can be called multiple times (e.g. name and id on new db entry)</param>
        public void PutBeldanixCertificateInfo(BeldanixCertificateInfo configuration, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // The lookup is by ConfigName. A new row is built from the info with ToModel;
                    // an existing one is handed to ToModel(ce) so the info's values are written
                    // onto the tracked entity.
                    var ce = context.BeldanixCertificateInfos.FirstOrDefault(x => x.ConfigName == configuration.ConfigName);
                    if (ce == null)
                    {
                        context.BeldanixCertificateInfos.Add(configuration.ToModel());
                    }
                    else
                    {
                        // Writing onto the tracked entity, instead of attaching a new object, lets
                        // the change tracker mark only the properties whose values really change.
                        configuration.ToModel(ce);
                    }

                    // Only BeldanixCertificate entries are inspected. ToModel may also produce child
                    // entities, and those are not reported.
                    foreach (var Item in context.ChangeTracker.Entries<BeldanixCertificate>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Added))
                    {
                        foreach (var field in Item.CurrentValues.PropertyNames)
                        {
                            if (Item.State == EntityState.Modified && !Item.Property(field).IsModified)
                                continue;

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.BeldanixCertificateChange,
                                ItemId = 0,
                                ItemName = configuration.ConfigName,
                                ItemAttributeName = field,
                                ParentName = string.Empty,
                                NewValue = Item.CurrentValues[field]?.ToString(),
                                OldValue = Item.State == EntityState.Modified ? Item.OriginalValues[field]?.ToString() : null
                            });
                        }
                    }

                    // Callbacks run before this save, so a failing save leaves reported changes
                    // unsaved.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes beldanix certificate info database entry. If it does not exist, it silently returns.
        /// </summary>
        /// <param name="name">The name of the BeldanixConfiguration block.</param>
        public void RemoveBeldanixCertificateInfo(string name = "IpPbxServer")
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Matched by ConfigName only; a missing row means a silent return without
                    // saving.
                    var ce = context.BeldanixCertificateInfos.FirstOrDefault(x => x.ConfigName == name);
                    if (ce == null)
                        return;

                    context.BeldanixCertificateInfos.Remove(ce);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion
        #region S3Configuration

        /// <summary>
        /// Gets the single global-configuration with the S3 config and the credentials used to access S3.
        /// </summary>
        public S3ConfigurationInfo GetS3Configuration()
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // The context overload is shared with PutS3Configuration, which reads the
                    // result back through the same context after saving.
                    return GetS3Configuration(context);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Requires a GlobalConfig row and uses only the first one; without a row an
        /// SSystemException is thrown, which the public callers pass through HandleException. The
        /// secret key is never put into the result, and the connection status is always Unknown
        /// because no connection is tried here.
        /// </summary>
        private S3ConfigurationInfo GetS3Configuration(GlobalSettingsContext context)
        {
            var exitingConfig = context.GlobalConfigs.FirstOrDefault();
            if (exitingConfig == null)
                throw new SSystemException("No GlobalConfig");
            // AccessKey is the UserName of the credentials row the config points to; it is null
            // when no credential id is set or when the id matches no row.
            var result = new S3ConfigurationInfo()
            {
                AccessKey = exitingConfig.S3CredentialId.HasValue
                    ? context.CredentialsList.FirstOrDefault(x => x.Id == exitingConfig.S3CredentialId)?.UserName
                    : null,
                S3ConnectionStatus = S3ConnectionStatus.Unknown,
                ServiceUrl = exitingConfig.S3Url
            };

            return result;
        }

        /// <summary>
        /// Sets/Updates the S3 configuration and credentials
        /// </summary>
        /// <param name="certificate">certificate to encrypt the password</param>
        /// <param name="configuration">s3 configuration and credentials</param>
        /// <param name="protectWithMachineKey">true for real encryption against decryption on another machine. Useful just for testing though which is why it is an option.</param>
        /// <param name="onChange">change callback</param>
        /// <returns>returns sets credentials</returns>
        public S3ConfigurationInfo PutS3Configuration(X509Certificate2 certificate, S3Configuration configuration, bool protectWithMachineKey, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Without a GlobalConfig row nothing is written and an SSystemException is
                    // raised before any change.
                    var exitingConfig = context.GlobalConfigs.FirstOrDefault();
                    if (exitingConfig == null)
                        throw new SSystemException("No GlobalConfig");

                    Credentials credentials = null;
                    // When no credentials are supplied, the stored credentials row is left as it
                    // is and only the service URL is updated further down.
                    if (configuration.Credentials != null)
                    {
                        // The row the config already points to is reused; if there is none, a new
                        // one is added. DbSet.Add returns the same entity, so the following
                        // assignments land on it either way.
                        credentials = context.CredentialsList.FirstOrDefault(x => x.Id == exitingConfig.S3CredentialId)
                                       ?? context.CredentialsList.Add(new Credentials());


                        credentials.UserName = configuration.Credentials.AccessKey;
                        // The secret key is stored only in encrypted form, using the certificate
                        // and the machine-key flag; the plain key is not kept on the entity.
                        credentials.SetPassword(certificate, configuration.Credentials.SecretKey, protectWithMachineKey);
                    }
                    // The first save commits the credentials, so a newly added row has its Id
                    // before it is linked below. The callback fires only if this save wrote
                    // something, and masks both values.
                    if (context.SaveChanges() > 0)
                    {
                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Change,
                            ItemId = 0,
                            ItemName = "S3Configuration",
                            ItemAttributeName = "S3Credentials",
                            ParentName = string.Empty,
                            NewValue = "*****",
                            OldValue = "*****"
                        });
                    }

                    // The URL is written even when it is null or empty, which CreateAmazonS3Client
                    // then treats as S3 being unconfigured.
                    exitingConfig.S3Url = configuration.ServiceUrl;
                    // With no credentials supplied the old id is kept. Example: Credentials null
                    // and S3CredentialId 7 leaves 7; a fresh credentials row with Id 12 sets 12.
                    exitingConfig.S3CredentialId = credentials?.Id ?? exitingConfig.S3CredentialId;

                    // Reports each changed GlobalConfig property of a modified entry, not only the S3
                    // fields, with the old and new values as strings.
                    foreach (var cem in context.ChangeTracker.Entries<GlobalConfig>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Added))
                    {
                        foreach (var field in cem.CurrentValues.PropertyNames)
                        {
                            if (cem.State == EntityState.Modified && !cem.Property(field).IsModified)
                                continue;

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Change,
                                ItemId = 0,
                                ItemName = "S3Configuration",
                                ItemAttributeName = field,
                                ParentName = string.Empty,
                                NewValue = cem.CurrentValues[field]?.ToString(),
                                OldValue = cem.State == EntityState.Modified ? cem.OriginalValues[field]?.ToString() : null
                            });
                        }
                    }
                    // The second save commits the GlobalConfig changes reported just above.
                    context.SaveChanges();
                    
                    // The result is read back through the same context, so it shows the URL and
                    // access key just saved and carries no secret.
                    return GetS3Configuration(context);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deleted the S3 configuration and the S3 credentials
        /// </summary>
        /// <param name="onChange">change callback</param>
        public void DeleteS3Configuration(Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    var exitingConfig = context.GlobalConfigs.FirstOrDefault();
                    if (exitingConfig == null)
                        throw new SSystemException("No GlobalConfig");
                    // A config without a credential id is compared as -1 instead of null in the
                    // query.
                    var credentials = context.CredentialsList.FirstOrDefault(x => x.Id == (exitingConfig.S3CredentialId ?? -1));

                    // The credentials row is removed and saved first; the callback fires only if
                    // that save deleted something, reporting the secret as going from masked to
                    // empty.
                    if (credentials != null)
                    {
                        context.CredentialsList.Remove(credentials);
                    }
                    if (context.SaveChanges() > 0)
                    {
                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Change,
                            ItemId = 0,
                            ItemName = "S3Configuration",
                            ItemAttributeName = "S3Credentials",
                            ParentName = string.Empty,
                            NewValue = "",
                            OldValue = "*****"
                        });
                    }

                    // Both fields are cleared even when no credentials row existed; the loop below
                    // reports them only if they held values before, since unchanged properties are
                    // not marked modified.
                    exitingConfig.S3CredentialId = null;
                    exitingConfig.S3Url = null;

                    foreach (var cem in context.ChangeTracker.Entries<GlobalConfig>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Added))
                    {
                        foreach (var field in cem.CurrentValues.PropertyNames)
                        {
                            if (cem.State == EntityState.Modified && !cem.Property(field).IsModified)
                                continue;

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Change,
                                ItemId = 0,
                                ItemName = "S3Configuration",
                                ItemAttributeName = field,
                                ParentName = string.Empty,
                                NewValue = cem.CurrentValues[field]?.ToString(),
                                OldValue = cem.State == EntityState.Modified ? cem.OriginalValues[field]?.ToString() : null
                            });
                        }
                    }
                    // Second save commits the cleared GlobalConfig fields after their callbacks
                    // have run.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Creates an AmazonS3Client that is ready to use and bound to the current S3Configuration and credentials in the database.
        /// Can return null in case of failure. There is no check if the service url and the credentials are correct and can be used with the Amazon S3 client.
        /// This has to be checked with each S3 call and or the tag file method.
        /// Can also return null is certificate is not set.
        /// </summary>
        /// <returns>Amazon S3 Client or null</returns>
        public AmazonS3Client CreateAmazonS3Client(STraceInfo trace, X509Certificate2 certificate, bool isProtectWithMachineKey)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // The inner overload catches its own failures and returns null, so
                    // HandleException here only sees errors from creating or disposing the
                    // context.
                    return CreateAmazonS3Client(trace, context, certificate, isProtectWithMachineKey);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing for each missing piece, and traces the reason: a
        /// missing GlobalConfig row as an error, a missing URL or credentials as plain trace
        /// output. Only the first GlobalConfig row is used.
        /// </summary>
        internal AmazonS3Client CreateAmazonS3Client(STraceInfo trace, GlobalSettingsContext context, X509Certificate2 certificate, bool isProtectWithMachineKey)
        {
            try
            {
                var exitingConfig = context.GlobalConfigs.FirstOrDefault();
                if (exitingConfig == null)
                {
                    trace.TraceError(nameof(CreateAmazonS3Client), "No global config");
                    return null;
                }
                var serviceUrl = exitingConfig.S3Url;
                if (string.IsNullOrEmpty(serviceUrl))
                {
                    trace.Trace(nameof(CreateAmazonS3Client), "S3 Urls is missing");
                    return null;
                }

                // No row matching the configured credential id, including when no id is set, ends
                // with null; a client is never built from partial credentials.
                var credentials = context.CredentialsList.FirstOrDefault(x => x.Id == exitingConfig.S3CredentialId);
                if (credentials == null)
                {
                    trace.Trace(nameof(CreateAmazonS3Client), "S3 credentials are missing");
                    return null;
                }
                var accessKey = credentials.UserName;
                // The secret is decrypted with the certificate and machine-key flag passed in; a
                // decryption failure is caught below and also yields null.
                var secretKey = credentials.GetPassword(certificate, isProtectWithMachineKey);

                // ForcePathStyle makes the SDK put the bucket name into the URL path instead of
                // the host name, and DisableHostPrefixInjection stops it from prepending host
                // prefixes, so requests go to the configured ServiceURL host as given.
                var config = new AmazonS3Config()
                {
                    ServiceURL = exitingConfig.S3Url,
                    ForcePathStyle = true,
                    DisableHostPrefixInjection = true
                };

                return new AmazonS3Client(accessKey, secretKey, config);
            }
            catch (Exception ex)
            {
                // Only the exception message is traced; the caller sees nothing but a null client.
                trace.Trace(nameof(CreateAmazonS3Client), $"Exception: {ex.Message}");
                return null;
            }
        }

        #endregion


        /// <summary>
        /// Gets the number of files stored at the given data location
        /// </summary>
        public int GetNumberOfFiles(FileDataLocation location)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Counts with raw SQL instead of loading rows; the enum location becomes the
                    // @DataLocation parameter. COUNT always returns one row, so the result is 0,
                    // not missing, when no file matches.
                    return context.Database.SqlQuery<int>("select count(1) from dbo.Files where FileDataLocation = @DataLocation",
                        new SqlParameter("@DataLocation", location)).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets all file category data usage
        /// </summary>
        public List<FileCategoryDataUsage> GetFileUsage(string category = null)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Null or empty category returns the usage of all categories; otherwise only
                    // rows with an exactly equal category.
                    if (string.IsNullOrEmpty(category))
                        return context.FileCategoryDataUsages.ToList();

                    return context.FileCategoryDataUsages.Where(x => x.Category == category).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the ids of the files in the given categories that are not stored at the correct data location
        /// </summary>
        public List<Guid> GetFileIdsWithWrongDataLocation(List<string> categories, FileDataLocation correctFileDataLocation)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // categories.Contains becomes an SQL IN list, so the list must not be null; an
                    // empty list gives an empty result. Only FileId is selected, not whole
                    // entries.
                    return context.FileList.Where(x => categories.Contains(x.Category) && x.FileDataLocation != correctFileDataLocation).Select(x => x.FileId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets user file usage. if both parameters are null, then all usages are returned.
        /// </summary>
        public List<FileCategoryDataUserUsage> GetFileUserUsage(int? userId, string category)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Filters are combined with AND; a null userId or an empty category leaves
                    // that filter out, and with both absent every row is returned.
                    var q = context.FileCategoryDataUserUsages.AsQueryable();
                    if (userId.HasValue)
                        q = q.Where(x => x.UserId == userId);
                    if (!string.IsNullOrEmpty(category))
                        q = q.Where(x => x.Category == category);

                    return q.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Gets group file usage. if both parameters are null, then all usages are returned.
        /// </summary>
        public List<FileCategoryDataGroupUsage> GetFileGroupUsage(int? groupId, string category)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var q = context.FileCategoryDataGroupUsages.AsQueryable();
                    // Same rule as for user usage: a missing groupId or empty category drops that
                    // filter, and both filters together are ANDed.
                    if (groupId.HasValue)
                        q = q.Where(x => x.GroupId == groupId);
                    if (!string.IsNullOrEmpty(category))
                        q = q.Where(x => x.Category == category);

                    return q.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns all file ids for a category
        /// </summary>
        public List<FileListEntry> GetAllFileIdsByCategory(string category)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Despite the name, whole FileListEntry rows are returned, not just their ids.
                    return context.FileList.Where(x => x.Category == category).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns all user ids
        /// </summary>
        public HashSet<int> GetAllUserIds()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The ids are loaded into a HashSet so callers can check membership quickly;
                    // any duplicate ids would collapse to one entry.
                    return context.Users.Select(x => x.UserID).ToHashSet();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns all group ids
        /// </summary>
        public HashSet<int> GetAllGroupIds()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Same approach as for users: all group ids loaded once into a set for fast
                    // lookups.
                    return context.Groups.Select(x => x.GroupId).ToHashSet();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the voice message quotas
        /// </summary>
        public VoiceMessageQuotas GetVoiceMessageQuotasInMegaBytes()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Without a GlobalConfig row, both quotas default to 20 MB instead of failing.
                    if (!context.GlobalConfigs.Any())
                    {
                        return new VoiceMessageQuotas()
                        {
                            Group = 20,
                            User = 20
                        };
                    }
                    else
                    {

                        // The projection runs in SQL and takes the two quota columns of the first
                        // GlobalConfig row.
                        return context.GlobalConfigs.Select(x => new VoiceMessageQuotas()
                        {
                            User = x.VoiceMessageQuotaInMegaBytes,
                            Group = x.GroupVoiceMessageQuotaInMegaBytes
                        }).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the default initial password expiration to 0
        /// </summary>
        public void DisableDefaultInitialPasswordExpiration()
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Without a GlobalConfig row the call does nothing and does not throw.
                    var ce = context.GlobalConfigs.FirstOrDefault();
                    if (ce == null)
                        return;

                    // Only this one column changes; saving writes just that update.
                    ce.DefaultInitialPasswordExpiration = 0;
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets system informations for exchanging between multiple systems
        /// </summary>
        public SystemConfigurationInfo GetSystemConfigurationInfo()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Only the first OpenVPN configuration row is looked at; with none, the state
                    // reported is NotConfigured.
                    var openVpnConfiguration = context.OpenVpnConfiguration.FirstOrDefault();
                    var result = new SystemConfigurationInfo()
                    {
                        OpenVpnServerSetupState = openVpnConfiguration?.OpenVpnServerSetupState ?? OpenVpnServerSetupState.NotConfigured
                    };

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Imports emergency-numbers from pbxUser profile to database.
        /// This is just needed for updating from a pbxversion earlier than 3.3.1 where emergencynumbers where not stored in database.
        /// </summary>
        public bool ImportEmergencyNumbersFromNumberProfile()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Emergency numbers are taken only from the number profile whose ProfileId is
                    // PbxUser.
                    var profile = context.NumberProfiles.FirstOrDefault(x => x.ProfileId == "PbxUser");

                    // if there is no pbxUser profile -> nothing to update
                    if (profile == null)
                        return false;

                    // get emergency-numbers from profile
                    var emergencyNumbers = GetEmergencyNumbersFromProfile(profile);

                    // All stored numbers are loaded into memory, and both difference lists are
                    // computed in memory against the profile's list.
                    var existingNumbers = context.EmergencyNumbers.ToList();

                    // remove from database if they are not in the profile
                    var numbersToRemove = existingNumbers.Where(existing => !emergencyNumbers.Any(fromProfile => fromProfile.Number == existing.Number && fromProfile.CountryCode == existing.CountryCode)).ToList();

                    // add from profile if they are note stored in database
                    var numbersToAdd = emergencyNumbers.Where(fromProfile => !existingNumbers.Any(existing => fromProfile.Number == existing.Number && fromProfile.CountryCode == existing.CountryCode)).ToList();

                    // A number is identified by its Number and CountryCode pair. Example: database
                    // holds (111, A) and (222, A), profile holds (111, A) and (333, B): (222, A)
                    // is removed, (333, B) added and (111, A) left untouched.
                    context.EmergencyNumbers.RemoveRange(numbersToRemove);
                    context.EmergencyNumbers.AddRange(numbersToAdd);

                    // One SaveChanges commits removals and additions together; true is returned
                    // even when both lists were empty.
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
        /// returns all emergency numbers from pbxUser profile
        /// </summary>
        private static List<EmergencyNumber> GetEmergencyNumbersFromProfile(NumberProfile profile)
        {
            // LoadXml throws on malformed profile XML; the exception reaches the caller's catch
            // and goes through HandleException.
            var doc = new XmlDocument();
            doc.LoadXml(profile.Node);
            var emergencyNumbers = new List<EmergencyNumber>();

            // get emergency-numbers from profile 
            var outbounds = doc.GetElementsByTagName("sp:Outbound");

            // GetElementsByTagName matches the qualified name literally, so only elements written
            // with the sp prefix are found, at any depth.
            foreach (XmlNode outbound in outbounds)
            {
                // Only the direct children of each Outbound element are examined; nested
                // replacement items deeper down are not.
                for (var i = 0; i < outbound.ChildNodes.Count; i++)
                {
                    // select replacement items
                    var replaceItem = outbound.ChildNodes[i];
                    // The element name is compared case-insensitively with the current culture, so
                    // other child elements are skipped.
                    if (string.Compare(replaceItem?.Name, "sp:ReplacementItem", StringComparison.CurrentCultureIgnoreCase) != 0)
                        continue;

                    // select Items with IsEmergencyCall="yes"-property
                    if (replaceItem?.Attributes?["IsEmergencyCall"]?.Value is { } isEmergency
                        && !string.IsNullOrWhiteSpace(isEmergency)
                        && isEmergency.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Both attributes are read without a null check, so an emergency item
                        // lacking CountryCodeRestriction or ReplacementString throws and fails the
                        // whole import.
                        var countryCode = replaceItem.Attributes["CountryCodeRestriction"].Value;
                        var number = replaceItem.Attributes["ReplacementString"].Value;

                        // remove not-numeric symbols
                        number = new string((from c in number where char.IsDigit(c) select c).ToArray());

                        // The number was reduced to digits first, so items that differ only in
                        // formatting collapse. Example: +1 2-3 and 123 both give 123 and are added
                        // once per country code.
                        if (emergencyNumbers.Any(x => x.CountryCode == countryCode && x.Number == number))
                            continue;

                        emergencyNumbers.Add(new EmergencyNumber
                        {
                            CountryCode = countryCode,
                            Number = number
                        });
                    }
                }
            }

            return emergencyNumbers;
        }
        /// <summary>
        /// Gets a single file
        /// </summary>
        public FileListEntry GetFileListEntry(Guid fileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Null when no entry has the id.
                    return context.FileList.FirstOrDefault(x => x.FileId == fileId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Determines if a file exists, identified by name, category and user/group.
        /// </summary>
        /// <param name="userId">The userid</param>
        /// <param name="name">Name of File, without extension</param>
        /// <param name="category">Category</param>
        /// <returns>true, if file exists, else false</returns>
        public Boolean FileExists(int userId, String name, FileEntryCategory category)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The name must match exactly and the category is compared with the enum's
                    // name. Parentheses make the test: user id matches and the User scope bit is
                    // set, or the Group scope bit is set; an entry with the Group bit matches for
                    // any userId.
                    return context.FileList.Any(
                        x => x.Name == name
                             && (x.Category == category.ToString())
                             && ((x.UserId == userId && ((x.Scope & FileEntryScope.User) > FileEntryScope.None) || (x.Scope & FileEntryScope.Group) != FileEntryScope.None)));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        ///<summary>
        /// Gets the internal call access profile id
        /// </summary>
        /// <returns>the id</returns>
        public int GetInternalCallsAccessProfileId()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The profile must have exactly two items: one denying the called party + and
                    // one allowing the empty called party. With no such profile the result is 0,
                    // the default for int.
                    return context.CallingRightsProfiles.Where(x =>
                                x.ProfileItems.Count == 2
                                && x.ProfileItems.Count(i => i.Deny && i.CalledParty == "+") == 1
                                && x.ProfileItems.Count(i => !i.Deny && i.CalledParty == "") == 1)
                        .Select(x => x.ProfileID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Gets the default setting for server voice transcription
        /// </summary>
        public VoiceMessageServerDefaultSettings GetServerDefaultVoiceTranscriptionEnabled()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The stored number is cast to the DefaultVoiceTranscriptionEnabled enum; null
                    // is returned when no GlobalConfig row exists.
                    return context.GlobalConfigs
                        .Select(x => new VoiceMessageServerDefaultSettings
                        {
                            ServerDefaultVoiceTranscriptionEnabled = (DefaultVoiceTranscriptionEnabled)x.ServerDefaultVoiceTranscriptionEnabled
                        })
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Get the mail server properties
        /// </summary>
        public MailServer GetMailServer()
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Change detection is turned off because the context is only read and disposed
                    // right after.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    var mailServer = context.MailServers.FirstOrDefault();
                    if (mailServer?.SmtpCredentialsId != null)
                    {
                        // The credentials row is loaded and assigned to the navigation property by
                        // hand, so the returned object carries it after the context is gone.
                        mailServer.SmtpCredentials =
                            context.CredentialsList.FirstOrDefault(x => x.Id == mailServer.SmtpCredentialsId);
                    }

                    return mailServer;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Set the smtp server parameters
        /// </summary>
        public MailServer PutMailServer(MailServerConfiguration config, X509Certificate2 encryptionCertificate, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Without a MailServer row nothing is changed, no callback runs, and null is
                    // returned.
                    var mailServer = context.MailServers.FirstOrDefault();
                    if (mailServer == null)
                        return null;

                    if (mailServer?.SmtpCredentialsId != null)
                    {
                        mailServer.SmtpCredentials =
                            context.CredentialsList.FirstOrDefault(x => x.Id == mailServer.SmtpCredentialsId);
                    }

                    // The previous user name is captured before any change so the callbacks can
                    // report it as the old value.
                    var prevUser = mailServer.SmtpCredentials?.UserName;

                    // A non-empty user name keeps or creates the credentials row; the password is
                    // replaced only when NewSmtpPasswordSet is true, while the user name is always
                    // overwritten.
                    if (!string.IsNullOrEmpty(config.SmtpUserName))
                    {
                        if (mailServer.SmtpCredentials == null)
                            mailServer.SmtpCredentials = context.CredentialsList.Add(new Credentials()
                            {
                                UserName = config.SmtpUserName,
                                CredentialType = CredentialType.Unknown
                            });

                        // The password is encrypted with the certificate and the machine-key flag
                        // fixed to false.
                        if( config.NewSmtpPasswordSet)
                            mailServer.SmtpCredentials.SetPassword(encryptionCertificate, config.NewSmtpPassword, false);
                        mailServer.SmtpCredentials.UserName = config.SmtpUserName;

                        // This save commits the credentials, giving a newly added row its Id
                        // before it is copied to SmtpCredentialsId further down.
                        context.SaveChanges();

                        // The password callback is sent only when a new password was given and
                        // masks both values; the user callback follows in every case, even when
                        // the name did not change.
                        if (config.NewSmtpPasswordSet)
                        {
                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Change,
                                ItemId = mailServer.EntryId,
                                ItemName = "MailSettings",
                                ItemAttributeName = "SmtpCredentialsPwd",
                                ParentName = string.Empty,
                                NewValue = "*****",
                                OldValue = "*****"
                            });
                        }

                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Change,
                            ItemId = mailServer.EntryId,
                            ItemName = "MailSettings",
                            ItemAttributeName = "SmtpCredentialsUser",
                            ParentName = string.Empty,
                            NewValue = config.SmtpUserName,
                            OldValue = prevUser
                        });
                    }
                    else if (string.IsNullOrEmpty(config.SmtpUserName) && mailServer.SmtpCredentials != null)
                    {
                        // An empty user name with existing credentials deletes them: the foreign
                        // key is cleared first, then the row is removed and the navigation
                        // property emptied before saving.
                        mailServer.SmtpCredentialsId = null;
                        context.CredentialsList.Remove(mailServer.SmtpCredentials);
                        mailServer.SmtpCredentials = null;

                        context.SaveChanges();
                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Change,
                            ItemId = mailServer.EntryId,
                            ItemName = "MailSettings",
                            ItemAttributeName = "SmtpCredentialsPwd",
                            ParentName = string.Empty,
                            NewValue = "",
                            OldValue = "*****"
                        });
                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Change,
                            ItemId = mailServer.EntryId,
                            ItemName = "MailSettings",
                            ItemAttributeName = "SmtpCredentialsUser",
                            ParentName = string.Empty,
                            NewValue = "",
                            OldValue = prevUser
                        });
                    }

                    // The server settings are always overwritten from the configuration, whether
                    // or not credentials changed above.
                    mailServer.SmtpServer = config.SmtpServer;
                    mailServer.MailMode = config.MailMode;
                    mailServer.SmtpWithTls = config.SmtpWithTls;
                    mailServer.UseSmtpAuthentication = config.UseSmtpAuthentication;
                    mailServer.SmtpPort = config.SmtpPort;
                    mailServer.VoiceMailSenderAddress = config.SenderAddress;

                    // With no credentials the id is set to null, so the stored value is null
                    // whenever no SMTP user is configured.
                    mailServer.SmtpCredentialsId = mailServer.SmtpCredentials?.Id;

                    // Only properties of the MailServer entity are reported here; credential
                    // changes were already reported above with masked values. Only the changed
                    // properties of a modified entry are sent.
                    foreach (var Item in context.ChangeTracker.Entries<MailServer>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Added))
                    {
                        foreach (var field in Item.CurrentValues.PropertyNames)
                        {
                            if (Item.State == EntityState.Modified && !Item.Property(field).IsModified)
                                continue;

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Change,
                                ItemId = mailServer.EntryId,
                                ItemName = "MailSettings",
                                ItemAttributeName = field,
                                ParentName = string.Empty,
                                NewValue = Item.CurrentValues[field]?.ToString(),
                                OldValue = Item.State == EntityState.Modified ? Item.OriginalValues[field]?.ToString() : null
                            });
                        }
                    }

                    // Callbacks for server properties have already run when this save commits
                    // them; the tracked mailServer, now detached, is returned.
                    context.SaveChanges();
                    return mailServer;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

        }

        /// <summary>
        /// Executes the migration. Please check before that the new SMTP credentials have not been set.
        /// Does not require the certificate unless there are SMTP Credentials. 
        /// </summary>
        public bool MigrateSmtpCredentials(X509Certificate2 encryptionCertificate)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Migrates only once: a GlobalConfig row must exist, no new-style credentials
                    // may be linked, and both the old user and old password must be non-empty. In
                    // each other case false is returned and nothing is written.
                    var globalConfig = context.GlobalConfigs.FirstOrDefault();
                    if (globalConfig == null)
                        return false;

                    if (globalConfig.SmtpCredentialsId != null)
                        return false;

                    // check if old credentials exist
                    if (string.IsNullOrEmpty(globalConfig.SMTPUser))
                        return false;
                    if (globalConfig.SMTPPassword == null || globalConfig.SMTPPassword.Length == 0)
                        return false;

                    // The old password bytes are decrypted with SCrypt.DecryptDES and then stored
                    // again in a new credentials row, encrypted with the certificate.
                    var scrypt = new SWConfigDataSharedLib.Security.SCrypt();
                    var password = scrypt.DecryptDES(globalConfig.SMTPPassword);

                    // The new row keeps the old SMTP user name; the old SMTPUser and SMTPPassword
                    // columns are left in place.
                    var credentials = context.CredentialsList.Add(new Credentials()
                    {
                        CredentialType = CredentialType.Unknown,
                        UserName = globalConfig.SMTPUser,
                    });
                    credentials.SetPassword(encryptionCertificate, password, false);

                    // The first save gives the new credentials row its Id, which the second save
                    // then writes into the GlobalConfig link; true signals that migration took
                    // place.
                    context.SaveChanges();

                    globalConfig.SmtpCredentialsId = credentials.Id;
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
        /// Tests if the global config entry exists
        /// </summary>
        public bool GlobalConfigEntryExists()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // True when at least one GlobalConfig row exists, without loading any row.
                    return context.GlobalConfigs.Any();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the sender address of the emails sent by the system
        /// @since V4.1.13 with scstcommand
        /// </summary>
        public string GetMailSenderAddress()
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // Read only, so change detection is off; null when no MailServer row exists or
                    // its sender address is null.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    var mailServer = context.MailServers.FirstOrDefault();
                    return mailServer?.VoiceMailSenderAddress;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<GetAllowedInternalNumberListReturnModel> GetAllowedInternalNumberList(bool includeGroups)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var pIncludeGroups = new SqlParameter
                    {
                        ParameterName = "@IncludeGroups",
                        SqlDbType = System.Data.SqlDbType.Int,
                        Direction = System.Data.ParameterDirection.Input,
                        Value = (includeGroups ? 1 : 0),
                        Precision = 10,
                        Scale = 0
                    };

                    var pprocResult = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        SqlDbType = System.Data.SqlDbType.Int,
                        Direction = System.Data.ParameterDirection.Output
                    };

                    var result = context.Database.SqlQuery<GetAllowedInternalNumberListReturnModel>("EXEC @procResult = [dbo].[ixtenex_GetAllowedInternalNumberList] @IncludeGroups", pIncludeGroups, pprocResult).ToList();

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Merges the procedure's rows by public number: consecutive rows with the same
        /// PublicNumberID become one item whose Trunks list grows. Example: rows (5, T1), (5, T2),
        /// (6, T3) give two items, the first with Trunks T1, T2.
        /// </summary>
        public List<IxtenexCreateNumberMappingAdminViewReturnModel> CreateNumberMappingAdminView(out int procResult)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The capacity of 100 is only a starting size; the list grows as needed.
                    var result = new List<IxtenexCreateNumberMappingAdminViewReturnModel>(100);

                    var pprocResult = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        SqlDbType = System.Data.SqlDbType.Int,
                        Direction = System.Data.ParameterDirection.Output
                    };

                    var resultList = context.Database.SqlQuery<IxtenexCreateNumberMappingAdminViewReturnModel>("EXEC @procResult = [dbo].[ixtenex_CreateNumberMappingAdminView] ", pprocResult).ToList();
                    // An output parameter is only filled once the result reader is consumed, which
                    // is why it is read after ToList.
                    procResult = (int)(pprocResult.Value);

                    int lastPublicNumberId = 0;
                    IxtenexCreateNumberMappingAdminViewReturnModel Item = null;
                    foreach (var ce in resultList)
                    {
                        // Grouping depends on the procedure returning rows with equal
                        // PublicNumberID next to each other; a public number that appears again
                        // later starts a new item.
                        if (lastPublicNumberId != ce.PublicNumberID)
                        {
                            Item = ce;
                            result.Add(ce);
                            lastPublicNumberId = ce.PublicNumberID;
                        }
                        else
                        {
                            // The first row of each group is changed in place, so its Trunks ends
                            // up as a comma-separated list of all trunks of that group.
                            if (Item != null)
                                Item.Trunks += ", " + ce.Trunks;
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Voice message quotas in megabytes for single users and for groups.
        /// </summary>
        public class VoiceMessageQuotas
        {
            public int User { get; set; }
            public int Group { get; set; }
        }

        /// <summary>
        /// Row shape of the number mapping procedure; SqlQuery fills properties by matching column
        /// names, so renaming a property breaks the mapping.
        /// </summary>
        public class IxtenexCreateNumberMappingAdminViewReturnModel
        {
            public int PublicNumberID { get; set; }
            public string PublicNumber { get; set; }
            public string InternalNumber { get; set; }
            public int? UserID { get; set; }
            public int? GroupID { get; set; }
            public int InternalNumberID { get; set; }
            public string Trunks { get; set; }
            public string UserOrGroupName { get; set; }
        }

        /// <summary>
        /// Type codes passed as Int16 to the stored global config item procedure, telling it which
        /// typed value slot holds the data.
        /// </summary>
        public enum GlobalConfigDataType : Int16
        {
            INT = 0,
            STR = 1,
            BIN = 2,
            DEC = 3,
            LONG = 4,
            GUID = 5,
            TEXT = 6,
            DATETIME = 7
        }

        /// <summary>
        /// Reads the column with raw SQL from the first row returned; with an empty table the
        /// result is 0, the default byte.
        /// </summary>
        public byte GetDefaultPasswordPolicyEnabled()
        {
            try
            {
                using (var context = CreateContext())
                {
                    var result = context.Database.SqlQuery<byte>("Select DefaultPasswordPolicyEnabled from GlobalConfig", Array.Empty<object>()).ToList().FirstOrDefault();

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// AsNoTracking and disabled change detection keep this full read cheap; the returned
        /// objects are not tracked.
        /// </summary>
        public List<SignalRelation> GetAllSignalRelations()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.SignalRelations.AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns every admin note; change detection is off since nothing is written.
        /// </summary>
        public ICollection<AdminNote> GetAdminNotes()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.AdminNotes.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// An Id above 0 updates that note and returns null if it is missing; any other Id adds the
        /// passed note. The callback runs before saving and shortens the texts with Shorten(120);
        /// on update ItemName is the old text.
        /// </summary>
        public AdminNote AddOrUpdateAdminNote(AdminNote adminNote, Action<ChangeInfo> onChange)
        {
            try
            {
                using var context = CreateContext();
                AdminNote adminNoteToUpdate;
                if (adminNote.Id > 0)
                {
                    adminNoteToUpdate = context.AdminNotes.FirstOrDefault(x => x.Id == adminNote.Id);
                    if (adminNoteToUpdate == null)
                        return null;

                    onChange?.Invoke(new ChangeInfo
                    {
                        Type = KindOfChange.Change,
                        ItemName = adminNoteToUpdate?.Note,
                        ItemAttributeName = "Note",
                        OldValue = adminNoteToUpdate?.Note?.Shorten(120),
                        NewValue = adminNote.Note?.Shorten(120)
                    });

                    // Only modification time, author and text are updated; the modification time
                    // is set here to the current UTC time, not taken from the argument.
                    adminNoteToUpdate.LastModifiedAt = DateTimeOffset.UtcNow;
                    adminNoteToUpdate.LastModifiedBy = adminNote.LastModifiedBy;
                    adminNoteToUpdate.Note = adminNote.Note;

                }
                else
                {
                    // Add returns the same object, so for inserts the caller's note is what is
                    // returned after saving.
                    adminNoteToUpdate = context.AdminNotes.Add(adminNote);
                    onChange?.Invoke(new ChangeInfo
                    {
                        Type = KindOfChange.Create,
                        ItemName = adminNoteToUpdate?.Note,
                        ItemAttributeName = "Note",
                        NewValue = adminNote?.Note?.Shorten(120)
                    });
                }

                // The note is saved before trimming, so the count below includes it.
                context.SaveChanges();

                // Keeps at most 100 notes by deleting the one with the oldest CreatedAt, saving
                // after each deletion. Example: 101 notes after the save leads to exactly one
                // deletion.
                while (context.AdminNotes.Count() > 100)
                {
                    var firstAdminNote = context.AdminNotes.OrderBy(x => x.CreatedAt).FirstOrDefault();
                    if (firstAdminNote != null)
                    {
                        context.AdminNotes.Remove(firstAdminNote);
                        context.SaveChanges();
                    }
                }

                // The returned note belongs to a disposed context and is no longer tracked.
                return adminNoteToUpdate;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The callback and the deletion happen only when the note exists; the removed note is
        /// returned, or null when the id matched nothing.
        /// </summary>
        public AdminNote DeleteAdminNote(int id, Action<ChangeInfo> onChange)
        {
            try
            {
                using var context = CreateContext();
                var adminNoteToUpdate = context.AdminNotes.FirstOrDefault(x => x.Id == id);
                if (adminNoteToUpdate != null)
                {
                    onChange?.Invoke(new ChangeInfo
                    {
                        Type = KindOfChange.Delete,
                        ItemName = adminNoteToUpdate?.Note,
                        ItemAttributeName = "Note",
                        OldValue = adminNoteToUpdate?.Note?.Shorten(120)
                    });

                    context.AdminNotes.Remove(adminNoteToUpdate);
                    context.SaveChanges();
                }

                return adminNoteToUpdate;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Picks the type code and the one typed slot from the runtime type of Value, in the order
        /// checked below. Null or any type not listed, such as short or bool, raises
        /// SArgumentException, which is passed through HandleException.
        /// </summary>
        public void WriteGlobalConfigItemSP(string section, string subsection, string key, object Value)
        {
            try
            {
                using (var context = CreateContext())
                {
                    Int16 eDataType;
                    string valStr = null;
                    byte[] valBin = null;
                    int? valInt;
                    long? valLong;
                    decimal valDec;
                    Guid? ValGuid;
                    string valText = null;
                    DateTime? valDateTime;

                    // All nullable slots start as null and valDec as 0, so only the slot matching
                    // the type carries a value into the stored procedure.
                    valInt = default;
                    valLong = default;
                    valDec = default;
                    ValGuid = default;
                    valDateTime = default;

                    if (Value is Guid guidval)
                    {
                        eDataType = (short)GlobalConfigDataType.GUID;
                        ValGuid = guidval;
                    }
                    else if (Value is long longval)
                    {
                        eDataType = (short)GlobalConfigDataType.LONG;
                        valLong = longval;
                    }
                    else if (Value is int intval)
                    {
                        eDataType = (short)GlobalConfigDataType.INT;
                        valInt = intval;
                    }
                    else if (Value is string strval)
                    {
                        // Strings longer than 256 characters go into the TEXT slot, others into
                        // STR. Example: a 300-character string is stored as TEXT, a 256-character
                        // one as STR.
                        if (strval.Length > 256)
                        {
                            eDataType = (short)GlobalConfigDataType.TEXT;
                            valText = strval;
                        }
                        else
                        {
                            eDataType = (short)GlobalConfigDataType.STR;
                            valStr = strval;
                        }
                    }
                    else if (Value is decimal decval)
                    {
                        eDataType = (short)GlobalConfigDataType.DEC;
                        valDec = decval;
                    }
                    else if (Value is byte[] binval)
                    {
                        eDataType = (short)GlobalConfigDataType.BIN;
                        valBin = binval;
                    }
                    else if (Value is DateTime dtval)
                    {
                        eDataType = (short)GlobalConfigDataType.DATETIME;
                        valDateTime = dtval;
                    }
                    else throw new SArgumentException("Not supported datatype in GlobalConfigItems.");

                    // Every slot is always passed; the type code tells the procedure which one
                    // holds the value.
                    GlobalConfigItems.WriteGlobalConfigItemSP(context, section, subsection, key, eDataType, valStr, valBin, valInt, valLong, valDec, ValGuid, valText, valDateTime);

                    return;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Adds one login device type flag to the first GlobalConfig row without touching the
        /// others; without a row it does nothing.
        /// </summary>
        public void AddDefaultLoginDeviceType(DefaultLoginDeviceType loginDeviceType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var globalConfig = context.GlobalConfigs.FirstOrDefault();
                    if (globalConfig == null)
                        return;

                    // Saves only when the flag is not already set. Example: stored A, adding B
                    // gives A|B; adding A again saves nothing. HasFlag with a zero value is always
                    // true, so a zero flag never triggers a save.
                    if (!globalConfig.LoginDeviceType.HasFlag(loginDeviceType))
                    {
                        globalConfig.LoginDeviceType |= loginDeviceType;
                        context.SaveChanges();
                    }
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
