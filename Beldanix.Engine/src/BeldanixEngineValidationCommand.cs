/*
 * Runs checks on the Beldanix setup and turns their outcomes into failed Results that carry
 * BeldanixError codes. The three Validate-style entry points first build a ValidationData from
 * three sequential reads of IBeldanixEngineGetConfigurationCommand. They then call
 * IBeldanixValidation and pass its outcome to a static handler that maps each enum value to a code
 * and message. IsValidMode reads only the configuration. PreValidateFqdn and
 * SetConfigurationCompleted pass straight through to the validator without fetching any data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Fetches the stored configuration, certificate info and remote connector info, and hands them
    /// to IBeldanixValidation. Each validation outcome is mapped to an BeldanixError code and message for
    /// the client.
    /// </summary>
    public class BeldanixEngineValidationCommand : IBeldanixEngineValidationCommand
    {
        private readonly IBeldanixEngineGetConfigurationCommand getConfigurationCommand;
        private readonly ILogger logger;
        private readonly IBeldanixValidation beldanixValidation;

        public BeldanixEngineValidationCommand(ILogger logger,
            IBeldanixEngineGetConfigurationCommand getConfigurationCommand,
            IBeldanixValidation beldanixValidation)
        {
            this.logger = logger;
            this.getConfigurationCommand = getConfigurationCommand;
            this.beldanixValidation = beldanixValidation;
        }

        /// <summary>
        /// Fetches the data and hands it to the validator. Any failure in fetching stops the method
        /// before the validator is called.
        /// </summary>
        public async Task<Result> InitData(IProgress<int> progress, CancellationToken cancellationToken)
        {
            var getValidationDataResult = await GetValidationData(progress, cancellationToken);
            if (getValidationDataResult.IsFailed)
            {
                return getValidationDataResult.ToResult();
            }

            // The result of the validator's InitData is not inspected here. Once the data fetch
            // succeeded, this method returns Ok.
            beldanixValidation.InitData(getValidationDataResult.Value, progress, cancellationToken);
            return Result.Ok();
        }

        public async Task<Result> ValidateBeldanixConfig(IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // Each validate call fetches its own ValidationData instead of reusing what InitData
            // passed to the validator, so every call makes three configuration reads.
            var getValidationDataResult = await GetValidationData(progress, cancellationToken);
            if (getValidationDataResult.IsFailed)
            {
                return getValidationDataResult.ToResult();
            }

            return HandleBeldanixValidationResult(beldanixValidation.ValidateBeldanixConfig(getValidationDataResult.Value));
        }

        public async Task<Result> ValidateRemoteConnectorConfig(IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            var getValidationDataResult = await GetValidationData(progress, cancellationToken);
            if (getValidationDataResult.IsFailed)
            {
                return getValidationDataResult.ToResult();
            }

            return HandleRemoteConnectorValidationResult(
                beldanixValidation.ValidateRemoteConnectorConfig(getValidationDataResult.Value));
        }

        public async Task<Result<bool>> IsValidMode(IProgress<int> progress, CancellationToken cancellationToken)
        {
            var getConfigurationResult = await getConfigurationCommand.GetConfigurationAsync(progress, cancellationToken);
            if (getConfigurationResult.IsFailed)
            {
                // This failure carries a plain message, not a BeldanixError, and the configuration
                // read's own errors are not copied into it.
                return Result.Fail("Could not get beldanix configuration");
            }

            // The mode counts as valid for every TlsCertificateMode except Transitional. For
            // example, Transitional gives Ok(false) and any other mode gives Ok(true).
            var isTransitionalMode = getConfigurationResult.Value.TlsCertificateMode ==
                                     CertificateMode.Transitional;
            return Result.Ok(!isTransitionalMode);
        }

        /// <summary>
        /// No data is fetched here. The validator works with whatever state it already holds, and
        /// the handler turns its answer into a Result.
        /// </summary>
        public Result PreValidateFqdn(string fqdn, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return HandleFqdnValidationResult(beldanixValidation.PreValidateFqdn(fqdn, progress, cancellationToken));
        }

        /// <summary>
        /// Passes the flag to the validator unchanged; this class keeps no state of its own.
        /// </summary>
        public void SetConfigurationCompleted(bool completed)
        {
            beldanixValidation.SetConfigurationCompleted(completed);
        }

        private static Result HandleBeldanixValidationResult(Result<BeldanixValidationResult> validationResult)
        {
            if (validationResult.IsFailed)
            {
                // A failure of the validation call itself becomes UnexpectedValidationError. The
                // original errors are not carried over, so only this code reaches the client.
                return Result.Fail(new BeldanixError(ErrorCode.UnexpectedValidationError,
                    "Unexpected error in data validation"));
            }

            // Only the five listed values fail. Every other value, including any value added to
            // the enum later, falls to default and counts as success.
            switch (validationResult.Value)
            {
                case BeldanixValidationResult.Error:
                    return Result.Fail(new BeldanixError(ErrorCode.BeldanixValidationDataIsNull,
                        "Validation data is not initialized"));
                case BeldanixValidationResult.ServerChanged:
                    return Result.Fail(new BeldanixError(ErrorCode.SomethingHasChanged,
                        "Something crucial has changed -> you should continue the configuration"));
                case BeldanixValidationResult.FqdnChanged:
                    return Result.Fail(new BeldanixError(ErrorCode.FqdnHasChanged,
                        "Fqdn has changed -> you should continue the configuration"));
                case BeldanixValidationResult.NoServerCertificateInstalled:
                    return Result.Fail(new BeldanixError(ErrorCode.NoServerCertificateInstalled,
                        "No certificate installed -> you should install a certificate"));
                case BeldanixValidationResult.BeldanixTlsModeUnknown:
                    return Result.Fail(new BeldanixError(ErrorCode.BeldanixTlsModeUnknown,
                        "Current tls mode is unknown -> please run the VelvodexWare Configuration Wizard"));
                default:
                    return Result.Ok();
            }
        }

        /// <summary>
        /// Unlike the other two handlers, this one treats Ok as the only passing value. For
        /// example, an unknown enum value goes to default and fails with
        /// UnexpectedFqdnValidationError.
        /// </summary>
        private static Result HandleFqdnValidationResult(Result<BeldanixFqdnValidationResult> validationResult)
        {
            if (validationResult.IsFailed)
            {
                return Result.Fail(new BeldanixError(ErrorCode.UnexpectedFqdnValidationError,
                    "Unexpected error in Fqdn validation"));
            }

            switch (validationResult.Value)
            {
                // The validator reports missing validation data with its own value here, which
                // maps to FqdnValidationDataIsNull rather than the general
                // BeldanixValidationDataIsNull code.
                case BeldanixFqdnValidationResult.BeldanixValidationDataIsNull:
                    return Result.Fail(new BeldanixError(ErrorCode.FqdnValidationDataIsNull,
                        "Validation data is not initialized"));
                case BeldanixFqdnValidationResult.FqdnChanged:
                    return Result.Fail(new BeldanixError(ErrorCode.FqdnValidationFqdnHasChanged,
                        "Fqdn has changed -> you should continue the configuration"));
                case BeldanixFqdnValidationResult.Ok:
                    return Result.Ok();
                default:
                    return Result.Fail(new BeldanixError(ErrorCode.UnexpectedFqdnValidationError,
                        "Unexpected error in Fqdn validation"));
            }
        }

        private static Result HandleRemoteConnectorValidationResult(Result<RemoteConnectorValidationResult> validationResult)
        {
            if (validationResult.IsFailed)
            {
                return Result.Fail(new BeldanixError(ErrorCode.UnexpectedValidationError,
                    "Unexpected error in data validation"));
            }

            // Only the two host-misconfiguration values fail. Whether the remote connector is
            // enabled or disabled picks which error code is used.
            switch (validationResult.Value)
            {
                case RemoteConnectorValidationResult.RemoteConnectorIsEnabledAndHostIsIncorrectlyConfigured:
                    return Result.Fail(new BeldanixError(ErrorCode.RemoteConnectorIsEnabledAndHostIsIncorrectlyConfigured,
                        "Remote connector is enabled -> RC Authentication host must be configured correctly."));
                case RemoteConnectorValidationResult.RemoteConnectorIsDisabledAndHostIsIncorrectlyConfigured:
                    return Result.Fail(new BeldanixError(ErrorCode.RemoteConnectorIsDisabledAndHostIsIncorrectlyConfigured,
                        "Remote connector is disabled -> RC Authentication host must be configured correctly before RC is being used."));
                default:
                    return Result.Ok();
            }
        }

        /// <summary>
        /// Reads the configuration, the certificate info and the remote connector info in that
        /// order. The first failed read returns at once with a plain message, and the later reads
        /// are skipped.
        /// </summary>
        private async Task<Result<ValidationData>> GetValidationData(IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            var beldanixConfigResult = await getConfigurationCommand.GetConfigurationAsync(progress, cancellationToken);
            if (beldanixConfigResult.IsFailed)
            {
                return Result.Fail("Could not get beldanix config");
            }

            var beldanixCertificateInfo =
                await getConfigurationCommand.GetCertificateInfoAsync(progress, cancellationToken);
            if (beldanixCertificateInfo.IsFailed)
            {
                return Result.Fail("Could not get beldanix certificate info ");
            }

            var remoteConnectorInfoResult =
                await getConfigurationCommand.GetRemoteConnectorInfoAsync(progress, cancellationToken);
            if (remoteConnectorInfoResult.IsFailed)
            {
                return Result.Fail("Could not get remote connector info");
            }

            // The three values are bundled as read; none of them is checked here, so judging their
            // content is left to the validator.
            return Result.Ok(new ValidationData
            {
                BeldanixConfiguration = beldanixConfigResult.Value,
                CertificateInfo = beldanixCertificateInfo.Value,
                RemoteConnectorInfo = remoteConnectorInfoResult.Value
            });
        }
    }
}
