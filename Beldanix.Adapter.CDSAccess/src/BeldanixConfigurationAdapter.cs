/*
 * Adapts the Beldanix settings contract to the configuration store that an ILibManagerAccess
 * exposes. Every store-backed member follows the same pattern: it logs, then queues work with
 * Task.Run, and inside that work uses DoWithLibManager to reach the admin facade or the global
 * config enum. Store values are translated to contract models and back by the private mapping
 * helpers at the end. No state is kept between calls apart from the injected logger and access
 * object. Read-modify-write methods fetch the stored remote connector config, change some fields
 * and save the whole object again. Certificate generation then polls that config until new
 * thumbprints appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using IpPbx.Configuration.Model.Entities;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Utility;
using Serilog;
using SWConfigDataClientLib;
using SWConfigDataSharedLib.Security;
using CertificateInfo = Beldanix.Contracts.Models.CertificateInfo;
using CertificateMode = Beldanix.Contracts.Models.CertificateMode;
using InstallationState = Beldanix.Contracts.Models.InstallationState;
using BeldanixConfiguration = Beldanix.Contracts.Models.BeldanixConfiguration;
using ServernameMode = Beldanix.Contracts.Models.ServernameMode;

namespace Beldanix.Adapter.CDSAccess
{
    public class BeldanixConfigurationAdapter : IBeldanixConfiguration
    {
        /// <summary>
        /// Passed as the second argument to AddAdminUser for every user that
        /// AddFenveDorDnsAdminUser registers.
        /// </summary>
        private const string FenveDorDnsUser = "DNSOperator";
        /// <summary>
        /// Every store operation goes through this object's DoWithLibManager, and the Result the
        /// delegate builds comes back through it.
        /// </summary>
        private readonly ILibManagerAccess libManagerAccess;
        private readonly ILogger logger;

        public BeldanixConfigurationAdapter(ILogger logger, ILibManagerAccess libManagerAccess)
        {
            this.logger = logger;
            this.libManagerAccess = libManagerAccess;
        }

        /// <summary>
        /// The token passed to Task.Run only stops the work from starting if it is already
        /// cancelled. Once started, the store call runs to the end. Trust counts as established
        /// only when the global ServerType equals SWIXOnDns. Any other server type gives Ok(false),
        /// not a failure.
        /// </summary>
        public Task<Result<bool>> IsTrustEstablishedAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("IsTrustEstablishedAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                var isTrustEnabled = libManager.GetGlobalConfigItems().ServerType ==
                                     SWConfigDataClientLib.Proxies.GlobalConfig.ServerType.SWIXOnDns;
                logger.Verbose("IsTrustEstablishedAsync: {isTrustEnabled}", isTrustEnabled);
                return Result.Ok(isTrustEnabled);
            }), cancellationToken);
        }

        public Task<Result> AddFenveDorDnsAdminUser(string windowsUserIdentity, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("AddFenveDorDnsAdminUser {windowsUserIdentity}", windowsUserIdentity);
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // The value AddAdminUser returns is only logged. Unless something throws, the
                // method reports Ok whatever that value is.
                var result = libManager.GetAdminFacade().AddAdminUser(windowsUserIdentity, FenveDorDnsUser);
                logger.Verbose("Added Admin User with user id {userId}", result);
                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result<BeldanixConfiguration>> GetBeldanixConfigurationAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("GetBeldanixConfigurationAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // "IpPbxServer" is the same key that RemoveBeldanixConfigurationAsync uses, so
                // both methods act on one stored record.
                var cdsBeldanixConfig = libManager.GetAdminFacade().GetBeldanixConfiguration("IpPbxServer");
                // A missing record is not an error. Callers get Ok with empty strings and both
                // modes NotConfigured, so they never have to handle a null configuration.
                if (cdsBeldanixConfig == null)
                {
                    return Result.Ok(new BeldanixConfiguration
                    {
                        Servername = string.Empty,
                        PublicIpAddress = string.Empty,
                        LetsEncryptEmailAddress = string.Empty,
                        ServernameMode = ServernameMode.NotConfigured,
                        TlsCertificateMode = CertificateMode.NotConfigured
                    });
                }

                // Strings are copied as stored. The two enums go through the From* helpers, which
                // turn unknown store values into NotConfigured.
                return Result.Ok(new BeldanixConfiguration
                {
                    Servername = cdsBeldanixConfig.ServerName,
                    PublicIpAddress = cdsBeldanixConfig.PublicIpAddress,
                    LetsEncryptEmailAddress = cdsBeldanixConfig.LetsEncryptEmail,
                    ServernameMode = FromCdsServernameMode(cdsBeldanixConfig.ServerNameMode),
                    TlsCertificateMode = FromCdsCertificateMode(cdsBeldanixConfig.TlsCertificateMode)
                });
            }), cancellationToken);
        }
        
        public Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("RemoveBeldanixConfigurationAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // Uses the same "IpPbxServer" key as the getter. The method reports Ok unless the
                // call throws.
                libManager.GetAdminFacade().RemoveBeldanixConfiguration("IpPbxServer");
                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetServernameModeAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // ToCdsServernameMode sends NotConfigured (and any other value) as Dns. Example:
                // setting NotConfigured and then reading back gives Dns, not NotConfigured.
                libManager.GetAdminFacade().SetBeldanixServerNameMode(ToCdsServernameMode(mode));
                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetDnsInfoAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // Server name and IP address are written together in one call, and both are passed
                // as given.
                libManager.GetAdminFacade().SetBeldanixDnsInfo(servername, ipAddress);
                return Result.Ok();
            }), cancellationToken);
        }
        
        public Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetLetsEncryptEmail");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                libManager.GetAdminFacade().SetBeldanixLetsEncryptEmail(emailAddress);
                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result> SetTlsCertificateModeAsync(CertificateMode certificateMode, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetTlsCertificateModeAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // ToCdsCertificateMode stores NotConfigured as Manual, so a later read reports
                // Manual.
                libManager.GetAdminFacade().SetBeldanixTlsCertificateMode(ToCdsCertificateMode(certificateMode));
                return Result.Ok();
            }), cancellationToken);
        }
 
        public Task<Result<CertificateInfo>> GetBeldanixCertificateInfoAsync(IProgress<int> progress, CancellationToken cancellationToken) 
        {
            logger.Verbose("GetBeldanixCertificateInfoAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // Reads with the same "IpPbxServer" key that RemoveBeldanixCertificateInfoAsync
                // uses.
                var cdsCertificateInfo = libManager.GetAdminFacade().GetBeldanixCertificateInfo("IpPbxServer");
                if (cdsCertificateInfo == null)
                {
                    // With no stored info, the result has an empty state dictionary and ValidUntil
                    // set to DateTimeOffset.MinValue. Name, Thumbprint, Issuer and the store
                    // fields keep their defaults, so callers can test ValidUntil or the empty
                    // dictionary to spot this case.
                    return Result.Ok(new CertificateInfo
					{
                        InstallationStates = new Dictionary<string, InstallationState>(), 
                        ValidUntil = DateTimeOffset.MinValue
                    });
                }

                return Result.Ok(new CertificateInfo
                {
                    Name = cdsCertificateInfo.Name,
                    Thumbprint = cdsCertificateInfo.ThumbPrint,
                    Issuer = cdsCertificateInfo.Issuer,
                    StoreName = cdsCertificateInfo.StoreName,
                    StoreLocation = cdsCertificateInfo.StoreLocation,
                    ValidUntil = cdsCertificateInfo.ValidUntil, 
                    InstallationStates = cdsCertificateInfo.InstallationStates.ToDictionary(key => key.Key,
                                                                                keyValuePair => FromCdsInstallationType(keyValuePair.Value)),
                });
            }), cancellationToken);
        }

        public Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress, CancellationToken cancellationToken) 
        {
            logger.Verbose("SetCertificateInfoAsync");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // Builds the store entity field by field from the contract model. This is the
                // reverse of the copy in GetBeldanixCertificateInfoAsync.
                var cdsCertificateInfo = new BeldanixCertificateInfo
                {
                    Name = certificateInfo.Name,
                    ThumbPrint = certificateInfo.Thumbprint,
                    Issuer = certificateInfo.Issuer,
                    StoreName = certificateInfo.StoreName,
                    StoreLocation = certificateInfo.StoreLocation,
                    ValidUntil = certificateInfo.ValidUntil, 
                    InstallationStates = certificateInfo.InstallationStates.ToDictionary(key => key.Key,
                                                                                    keyValuePair => ToCdsInstallationType(keyValuePair.Value)),

                };
                libManager.GetAdminFacade().PutBeldanixCertificateInfo(cdsCertificateInfo);
                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress, CancellationToken cancellationToken) 
        {
            logger.Verbose("RemoveBeldanixCertificateInfoAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // Removes only the certificate info. The Beldanix configuration record under the
                // same key is left in place.
                libManager.GetAdminFacade().RemoveBeldanixCertificateInfo("IpPbxServer");
                return Result.Ok();
            }), cancellationToken);
        }

        /// <summary>
        /// Runs synchronously, calling SRandomPassword.Generate with 20. Unlike the other members
        /// it does not touch the store.
        /// </summary>
        public string GetRandomPassword()
        {
            return SRandomPassword.Generate(20);
        }

        public Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("GetRemoteConnectorInfoAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // A missing remote connector config gives Ok with a default RemoteConnectorInfo,
                // not a failure.
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();

                if (remoteConnectorConfig == null)
                {
                    return Result.Ok(new RemoteConnectorInfo());
                }
                return Result.Ok(new RemoteConnectorInfo
                {
                    EnableRemoteAccess = remoteConnectorConfig.Enabled,
                    AuthenticationEndpointHost = remoteConnectorConfig.AuthenticationEndpoint.Host,
                    AuthenticationEndpointPort = remoteConnectorConfig.AuthenticationEndpoint.Port,
                    ConnectorEndpointHost = remoteConnectorConfig.ConnectorEndpoint.Host,
                    ConnectorEndpointPort = remoteConnectorConfig.ConnectorEndpoint.Port,
                    RootCertificateThumbprint = remoteConnectorConfig.RootCertificateThumbprint,
                    ServerCertificateThumbprint = remoteConnectorConfig.ServerCertificateThumbprint,
                    SystemManagedSecurity = remoteConnectorConfig.SystemManagedCertificateSecurity,
                    CreateClientCertificatesAutomatically = remoteConnectorConfig.CreateClientCertificatesAutomatically
                });
            }), cancellationToken);
        }

        public Task<Result> SetRemoteConnectorAccessAsync(RemoteConnectorAccessInfo remoteConnectorAccessInfo,
                                                            IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetRemoteConnectorAccessAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // Read-modify-write: only the two hosts and ports change. Enabled, the thumbprints
                // and the certificate settings are saved back as they were read.
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();
                if (remoteConnectorConfig == null)
                {
                    // Unlike the getter, a missing config is a failure here, because there is
                    // nothing to update.
                    return Result.Fail("Could not get remote connector config");
                }
                remoteConnectorConfig.AuthenticationEndpoint.Host = remoteConnectorAccessInfo.AuthenticationEndpointHost;
                remoteConnectorConfig.AuthenticationEndpoint.Port = remoteConnectorAccessInfo.AuthenticationEndpointPort;
                remoteConnectorConfig.ConnectorEndpoint.Host = remoteConnectorAccessInfo.ConnectorEndpointHost;
                remoteConnectorConfig.ConnectorEndpoint.Port = remoteConnectorAccessInfo.ConnectorEndpointPort;
                libManager.GetGlobalConfigEnum().SaveRemoteConnectorConfig(remoteConnectorConfig);

                return Result.Ok();
            }), cancellationToken);
        }
        
        public Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetRemoteConnectorEnableAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // Sets only Enabled. A missing config fails, so remote access cannot be enabled
                // before a config exists.
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();                
                if (remoteConnectorConfig == null)
                {
                    return Result.Fail("Could not get remote connector config");
                }
                remoteConnectorConfig.Enabled = true;
                libManager.GetGlobalConfigEnum().SaveRemoteConnectorConfig(remoteConnectorConfig);

                return Result.Ok();
            }), cancellationToken);
        }
        
        public Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetRemoteConnectorDisableAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();                
                if (remoteConnectorConfig == null)
                {
                    // Nothing stored, so nothing is enabled.
                    return Result.Ok();
                }
                remoteConnectorConfig.Enabled = false;
                libManager.GetGlobalConfigEnum().SaveRemoteConnectorConfig(remoteConnectorConfig);

                return Result.Ok();
            }), cancellationToken);
        }
        
        /// <summary>
        /// The work runs in two steps: generation is started first, and success is then decided by
        /// PollCertificatesAvailable watching the stored thumbprints change.
        /// </summary>
        public Task<Result> GenerateRemoteConnectorCertificatesAsync(RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("GenerateRemoteConnectorCertificatesAsync");
            return Task.Run(async () =>
            {
                // The config is read before generation so that its current root and server
                // thumbprints can serve as the "old" values the poll compares against.
                var remoteConnectorConfigResult =
                    libManagerAccess.DoWithLibManager(libManager =>
                    {
                        var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();
                        if (remoteConnectorConfig == null)
                        {
                            return Result.Fail<RemoteConnectorConfig>("Could not get remote connector config");
                        }

                        return Result.Ok(remoteConnectorConfig);
                    });

                if (remoteConnectorConfigResult.IsFailed)
                {
                    // The error details from the inner Result are dropped, and the caller gets
                    // this fixed message.
                    return Result.Fail("Could not get remote connector config");
                }

                var result = libManagerAccess.DoWithLibManager(libManager =>
                {
                    logger.Information("Generating new RemoteConnector root and server certificates...");
                    // In system-managed mode the caller's password is overwritten on the passed-in
                    // object with one from PasswordHelper.GetSecurePassword. The caller's
                    // RootCertificatePassword therefore changes after this call.
                    if (remoteConnectorGeneratorInfo.SystemManagedSecurity)
                    {
                        remoteConnectorGeneratorInfo.RootCertificatePassword = PasswordHelper.GetSecurePassword(string.Empty);
                    }
                    logger.Verbose("Using SystemManagedCertificateSecurity: {smcs}", remoteConnectorGeneratorInfo.SystemManagedSecurity);
                    // The password is turned into a plain string for the facade call. Success here
                    // is judged by the later polling, not by this call.
                    libManager.GetAdminFacade().CreateRootAndServerCertificateAsync(PasswordHelper.SecureStringToString(remoteConnectorGeneratorInfo.RootCertificatePassword), remoteConnectorGeneratorInfo.SystemManagedSecurity);
                    return Result.Ok();
                });
                if (result.IsFailed)
                {
                    return result;
                }

                // Passes the thumbprints read before generation. The poll only succeeds once both
                // stored values differ from these.
                return await PollCertificatesAvailable(cancellationToken, remoteConnectorConfigResult.Value.RootCertificateThumbprint, remoteConnectorConfigResult.Value.ServerCertificateThumbprint);
            }, cancellationToken);
        }

        public Task<Result> SetRemoteConnectorGeneratorConfiguration(RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("GenerateRemoteConnectorCertificatesAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // Read-modify-write: marks the certificate mode as Generated and copies the
                // auto-client-certificate flag. All other fields are saved unchanged. There is no
                // null check on the config here.
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();
                remoteConnectorConfig.CertificateMode = IpPbx.Configuration.Model.Entities.CertificateMode.Generated;
                remoteConnectorConfig.CreateClientCertificatesAutomatically =
                    remoteConnectorGeneratorInfo.CreateClientCertificatesAutomatically;
                libManager.GetGlobalConfigEnum().SaveRemoteConnectorConfig(remoteConnectorConfig);

                return Result.Ok();
            }), cancellationToken);
        }
        
        public Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool autoGenerateClientCertificates, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetRemoteConnectorAutoClientCertsAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                // Changes only CreateClientCertificatesAutomatically and saves the rest of the
                // config back as read.
                var remoteConnectorConfig = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();
                remoteConnectorConfig.CreateClientCertificatesAutomatically = autoGenerateClientCertificates;
                libManager.GetGlobalConfigEnum().SaveRemoteConnectorConfig(remoteConnectorConfig);

                return Result.Ok();
            }), cancellationToken);
        }

        public Task<Result> SetControlCenterConfiguration(string sccBaseUrl, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("SetControlCenterConfiguration");
            return Task.Run(()=> libManagerAccess.DoWithLibManager(libManager =>
            {
                // The current settings are read so that both password reset paths are kept. Only
                // BaseUrl is replaced before the full parameter object is written back.
                var configuration = libManager.GetAdminFacade().GetControlCenterConfiguration();
                var parameter = new IpPbx.Configuration.Model.Parameters.ControlCenterConfiguration()
                {
                    BaseUrl = sccBaseUrl,
                    PasswordResetCreateRelativePath = configuration.PasswordResetCreateRelativePath,
                    PasswordResetPerformRelativePath = configuration.PasswordResetPerformRelativePath
                };
                libManager.GetAdminFacade().PutControlCenterConfiguration(parameter);
                return Result.Ok();
            }), cancellationToken);
        }

        /// <summary>
        /// Polls at most 12 times, with a 5 second wait before each check, so it gives up after
        /// about 60 seconds. The delay comes first, so the config is never checked right after
        /// generation starts. Cancellation during Task.Delay throws instead of returning a failed
        /// Result.
        /// </summary>
        private async Task<Result> PollCertificatesAvailable(CancellationToken cancellationToken, string oldRootThumbprint, string oldServerThumbprint)
        {
            var retries = 12;
            var rootCertAvailable = false;
            var serverCertAvailable = false;
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                retries--;
                libManagerAccess.DoWithLibManager(libManager =>
                {
                    var config = libManager.GetGlobalConfigEnum().GetRemoteConnectorConfig();
                    // A certificate counts as new only if its thumbprint is not blank and differs
                    // from the old one, ignoring case. Example: old "AB12" and stored "ab12" count
                    // as the same, so the poll keeps waiting. If the old value was null, any
                    // non-blank thumbprint counts.
                    rootCertAvailable = !string.IsNullOrWhiteSpace(config.RootCertificateThumbprint) &&
                                        !config.RootCertificateThumbprint.Equals(oldRootThumbprint, StringComparison.InvariantCultureIgnoreCase);
                    serverCertAvailable = !string.IsNullOrWhiteSpace(config.ServerCertificateThumbprint) &&
                                          !config.ServerCertificateThumbprint.Equals(oldServerThumbprint, StringComparison.InvariantCultureIgnoreCase);
                    return Result.Ok();
                });

                logger.Information("Waiting for certificates: root created: {0} server created: {1}", rootCertAvailable, serverCertAvailable);

                // The loop ends early only when both certificates are new. One new certificate
                // alone keeps it polling.
                if (serverCertAvailable)
                {
                    if (rootCertAvailable)
                    {
                        break;
                    }
                }
            } while (retries > 0 && !cancellationToken.IsCancellationRequested);

            // Both flags are tested again after the loop. Hitting the retry limit or cancellation
            // between waits both lead to the failure below.
            if (serverCertAvailable && rootCertAvailable)
            {
                return Result.Ok();
            }
            logger.Error("RemoteConnector root and server certificate could not be created.");
            return Result.Fail("RemoteConnector root and server certificate could not be created.");
        }

        /// <summary>
        /// Dns and HardCoded map one to one. Any other store value becomes NotConfigured.
        /// </summary>
        private static ServernameMode FromCdsServernameMode(BeldanixServerNameMode mode)
        {
            switch (mode)
            {
                case BeldanixServerNameMode.Dns:
                    return ServernameMode.Dns;
                case BeldanixServerNameMode.HardCoded:
                    return ServernameMode.HardCoded;
                default:
                    return ServernameMode.NotConfigured;
            }
        }

        /// <summary>
        /// Manual, LetsEncrypt and Server map one to one. Any other store value becomes
        /// NotConfigured.
        /// </summary>
        private static CertificateMode FromCdsCertificateMode(BeldanixCertificateMode certificateMode)
        {
            switch (certificateMode)
            {
                case BeldanixCertificateMode.Manual:
                    return CertificateMode.Manual;
                case BeldanixCertificateMode.LetsEncrypt:
                    return CertificateMode.LetsEncrypt;
                case BeldanixCertificateMode.Server:
                    return CertificateMode.Server;
                default:
                    return CertificateMode.NotConfigured;
            }
        }
        
        /// <summary>
        /// The contract's NotConfigured has no store value here, so it falls to the default and is
        /// stored as Dns.
        /// </summary>
        private static BeldanixServerNameMode ToCdsServernameMode(ServernameMode mode)
        {
            switch (mode)
            {
                case ServernameMode.Dns:
                    return BeldanixServerNameMode.Dns;
                case ServernameMode.HardCoded:
                    return BeldanixServerNameMode.HardCoded;
				default:
                    return BeldanixServerNameMode.Dns;
            }
        }

        /// <summary>
        /// The contract's NotConfigured falls to the default and is stored as Manual. Because of
        /// this, NotConfigured does not survive a write and read back.
        /// </summary>
        private static BeldanixCertificateMode ToCdsCertificateMode(CertificateMode certificateMode)
        {
            switch (certificateMode)
            {
                case CertificateMode.Manual:
                    return BeldanixCertificateMode.Manual;
                case CertificateMode.LetsEncrypt:
                    return BeldanixCertificateMode.LetsEncrypt;
                case CertificateMode.Server:
                    return BeldanixCertificateMode.Server;
                default:
                    return BeldanixCertificateMode.Manual;
            }
        }

        /// <summary>
        /// NotInstalled and Failed map one to one. Installed and any unlisted store value both
        /// become Installed.
        /// </summary>
        private static InstallationState FromCdsInstallationType(IpPbx.Configuration.Model.Entities.InstallationState installationState)
        {
            switch (installationState)
            {
                case IpPbx.Configuration.Model.Entities.InstallationState.NotInstalled:
                    return InstallationState.NotInstalled;
                case IpPbx.Configuration.Model.Entities.InstallationState.Failed:
                    return InstallationState.Failed;
                case IpPbx.Configuration.Model.Entities.InstallationState.Installed:
                    return InstallationState.Installed;
                default:
                    return InstallationState.Installed;
            }
        }

        /// <summary>
        /// This mirrors FromCdsInstallationType: any unlisted contract value is stored as
        /// Installed.
        /// </summary>
        private static IpPbx.Configuration.Model.Entities.InstallationState ToCdsInstallationType(InstallationState installationState)
        {
            switch (installationState)
            {
                case InstallationState.NotInstalled:
                    return IpPbx.Configuration.Model.Entities.InstallationState.NotInstalled;
                case InstallationState.Failed:
                    return IpPbx.Configuration.Model.Entities.InstallationState.Failed;
                case InstallationState.Installed:
                    return IpPbx.Configuration.Model.Entities.InstallationState.Installed;
                default:
                    return IpPbx.Configuration.Model.Entities.InstallationState.Installed;
            }
        }
    }
}
