/*
 * Builds the tool's command tree with System.CommandLine and runs the handler chosen by the
 * arguments, which passes typed option values to the shared CommandlineEngine. The constructor
 * builds every command once, and Parse only invokes the stored root command. Each leaf command
 * gets a validator that calls IsElevated, so a non-administrator gets an error from the parser and
 * the handler never runs. Three command groups are hidden from help unless Verbose logging is on,
 * but they still run when typed.
 */
using System;
using System.CommandLine;
using System.Security.Principal;
using ImTools;
using Beldanix.Contracts.Models;
using Beldanix.Utility;
using Serilog;
using System.Linq;
using System.CommandLine.Invocation;
using System.IO;
using System.Reflection.Emit;

namespace Beldanix.Cli
{
    internal class CommandlineParser
    {
        /// <summary>
        /// Log.ForContext reads the static Log.Logger when the instance is created, so logging must
        /// already be set up or this field binds to the silent default logger.
        /// </summary>
        private readonly ILogger logger = Log.ForContext<CommandlineParser>();
        private readonly CommandlineEngine commandLineEngine;
        /// <summary>
        /// Decides whether the install, DNS and renew-letsencrypt commands appear in help output;
        /// it does not gate whether they can be run.
        /// </summary>
        private readonly bool isExpertMode;
        private readonly RootCommand rootCommand;

        public CommandlineParser(CommandlineEngine commandLineEngine)
        {
            this.commandLineEngine = commandLineEngine;
            logger.Verbose("Configure parser");
            // Expert mode depends on the configured log level, so changing the minimum level in
            // the logging settings changes which commands help lists.
            isExpertMode = logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose);

            // The order of this initializer is the order the subcommands are listed in help.
            rootCommand = new RootCommand
            {
                CreateShowCommand(),
                CreateConfigureCommand(),
                CreateInstallCommand(),
                CreateFenveDorDnsCommand(),
                CreateLetsEncryptCommand(),
                CreateResetCommand(),
                CreateUnregisterCommand()
            };
            rootCommand.Description = "Velvodex Connectivity Setup Tool";
            
            logger.Verbose("Configure parser done");
        }


        /// <summary>
        /// Blocks on the async invocation with Result and returns its value as the process exit
        /// code. Handlers that return an int set that code; handlers that only await leave the
        /// library default.
        /// </summary>
        public int Parse(string[] args)
        {
            return rootCommand.InvokeAsync(args).Result;
        }

        /// <summary>
        /// Written for the validator contract: null means the command is valid, and a non-null
        /// string is shown as the parse error and stops the handler.
        /// </summary>
        private string IsElevated(string commandName)
        {
            // Only checks membership of the built-in Administrators role for the current Windows
            // identity; the message's mention of product rights is not checked here.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return null;
            }

            var missingRights = "Windows and VelvodexWare administrator rights are required to use this command in an elevated command prompt!";
            // The error is logged as well as returned, so it reaches the log sinks and not only
            // the parser's error output.
            logger.Error("{commandName}: {missingRights}", commandName, missingRights);

            return missingRights;
        }

        private Command CreateInstallCommand()
        {
            var installCertificateCommand = new Command("certificate", "Install a certificate.")
            {
                new Option<string>(new[] { "--certificate-file", "-c" }, "PFX file containing the certificate and private key to use.")
                {
                    IsRequired = true
                },
                new Option<string>(new[] { "--password", "-p" }, "PFX file password. Use '-' to read password from stdin."),
            };

            // The validator captures the command variable to put its name in the log message; the
            // same pattern repeats for every leaf command below.
            installCertificateCommand.AddValidator((commandResult) => IsElevated(installCertificateCommand.Name));

            // Handler parameters bind to options by name, so --certificate-file arrives as
            // certificateFile converted to FileInfo. thumbprint and commonName match no option on
            // this command and receive default values; only the file and password are passed to
            // the engine.
            installCertificateCommand.Handler = CommandHandler.Create<FileInfo, string, string, string>(async (certificateFile, password, thumbprint, commonName) =>
            {
                // The raw option text, possibly null when --password is omitted, is handed to
                // PasswordHelper, which produces the secure password.
                var securePassword = PasswordHelper.GetSecurePassword(password);
                await commandLineEngine.CreateInstallCertificateCommand(certificateFile, securePassword);
            });


            var installCommand = new Command("install", "Install a certificate.")
            {
                installCertificateCommand
            };
            // Hidden only hides the group from help; "install certificate" still parses and runs
            // outside expert mode.
            installCommand.IsHidden = !isExpertMode;

            return installCommand;
        }
        private Command CreateConfigureCommand()
        {
            var configureAutomaticCommand = new Command("automatic", "Configure the system in automatic mode. For automatic configuration Velvodex Online Licensing must be used.")
            {
                new Option<string>(new[] { "--email", "-e" }, "Email to be used for Let's Encrypt.")
                {
                   IsRequired = true
                },
                new Option<string>(new[] { "--ip-address", "-i" }, "Static public IP. (Optional, otherwise IP address is automatically detected.)")
            };

            configureAutomaticCommand.AddValidator((commandResult) => IsElevated(configureAutomaticCommand.Name));

            // --ip-address is optional, so ipAddress is null when omitted and the engine receives
            // a null IpAddress.
            configureAutomaticCommand.Handler = CommandHandler.Create<string, string>(async (email, ipAddress) =>
            {
                await commandLineEngine.CreateConfigureAutomaticCommand(new ConfigurationInfoAutomatic
                {
                    LetsEncryptEmailAddress = email,
                    IpAddress = ipAddress
                });
            });


            var configureManualCommand = new Command("manual", "Configure the system in manual mode.")
            {
                new Option<string>(new[] { "--name", "-n" }, "Set server name. You have to configure your DNS to resolve the name to this VelvodexWare host.")
                {
                    IsRequired = true
                },
                new Option<string>(new[] { "--file", "-f" }, "Certificate pfx file.")
                {
                    IsRequired = true
                },
                new Option<string>(new[] { "--password", "-p" }, "Certificate pfx file password. Use '-' to read password from stdin."),
            };

            configureManualCommand.AddValidator((commandResult) => IsElevated(configureManualCommand.Name));

            // Unlike the install command, the pfx path stays a string here and is copied as is
            // into CertFile.
            configureManualCommand.Handler = CommandHandler.Create<string, string, string>(async (name, file, password) =>
            {
                var securePassword = PasswordHelper.GetSecurePassword(password);
                await commandLineEngine.CreateConfigureManualCommand(new ConfigurationInfoManual
                {
                    Servername = name,
                    CertFile = file,
                    Password = securePassword,
                });
            });


            // Every option here is optional. Omitted hosts reach the handler as "" and omitted
            // ports as 0. The defaults quoted in the help text are not applied in this method.
            var configureRemoteConnectorAccessCommand = new Command("access", "Configure remote access")
            {
                new Option<string>(new[] {"--authhost", "-ah"}, "Authentication Server Host (use FQDN or public IP)"),
                new Option<int>(new[] {"--authport", "-ap"}, "Authentication Server Port (default: 9101)"),
                new Option<string>(new[] {"--rchost", "-rh"}, "RemoteConnector Server Host (use FQDN or public IP)"),
                new Option<int>(new[] {"--rcport", "-rp"}, "RemoteConnector Server Port (default: 16203)")
            };

            // The four option values map one to one onto RemoteConnectorAccessInfo; for example
            // "-ap 9101" reaches the engine as AuthenticationEndpointPort 9101.
            configureRemoteConnectorAccessCommand.Handler = CommandHandler.Create<string, int, string, int>(async(authHost, authPort, rcHost, rcPort) =>
            {
                await commandLineEngine.CreateConfigureRemoteConnectorAccessCommand(new RemoteConnectorAccessInfo
                {
                    AuthenticationEndpointHost = authHost,
                    AuthenticationEndpointPort = authPort,
                    ConnectorEndpointHost = rcHost,
                    ConnectorEndpointPort = rcPort
                });
            });

            // Adding the validator after the handler has no effect on behaviour; validators run
            // during parsing, before any handler.
            configureRemoteConnectorAccessCommand.AddValidator((commandResult) =>
                IsElevated(configureRemoteConnectorAccessCommand.Name));

            var configureRemoteConnectorEnableCommand = new Command("enable", "Enable Remote Access")
            {
                Handler = CommandHandler.Create(async() =>
                {
                    // The engine's awaited int becomes the exit code of "configure remoteconnector
                    // enable".
                    return await commandLineEngine.CreateConfigureRemoteConnectorEnableCommand();
                })
            };

            configureRemoteConnectorEnableCommand.AddValidator((commandResult) =>
                IsElevated(configureRemoteConnectorEnableCommand.Name));

            var configureRemoteConnectorDisableCommand = new Command("disable", "Disable Remote Access")
            {
                Handler = CommandHandler.Create(async() =>
                {
                    return await commandLineEngine.CreateConfigureRemoteConnectorDisableCommand();
                })
            };

            configureRemoteConnectorDisableCommand.AddValidator((commandResult) =>
                IsElevated(configureRemoteConnectorDisableCommand.Name));

            // Nested under "certificates", so it is invoked as "configure remoteconnector
            // certificates automatic".
            var configureRemoteConnectorCertificatesAutomaticCommand = new Command("automatic", "Generate new root, server and client certificates (no password is required)")
            {
                new Option<bool>(new[] { "--createClientCertificates", "-c" }, "Create client certificates automatically.")
            };

            // The --createClientCertificates flag is false unless given.
            configureRemoteConnectorCertificatesAutomaticCommand.Handler = CommandHandler.Create<bool>(async createClientCertificates =>
            {
                // An empty string is used as the root password and SystemManagedSecurity is set,
                // which distinguishes this path from the password-based parent handler.
                int commandResult = await commandLineEngine.CreateConfigureRemoteConnectorCertificatesCommand(new RemoteConnectorGeneratorInfo
                {
                    RootCertificatePassword = PasswordHelper.GetSecurePassword(string.Empty),
                    CreateClientCertificatesAutomatically = createClientCertificates,
                    SystemManagedSecurity = true
                });

                // Returning the engine result makes it the exit code, whereas the parent
                // certificates handler below discards it.
                return commandResult;
            });

            configureRemoteConnectorCertificatesAutomaticCommand.AddValidator((commandResult) =>
                IsElevated(configureRemoteConnectorCertificatesAutomaticCommand.Name));

            // This command has both its own handler and the automatic subcommand, so "certificates
            // -p x" runs the manual handler and "certificates automatic" runs the automatic one.
            var configureRemoteConnectorCertificatesCommand = new Command("certificates", "Generate new certificates")
            {
                new Option<string>(new[] { "--password", "-p" }, "Certificate password. Use '-' to read password from stdin.")
                {
                    IsRequired = true
                },
                configureRemoteConnectorCertificatesAutomaticCommand
            };

            configureRemoteConnectorCertificatesCommand.AddValidator((commandResult) =>
                IsElevated(configureRemoteConnectorCertificatesCommand.Name));

            // The password comes from the required option, and both automatic flags are fixed to
            // false for this manual path.
            configureRemoteConnectorCertificatesCommand.Handler = CommandHandler.Create<string>(async password =>
            {
                await commandLineEngine.CreateConfigureRemoteConnectorCertificatesCommand(new RemoteConnectorGeneratorInfo
                {
                    RootCertificatePassword = PasswordHelper.GetSecurePassword(password),
                    CreateClientCertificatesAutomatically = false,
                    SystemManagedSecurity = false
                });
            });

            // The group commands remoteconnector and configure have no handler or validator of
            // their own; the elevation check sits on their subcommands.
            var configureRemoteConnectorCommand = new Command("remoteconnector", "Configure RemoteConnector settings.")
            {
                configureRemoteConnectorAccessCommand,
                configureRemoteConnectorEnableCommand,
                configureRemoteConnectorDisableCommand,
                configureRemoteConnectorCertificatesCommand
            };

            return new Command("configure", "Configure the system according to the selected mode.")
            {
                configureAutomaticCommand,
                configureManualCommand,
                configureRemoteConnectorCommand
            };
        }

        /// <summary>
        /// Both show subcommands also need elevation, even though they only display information.
        /// </summary>
        private Command CreateShowCommand()
        {
            var showConfigurationCommand = new Command("configuration", "Show current configuration.")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    return await commandLineEngine.CreateShowConfigurationCommand();
                })
            };

            showConfigurationCommand.AddValidator((commandResult) => IsElevated(showConfigurationCommand.Name));


            var showCertificateCommand = new Command("certificate", "Show information about installed VelvodexWare certificate.")
            {
                Handler = CommandHandler.Create(() =>
                {
                    // The non-async lambda returns whatever the engine call returns directly
                    // instead of awaiting it.
                    return commandLineEngine.CreateShowCertificateCommand();
                })
            };

            showCertificateCommand.AddValidator((commandResult) => IsElevated(showCertificateCommand.Name));

            return new Command("show", "Show current configuration or certificate.")
            {
                showConfigurationCommand,
                showCertificateCommand
            };
        }

        /// <summary>
        /// Groups the DNS update command and the challenge add and remove commands under one hidden
        /// parent.
        /// </summary>
        private Symbol CreateFenveDorDnsCommand()
        {
            var dnsChallengeAddCommand = new Command("add",
                "Add Let's Encrypt DNS-01 challenge token to the associated FQDN in FenveDor DNS.")
            {
                new Option<string>(new[] { "--token", "-t" }, "Token for DNS challenge.")
                {
                    IsRequired = true
                }
            };

            // The required token string is passed unchanged to the engine, whose result is the
            // exit code.
            dnsChallengeAddCommand.Handler = CommandHandler.Create<string>(async token =>
            {
                return await commandLineEngine.CreateDnsChallengeAddCommand(token);
            });

            dnsChallengeAddCommand.AddValidator((commandResult) => IsElevated(dnsChallengeAddCommand.Name));

            var dnsChallengeRemoveCommand = new Command("remove",
                "Remove Let's Encrypt DNS-01 challenge token from the associated FQDN in FenveDor DNS.")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    // Removal takes no token argument; the engine decides what to remove.
                    return await commandLineEngine.CreateDnsChallengeRemoveCommand();
                })
            };

            dnsChallengeRemoveCommand.AddValidator((commandResult) => IsElevated(dnsChallengeRemoveCommand.Name));


            // The challenge group has no validator; add and remove each check elevation
            // themselves.
            var dnsChallengeCommands = new Command("challenge",
                "Add or remove Let's Encrypt DNS-01 challenge token in FenveDor DNS.")
            {
                dnsChallengeAddCommand,
                dnsChallengeRemoveCommand
            };

            // Takes no options; detecting the IP address and updating the record are left to the
            // engine.
            var fenveDorDnsUpdateCommand = new Command("update",
                "Detect the dynamic public IP address and update the associated FQDN in FenveDor DNS.")
            {
                Handler = CommandHandler.Create(() =>
                {
                    return commandLineEngine.CreateFenveDorDnsUpdateCommand();
                })
            };

            fenveDorDnsUpdateCommand.AddValidator((commandResult) => IsElevated(fenveDorDnsUpdateCommand.Name));


            // Users type the literal name given here, which differs from the method name.
            var fenveDorDnsCommand = new Command("swyxondns", "Commands using FenveDor DNS.")
            {
                fenveDorDnsUpdateCommand,
                dnsChallengeCommands
            };
            // Hidden in help outside expert mode, like the install and renew-letsencrypt commands.
            fenveDorDnsCommand.IsHidden = !isExpertMode;

            return fenveDorDnsCommand;

        }

        private Command CreateResetCommand()
        {
            var resetCommand = new Command("reset", "Reset configuration")
            {
                new Option<bool>(new[] { "--skipConfirmation", "-y" }, "Skip confirmation dialog")
            };

            // Without -y, skipConfirmation is false and the engine is asked to confirm before
            // resetting.
            resetCommand.Handler = CommandHandler.Create<bool>(async skipConfirmation =>
            {
                return await commandLineEngine.CreateResetCommand(skipConfirmation);
            });

            resetCommand.AddValidator((commandResult) => IsElevated(resetCommand.Name));

            return resetCommand;
        }

        private Command CreateUnregisterCommand()
        {
            // Uses the same -y flag as reset, so both commands share one confirmation convention.
            var unregisterCommand = new Command("unregister", "Unregister FQDN from FenveDor DNS")
            {
                new Option<bool>(new[] { "--skipConfirmation", "-y" }, "Skip confirmation dialog")
            };

            unregisterCommand.Handler = CommandHandler.Create<bool>(async skipConfirmation =>
            {
                // skipConfirmation false leaves confirming the unregistration to the engine.
                return await commandLineEngine.CreateUnregisterCommand(skipConfirmation);
            });

            unregisterCommand.AddValidator((commandResult) => IsElevated(unregisterCommand.Name));

            return unregisterCommand;
        }

       private Command CreateLetsEncryptCommand()
        {
            // A single command with no options whose exit code is the engine's renewal result.
            var letsEncryptCommand = new Command("renew-letsencrypt",
                "Trigger Let's Encrypt client to renew a certificate.")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    return await commandLineEngine.CreateRenewLetsEncryptCommand();
                })
            };

            letsEncryptCommand.AddValidator((commandResult) => IsElevated(letsEncryptCommand.Name));

            // Hidden outside expert mode, but still invocable by name.
            letsEncryptCommand.IsHidden = !isExpertMode;

            return letsEncryptCommand;
        }
    }
}
