/*
 * Carries out the command line's commands against the engine's command interfaces and turns each
 * outcome into an exit code. The parameterless constructor builds the real adapter graph around
 * one shared LibManagerAccess, so configuration, DNS and notification adapters all open the
 * configuration data store per action. The other constructor takes every dependency from the
 * caller. Multi-step commands chain FluentResults results, running each step only while the
 * earlier ones succeeded, and end in Report, which prints the success text or logs the errors. The
 * configure and reset commands first remove both scheduled tasks through RemoveScheduledTasks.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Adapter.CDSAccess;
using Beldanix.Adapter.TaskScheduler;
using Beldanix.Adapter.WindowsApi;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Engine;
using Beldanix.Utility;
using Serilog;

namespace Beldanix.Cli
{
    /// <summary>
    /// Runs the commands of the command line on the engine: each Create*Command method does one
    /// command, prints its outcome and returns the exit code (0 success, 1 failure).
    /// </summary>
    public class CommandlineEngine
    {
        private const int Success = 0;
        private const int Failure = 1;

        private readonly IBeldanixCertificateCommand certificateCommand;
        private readonly IBeldanixEngineFenveDorDnsCommand fenveDorDnsCommand;
        private readonly IBeldanixEngineGetConfigurationCommand getConfigurationCommand;
        private readonly ILogger logger;
        private readonly IBeldanixEngineRemoteConnectorCommand remoteConnectorCommand;
        private readonly IBeldanixEngineSetConfigurationCommand setConfigurationCommand;
        private readonly IBeldanixEngineTaskCommand taskCommand;
        private readonly TextWriter output;
        private readonly TextReader input;
        private readonly IWindowsApi windowsApi;

        /// <summary>
        /// Wires the production adapters. The LetsEncryptClientPath setting is resolved against the
        /// directory of the CLI assembly, and a blank or missing setting passes null to the
        /// generator together with the CLI's own path.
        /// </summary>
        public CommandlineEngine()
        {
            logger = Log.ForContext<CommandlineEngine>();
            output = Console.Out;
            input = Console.In;

            windowsApi = new WindowsApi(logger, new AppSettingsCli());
            var libManagerAccess = new LibManagerAccess(logger);
            var configuration = new BeldanixConfigurationAdapter(logger, libManagerAccess);
            var provisioningProvider = new CertificateProvisioningProvider(logger, windowsApi);
            var cliPath = typeof(CommandlineEngine).Assembly.Location;
            var letsEncryptClient = ConfigurationManager.AppSettings["LetsEncryptClientPath"];
            var certificateGenerator = new LetsEncryptCertificateGenerator(logger,
                string.IsNullOrWhiteSpace(letsEncryptClient) ? null : Path.Combine(Path.GetDirectoryName(cliPath), letsEncryptClient), cliPath);

            getConfigurationCommand = new BeldanixEngineGetConfigurationCommand(logger, configuration);
            setConfigurationCommand = new BeldanixEngineSetConfigurationCommand(logger, configuration, windowsApi);
            taskCommand = new BeldanixEngineTaskCommand(logger, CreateTaskScheduler(windowsApi), configuration);
            fenveDorDnsCommand = new BeldanixEngineFenveDorDnsCommand(new FenveDorDnsAdapter(logger, libManagerAccess), configuration, logger);
            certificateCommand = new BeldanixCertificateCommand(logger, configuration, windowsApi, provisioningProvider, certificateGenerator,
                new CdsNotificationAdapter(logger, libManagerAccess));
            remoteConnectorCommand = new BeldanixEngineRemoteConnectorCommand(logger, configuration, windowsApi, provisioningProvider);
        }

        public CommandlineEngine(ILogger logger, TextWriter output, TextReader input,
            IBeldanixEngineGetConfigurationCommand getConfigurationCommand,
            IBeldanixEngineSetConfigurationCommand setConfigurationCommand,
            IBeldanixEngineTaskCommand taskCommand,
            IBeldanixEngineFenveDorDnsCommand fenveDorDnsCommand,
            IBeldanixCertificateCommand certificateCommand,
            IBeldanixEngineRemoteConnectorCommand remoteConnectorCommand,
            IWindowsApi windowsApi)
        {
            this.logger = logger;
            this.output = output;
            this.input = input;
            this.getConfigurationCommand = getConfigurationCommand;
            this.setConfigurationCommand = setConfigurationCommand;
            this.taskCommand = taskCommand;
            this.fenveDorDnsCommand = fenveDorDnsCommand;
            this.certificateCommand = certificateCommand;
            this.remoteConnectorCommand = remoteConnectorCommand;
            this.windowsApi = windowsApi;
        }

        /// <summary>
        /// Both reads must succeed before anything is printed, so a failure never leaves half a
        /// listing on the output.
        /// </summary>
        public async Task<int> CreateShowConfigurationCommand()
        {
            var configurationResult = await getConfigurationCommand.GetConfigurationAsync();
            if (configurationResult.IsFailed)
            {
                return Report(configurationResult.ToResult());
            }

            var remoteConnectorResult = await getConfigurationCommand.GetRemoteConnectorInfoAsync();
            if (remoteConnectorResult.IsFailed)
            {
                return Report(remoteConnectorResult.ToResult());
            }

            var configuration = configurationResult.Value;
            var remoteConnector = remoteConnectorResult.Value;
            output.WriteLine($"Server name:              {configuration.Servername}");
            output.WriteLine($"Server name mode:         {configuration.ServernameMode.FirstName()}");
            output.WriteLine($"Public IP address:        {configuration.PublicIpAddress}");
            output.WriteLine($"TLS certificate mode:     {configuration.TlsCertificateMode.FirstName()}");
            output.WriteLine($"Let's Encrypt e-mail:     {configuration.LetsEncryptEmailAddress}");
            output.WriteLine($"Remote access enabled:    {remoteConnector.EnableRemoteAccess}");
            output.WriteLine($"Authentication endpoint:  {remoteConnector.AuthenticationEndpointHost}:{remoteConnector.AuthenticationEndpointPort}");
            output.WriteLine($"RemoteConnector endpoint: {remoteConnector.ConnectorEndpointHost}:{remoteConnector.ConnectorEndpointPort}");
            return Success;
        }

        public async Task<int> CreateShowCertificateCommand()
        {
            var certificateResult = await getConfigurationCommand.GetCertificateInfoAsync();
            if (certificateResult.IsFailed)
            {
                return Report(certificateResult.ToResult());
            }

            var certificate = certificateResult.Value;
            // A blank thumbprint means no certificate is installed, and this is reported as
            // success rather than as an error.
            if (string.IsNullOrWhiteSpace(certificate.Thumbprint))
            {
                output.WriteLine("No certificate installed.");
                return Success;
            }

            output.WriteLine($"Name:        {certificate.Name}");
            output.WriteLine($"Thumbprint:  {certificate.Thumbprint}");
            output.WriteLine($"Issuer:      {certificate.Issuer}");
            output.WriteLine($"Valid until: {certificate.ValidUntil:yyyy-MM-dd HH:mm:ss zzz}");
            // A null InstallationStates map is treated as empty.
            foreach (var state in certificate.InstallationStates ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, InstallationState>>())
            {
                output.WriteLine($"  {state.Key}: {state.Value}");
            }

            return Success;
        }

        /// <summary>
        /// Runs the automatic setup in a fixed order: validate input, require established trust,
        /// clear tasks, switch both modes, register the name, store name and address, install
        /// tasks, store the e-mail, and finally obtain the certificate. A failing step stops the
        /// rest, but steps already done are not undone.
        /// </summary>
        public async Task<int> CreateConfigureAutomaticCommand(ConfigurationInfoAutomatic configurationInfo)
        {
            if (!ValidationHelper.IsValidEmailAddress(configurationInfo.LetsEncryptEmailAddress))
            {
                return Report(Result.Fail($"'{configurationInfo.LetsEncryptEmailAddress}' is not a valid e-mail address."));
            }

            // An empty or missing address means a dynamic setup: the DNS service takes the public
            // address of the request, and the FenveDor DNS update task is installed as well.
            var staticIp = configurationInfo.IpAddress;
            if (!string.IsNullOrWhiteSpace(staticIp) && !ValidationHelper.IsValidIpV4Address(staticIp))
            {
                return Report(Result.Fail($"'{staticIp}' is not a valid IPv4 address."));
            }

            // Trust is checked before any change, so a server without established trust keeps its
            // whole configuration.
            var trustResult = await getConfigurationCommand.IsTrustEstablished();
            if (trustResult.IsFailed)
            {
                return Report(trustResult.ToResult());
            }

            if (!trustResult.Value)
            {
                return Report(Result.Fail("Automatic configuration needs Velvodex Online Licensing."));
            }

            var result = await RemoveScheduledTasks();
            // Each chained line runs its step only while result is still a success; otherwise it
            // passes the first failure on unchanged.
            result = result.IsFailed ? result : await setConfigurationCommand.SetServernameModeAsync(ServernameMode.Automatic);
            result = result.IsFailed ? result : await setConfigurationCommand.SetTlsModeAsync(CertificateMode.LetsEncrypt);
            if (result.IsFailed)
            {
                return Report(result);
            }

            // A null address is sent as empty, which is the same as a dynamic setup.
            var registrationResult = await fenveDorDnsCommand.RegisterDnsAsync(staticIp ?? string.Empty);
            if (registrationResult.IsFailed)
            {
                return Report(registrationResult.ToResult());
            }

            var registration = registrationResult.Value;
            // Stores what the service answered and not the address that was given, so the stored
            // name and IP match the DNS record.
            result = await setConfigurationCommand.SetDnsInfoAsync(registration.Servername, registration.PublicIpAddress);
            result = result.IsFailed ? result : await taskCommand.InstallTaskAsync(TaskType.IpPbxLetsEncrypt);
            // With a static address the name needs no updates.
            if (result.IsSuccess && string.IsNullOrWhiteSpace(staticIp))
            {
                result = await taskCommand.InstallTaskAsync(TaskType.IpPbxFenveDorDns);
            }

            result = result.IsFailed ? result : await setConfigurationCommand.SetLetsEncryptEmailAsync(configurationInfo.LetsEncryptEmailAddress);
            // The certificate is generated only after the name, the tasks and the e-mail address
            // are stored.
            result = result.IsFailed ? result : await certificateCommand.GenerateAndInstallCertificateAsync();
            if (result.IsFailed)
            {
                return Report(result);
            }

            output.WriteLine($"Configured {registration.Servername} ({registration.PublicIpAddress}) with a Let's Encrypt certificate.");
            return Success;
        }

        /// <summary>
        /// Validates the host name and the certificate file before any change. It then clears the
        /// tasks, sets both modes to manual, stores the name with an empty public address and hands
        /// over to the install command, whose exit code and output are returned.
        /// </summary>
        public async Task<int> CreateConfigureManualCommand(ConfigurationInfoManual configurationInfo)
        {
            if (!ValidationHelper.IsValidHost(configurationInfo.Servername))
            {
                return Report(Result.Fail($"'{configurationInfo.Servername}' is not a valid host name."));
            }

            // The file is read and checked before anything is stored, as the wizard's certificate step does.
            var certificateFile = new FileInfo(configurationInfo.CertFile);
            var validationResult = windowsApi.IsCertificateValid(certificateFile, configurationInfo.Password);
            // Only a failed check, an expired certificate or a certificate without a private key
            // stops the setup; every other validation result is accepted.
            if (validationResult.IsFailed || validationResult.Value == CertificateValidationResult.Expired ||
                validationResult.Value == CertificateValidationResult.PrivateKeyMissing)
            {
                return Report(validationResult.IsFailed ? validationResult.ToResult()
                    : Result.Fail($"The certificate in {certificateFile.FullName} can't be installed: {validationResult.Value.FirstName()}"));
            }

            var result = await RemoveScheduledTasks();
            result = result.IsFailed ? result : await setConfigurationCommand.SetServernameModeAsync(ServernameMode.Manual);
            result = result.IsFailed ? result : await setConfigurationCommand.SetTlsModeAsync(CertificateMode.Manual);
            result = result.IsFailed ? result : await setConfigurationCommand.SetDnsInfoAsync(configurationInfo.Servername, string.Empty);
            if (result.IsFailed)
            {
                return Report(result);
            }

            return await CreateInstallCertificateCommand(certificateFile, configurationInfo.Password);
        }

        /// <summary>
        /// On success prints the installed certificate's name, its thumbprint and each installation
        /// state entry that InstallCertificateAsync reports.
        /// </summary>
        public async Task<int> CreateInstallCertificateCommand(FileInfo certificateFile, SecureString password)
        {
            var installResult = await certificateCommand.InstallCertificateAsync(certificateFile, password);
            if (installResult.IsFailed)
            {
                return Report(installResult.ToResult());
            }

            output.WriteLine($"Certificate {installResult.Value.Name} ({installResult.Value.Thumbprint}) installed.");
            foreach (var state in installResult.Value.InstallationStates)
            {
                output.WriteLine($"  {state.Key}: {state.Value}");
            }

            return Success;
        }

        /// <summary>
        /// Merges the given options with the stored ones, where an empty host or a port of 0 keeps
        /// the stored value. For example, a stored port of 443 with a given 0 stays 443, while a
        /// given 8443 replaces it.
        /// </summary>
        public async Task<int> CreateConfigureRemoteConnectorAccessCommand(RemoteConnectorAccessInfo accessInfo)
        {
            // Options left out keep their stored values (the parser gives a left-out host as "").
            var currentResult = await getConfigurationCommand.GetRemoteConnectorInfoAsync();
            if (currentResult.IsFailed)
            {
                return Report(currentResult.ToResult());
            }

            var current = currentResult.Value;
            var result = await remoteConnectorCommand.SetRemoteConnectorAccessAsync(new RemoteConnectorAccessInfo
            {
                AuthenticationEndpointHost = string.IsNullOrEmpty(accessInfo.AuthenticationEndpointHost) ? current.AuthenticationEndpointHost : accessInfo.AuthenticationEndpointHost,
                AuthenticationEndpointPort = accessInfo.AuthenticationEndpointPort != 0 ? accessInfo.AuthenticationEndpointPort : current.AuthenticationEndpointPort,
                ConnectorEndpointHost = string.IsNullOrEmpty(accessInfo.ConnectorEndpointHost) ? current.ConnectorEndpointHost : accessInfo.ConnectorEndpointHost,
                ConnectorEndpointPort = accessInfo.ConnectorEndpointPort != 0 ? accessInfo.ConnectorEndpointPort : current.ConnectorEndpointPort
            });
            return Report(result, "Remote access configured.");
        }

        public async Task<int> CreateConfigureRemoteConnectorEnableCommand()
        {
            return Report(await remoteConnectorCommand.SetRemoteConnectorEnableAsync(), "Remote access enabled.");
        }

        public async Task<int> CreateConfigureRemoteConnectorDisableCommand()
        {
            return Report(await remoteConnectorCommand.SetRemoteConnectorDisableAsync(), "Remote access disabled.");
        }

        /// <summary>
        /// Generates the root and server certificates from the given info and passes the outcome
        /// straight to Report.
        /// </summary>
        public async Task<int> CreateConfigureRemoteConnectorCertificatesCommand(RemoteConnectorGeneratorInfo generatorInfo)
        {
            return Report(await remoteConnectorCommand.GenerateRemoteConnectorCertificatesAsync(generatorInfo),
                "Remote connector root and server certificates generated.");
        }

        /// <summary>
        /// Lets the service take the public address of the request and stores the name and address
        /// it answers with, so the stored configuration follows the DNS record.
        /// </summary>
        public async Task<int> CreateFenveDorDnsUpdateCommand()
        {
            var registrationResult = await fenveDorDnsCommand.UpdateDnsAsync();
            if (registrationResult.IsFailed)
            {
                return Report(registrationResult.ToResult());
            }

            var registration = registrationResult.Value;
            return Report(await setConfigurationCommand.SetDnsInfoAsync(registration.Servername, registration.PublicIpAddress),
                $"{registration.Servername} points to {registration.PublicIpAddress}.");
        }

        /// <summary>
        /// Pushes the DNS-01 challenge token for the default configuration.
        /// </summary>
        public async Task<int> CreateDnsChallengeAddCommand(string token)
        {
            return Report(await fenveDorDnsCommand.AddDnsChallengeAsync(token), "DNS challenge added.");
        }

        public async Task<int> CreateDnsChallengeRemoveCommand()
        {
            return Report(await fenveDorDnsCommand.RemoveDnsChallengeAsync(), "DNS challenge removed.");
        }

        /// <summary>
        /// Every success of RenewCertificateAsync is reported with the same text.
        /// </summary>
        public async Task<int> CreateRenewLetsEncryptCommand()
        {
            return Report(await certificateCommand.RenewCertificateAsync(), "Let's Encrypt certificate checked.");
        }

        /// <summary>
        /// A declined prompt returns Failure with nothing changed. The tasks and the stored
        /// configuration are removed first, and a failure there stops the command. The certificate
        /// removal and the self-signed generation after them both always run, and their errors are
        /// merged into one result.
        /// </summary>
        public async Task<int> CreateResetCommand(bool skipConfirmation)
        {
            if (!skipConfirmation && !Confirm("Reset the configuration and remove the certificate?"))
            {
                return Failure;
            }

            var result = await RemoveScheduledTasks();
            result = result.IsFailed ? result : await setConfigurationCommand.RemoveBeldanixConfigurationAsync();
            if (result.IsFailed)
            {
                return Report(result);
            }

            // The services fall back to a self-signed certificate, also when the old one could not
            // be removed everywhere.
            var removeResult = await certificateCommand.RemoveCertificateAsync();
            var selfSignedResult = await remoteConnectorCommand.GenerateCdsSelfSignedCertificatesAsync();
            return Report(Result.Merge(removeResult, selfSignedResult), "Configuration reset.");
        }

        /// <summary>
        /// Removes only the name registration; the stored configuration and the scheduled tasks
        /// stay as they are.
        /// </summary>
        public async Task<int> CreateUnregisterCommand(bool skipConfirmation)
        {
            if (!skipConfirmation && !Confirm("Unregister the server name from FenveDor DNS?"))
            {
                return Failure;
            }

            return Report(await fenveDorDnsCommand.RemoveDnsAsync(), "Server name unregistered.");
        }

        /// <summary>
        /// Removes the Let's Encrypt task, then the FenveDor DNS task. A failure on the first
        /// leaves the second in place.
        /// </summary>
        private async Task<Result> RemoveScheduledTasks()
        {
            var result = await taskCommand.RemoveTaskAsync(TaskType.IpPbxLetsEncrypt);
            return result.IsFailed ? result : await taskCommand.RemoveTaskAsync(TaskType.IpPbxFenveDorDns);
        }

        private static IBeldanixTaskScheduler CreateTaskScheduler(IWindowsApi windowsApi)
        {
            // Only Windows has a Task Scheduler; elsewhere the adapter's mock takes its place.
            var logger = Log.ForContext<TaskSchedulerAdapter>();
            // The cast gives both branches of the conditional operator one common type.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                ? (IBeldanixTaskScheduler)new TaskSchedulerAdapter(logger, windowsApi)
                : new TaskSchedulerAdapterMock(logger);
        }

        /// <summary>
        /// Only "y" or "Y", after trimming, confirms. An empty line or end of input (null) counts
        /// as no.
        /// </summary>
        private bool Confirm(string question)
        {
            output.Write(question + " [y/N] ");
            var answer = input.ReadLine();
            return string.Equals(answer?.Trim(), "y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success returns 0 and prints the text if one is given. On failure returns 1 and sends
        /// each error message to the logger rather than to output, so what the user sees depends on
        /// the logger's sinks.
        /// </summary>
        private int Report(Result result, string successMessage = null)
        {
            if (result.IsSuccess)
            {
                if (successMessage != null)
                {
                    output.WriteLine(successMessage);
                }

                return Success;
            }

            foreach (var error in result.Errors)
            {
                logger.Error("{errorMessage:l}", error.Message);
            }

            return Failure;
        }
    }
}
