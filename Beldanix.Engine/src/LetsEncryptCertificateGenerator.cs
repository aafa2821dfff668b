/*
 * Runs the ACME client as a child process to issue or renew a certificate and reports the outcome
 * as a FluentResults Result. Both public methods only build a command line and pass it to
 * RunAcmeClientAsync. That method checks the client path, starts the process on a thread-pool
 * task, drains its output and turns a nonzero exit code or a start exception into a failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Gets the certificate from Let's Encrypt through the ACME client program. The client proves
    /// the name with a DNS-01 challenge and installs the certificate by calling back the CLI
    /// (its DNS challenge add/remove commands, "install certificate").
    /// </summary>
    public class LetsEncryptCertificateGenerator : IBeldanixCertificateGenerator
    {
        /// <summary>
        /// Checked for existence on every run, not in the constructor, so a client installed later
        /// is picked up.
        /// </summary>
        private readonly string acmeClientPath;
        /// <summary>
        /// Given to the client as --hook on both the issue and the renew command line.
        /// </summary>
        private readonly string cliPath;
        private readonly ILogger logger;

        public LetsEncryptCertificateGenerator(ILogger logger, string acmeClientPath, string cliPath)
        {
            this.logger = logger;
            this.acmeClientPath = acmeClientPath;
            this.cliPath = cliPath;
        }

        public Task<Result> GenerateAndInstallCertificate(string servername, string emailAddress, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            logger.Verbose("GenerateAndInstallCertificate for {servername}", servername);
            // A blank name or address fails at once with a completed task, and the client is never
            // started.
            if (string.IsNullOrWhiteSpace(servername) || string.IsNullOrWhiteSpace(emailAddress))
            {
                return Task.FromResult(Result.Fail("Server name and Let's Encrypt e-mail address must be configured"));
            }

            // Each value is wrapped in double quotes so that a value with spaces stays one
            // argument.
            return RunAcmeClientAsync($"--host \"{servername}\" --emailaddress \"{emailAddress}\" --hook \"{cliPath}\"", cancellationToken);
        }

        public Task<Result> RenewCertificate(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RenewCertificate");
            // Renewal passes no host or e-mail address, only the hook.
            return RunAcmeClientAsync($"--renew --hook \"{cliPath}\"", cancellationToken);
        }

        private Task<Result> RunAcmeClientAsync(string arguments, CancellationToken cancellationToken)
        {
            // The token is checked only before the task starts. Once the client runs, it is waited
            // for to the end.
            return Task.Run(() =>
            {
                // The check runs inside the task, so a missing client gives a failed Result rather
                // than an exception.
                if (string.IsNullOrWhiteSpace(acmeClientPath) || !File.Exists(acmeClientPath))
                {
                    return Result.Fail("Let's Encrypt client not found: " + acmeClientPath);
                }

                try
                {
                    // Shell execution must be off for the two output streams to be redirected.
                    var startInfo = new ProcessStartInfo(acmeClientPath, arguments)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (var process = Process.Start(startInfo))
                    {
                        // Standard error is drained asynchronously while standard output is read
                        // to its end. Reading both synchronously one after the other could block
                        // if the client filled the error pipe while this thread waited on standard
                        // output.
                        var error = process.StandardError.ReadToEndAsync();
                        var output = process.StandardOutput.ReadToEnd();
                        // WaitForExit after the read makes ExitCode valid. Standard output is only
                        // logged at Verbose and never decides the result.
                        process.WaitForExit();
                        logger.Verbose("Let's Encrypt client output: {output}", output);
                        if (process.ExitCode != 0)
                        {
                            // The trimmed standard error becomes the failure message. error.Result
                            // blocks until that read has finished.
                            return Result.Fail($"Let's Encrypt client failed with exit code {process.ExitCode}: {error.Result.Trim()}");
                        }
                    }

                    return Result.Ok();
                }
                catch (Exception ex)
                {
                    // Exceptions from starting or reading the process are logged and returned as a
                    // failure, so callers never see them thrown.
                    logger.Error("Starting the Let's Encrypt client failed with: {errorMessage}", ex.Message);
                    return Result.Fail("Starting the Let's Encrypt client failed with: " + ex.Message);
                }
            }, cancellationToken);
        }
    }
}
