/*
 * Turns failed FluentResults results into AlertPayload values for the alert banner, and converts
 * certificate validation outcomes into such results. MapValidationResultToError produces
 * BeldanixError codes that MapErrorCodeToErrorPayload has cases for, so a certificate check can
 * pass through both methods to reach a localized message. MapErrorCodeToErrorMessage is a shortcut
 * that keeps only the text of the payload.
 */
namespace Beldanix.Desktop.ViewModels;

using System.Linq;
using Contracts.Models;
using CustomControls;
using FluentResults;
using PubSub;
using Resources;

public static class ErrorMapper
{
    /// <summary>
    /// Drops the alert state and fade-out delay. For a result with no BeldanixError, this returns
    /// the unknown-error text.
    /// </summary>
    public static string MapErrorCodeToErrorMessage(Result result) => MapErrorCodeToErrorPayload(result).Message;

    public static AlertPayload MapErrorCodeToErrorPayload( Result result )
    {
        // Only the last BeldanixError counts. Other error types are ignored, so a result holding only
        // plain errors shows the unknown-error message.
        var error = result.Errors.LastOrDefault( e => e is BeldanixError ) as BeldanixError;

        // Also reached when Errors is empty, for example for a successful result, which still
        // yields an error-state alert.
        if ( error is null )
        {
            return new AlertPayload( Resource.Error_Unknown, AlertStates.Error, FadeOutDelay.Medium );
        }

        // Every mapped code fades out after the Medium delay. Only BeldanixConfig9000, BeldanixConfig9200,
        // CertificatAlmostExpired and BeldanixConfig9300 show as warnings.
        switch ( error.ErrorCode )
        {
            case ErrorCode.BeldanixConfigInvalid:
                return new AlertPayload( Resource.Error_RcConfig, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfig9000:
                return new AlertPayload( Resource.ValidationCommand_ConfigurationNotCompleted, AlertStates.Warning, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfigInconclusive:
                return new AlertPayload( Resource.ValidationCommand_FqdnChanged, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfig9012:
                return new AlertPayload( Resource.ValidationCommand_CertificateNotInstalled, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfig9100:
                return new AlertPayload( Resource.ValidationCommand_ConfigureRC, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfig9200:
                return new AlertPayload( Resource.ValidationCommand_ConfigureRCLater, AlertStates.Warning, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfigNotFound:
                return new AlertPayload( Resource.ValidationCommand_RunConfigWizard, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.CertificateExpired:
                return new AlertPayload( Resource.CertificateValidation_Expired, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.CertificatAlmostExpired:
                return new AlertPayload( Resource.CertificateValidation_AlmostExpired, AlertStates.Warning, FadeOutDelay.Medium );
            case ErrorCode.CertificateErrorSslFailed:
                return new AlertPayload( Resource.CertificateValidation_PrivateKeyNotFound, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.CertificateError2116:
                return new AlertPayload( Resource.CertificateValidation_InvalidFile, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.CertificatErrorRemoteConnection:
                return new AlertPayload( Resource.CertificateValidation_CertificateInfoFailed, AlertStates.Error, FadeOutDelay.Medium );
            case ErrorCode.BeldanixConfig9300:
                return new AlertPayload( Resource.Warning_FqdnChanged, AlertStates.Warning, FadeOutDelay.Medium );
            // Codes without a case, such as the FqdnError produced by MapValidationResultToError,
            // show the error's own Message untranslated, e.g. "Validation failed".
            default:
                return new AlertPayload( error.Message, AlertStates.Error, FadeOutDelay.Medium );
        }
    }

    /// <summary>
    /// A failed input is returned unchanged as a plain Result, so its errors keep their types. If
    /// none of them is a BeldanixError, MapErrorCodeToErrorPayload shows the unknown-error text.
    /// Only a successful input is mapped from its CertificateValidationResult value.
    /// </summary>
    public static Result MapValidationResultToError( Result<CertificateValidationResult> validationResult )
    {
        if ( validationResult.IsFailed )
        {
            return validationResult.ToResult();
        }

        switch ( validationResult.Value )
        {
            case CertificateValidationResult.Ok:
                return Result.Ok();
            // Round trip example: CertificateAlmostExpired becomes code CertificatAlmostExpired,
            // which MapErrorCodeToErrorPayload shows as a warning rather than an error, even
            // though the Result here is failed.
            case CertificateValidationResult.CertificateAlmostExpired:
                return Result.Fail( new BeldanixError( ErrorCode.CertificatAlmostExpired, "Certificate almost expired" ) );
            case CertificateValidationResult.CertificateExpired:
                return Result.Fail( new BeldanixError( ErrorCode.CertificateExpired, "Certificate expired" ) );
            // PrivateKeyNotFound maps to CertificateErrorSslFailed, whose payload uses the
            // private-key-not-found resource text.
            case CertificateValidationResult.PrivateKeyNotFound:
                return Result.Fail( new BeldanixError( ErrorCode.CertificateErrorSslFailed, "Private key not found" ) );
            // Every other enum value becomes FqdnError, which has no case of its own when mapped
            // to a payload.
            default:
                return Result.Fail( new BeldanixError( ErrorCode.FqdnError, "Validation failed" ) );
        }
    }
}
