/*
 * Defines the error codes used across the contracts, and a FluentResults Error subclass that
 * carries one of them. Callers find the code by testing an error from a failed Result for
 * BeldanixError and reading its ErrorCode. ErrorCode holds many alias names that share a value
 * with an earlier member, so different names do not always mean different codes.
 */
namespace Beldanix.Contracts.Models
{
using FluentResults;

#region Enums

/// <summary>
/// Members are numbered implicitly from zero, so RemoveScheduledTaskFailed is 0 and
/// InstallScheduledTaskFailed is 1. Inserting a member renumbers every member after it; the aliases
/// follow by name, but a number stored outside the code would then point to a different member.
/// </summary>
public enum ErrorCode
{
    RemoveScheduledTaskFailed,
    InstallScheduledTaskFailed,
    GetBeldanixConfigFailed,
    IsTrustEstablishedFailed,
    SetServernameModeFailed,
    SetTlsModeFailed,
    SetDnsInfoFailed,
    SetLetsEncryptEmailFailed,
    SetCertificateInfoFailed,
    RemoveBeldanixCertificateInfoFailed,
    RemoveBeldanixConfigurationFailed,
    RegisterDnsFailed,
    UpdateDnsFailed,
    RemoveDnsFailed,
    AddDnsChallengeFailed,
    RemoveDnsChallengeFailed,
    InstallCertificateFailed,
    GenerateAndInstallCertificateFailed,
    RenewCertificateFailed,
    RemoveCertificateFailed,
    GetCertificateInfoFromFileFailed,
    GenerateRemoteConnectorCertificatesFailed,
    SetRemoteConnectorEnableFailed,
    SetRemoteConnectorDisableFailed,
    GenerateCdsSelfSignedCertificatesFailed,
    SetRemoteConnectorAccessFailed,
    RemoteConnectorValidation,
    ValidationCommandFailedUnexpectedly,
    ValidationCommandDataNotInitialized,
    ValidationCommandConfigurationNotCompleted,
    ValidationCommandFqdnChanged,
    ValidationCommandCertificateNotInstalled,
    ValidationCommandConfigureRc,
    ValidationCommandConfigureRcLater,
    ValidationCommandRunConfigWizard,
    CertificateExpired,
    CertificateAlmostExpired,
    PrivateKeyNotFound,
    ValidationFailed,
    Unknown,
    FqdnValidationFailedUnexpectedly,
    FqdnValidationDataNotInitialized,
    FqdnValidationFqdnChanged,
    InvalidCertificateFile,
    // Names of the same codes used by the engine and the desktop wizard's error mapper.
    TaskSchedulerException = InstallScheduledTaskFailed,
    /// <summary>
    /// Because aliases share values, a switch cannot list both UnexpectedValidationError and
    /// ValidationCommandFailedUnexpectedly as cases, since C# rejects a duplicate label. ToString
    /// on such a value may also return either name.
    /// </summary>
    UnexpectedValidationError = ValidationCommandFailedUnexpectedly,
    BeldanixValidationDataIsNull = ValidationCommandDataNotInitialized,
    SomethingHasChanged = ValidationCommandConfigurationNotCompleted,
    /// <summary>
    /// BeldanixConfig9000 and SomethingHasChanged both equal
    /// ValidationCommandConfigurationNotCompleted, so comparing against either one matches the same
    /// errors.
    /// </summary>
    BeldanixConfig9000 = ValidationCommandConfigurationNotCompleted,
    FqdnHasChanged = ValidationCommandFqdnChanged,
    BeldanixConfigInconclusive = ValidationCommandFqdnChanged,
    NoServerCertificateInstalled = ValidationCommandCertificateNotInstalled,
    BeldanixConfig9012 = ValidationCommandCertificateNotInstalled,
    RemoteConnectorIsEnabledAndHostIsIncorrectlyConfigured = ValidationCommandConfigureRc,
    BeldanixConfig9100 = ValidationCommandConfigureRc,
    RemoteConnectorIsDisabledAndHostIsIncorrectlyConfigured = ValidationCommandConfigureRcLater,
    BeldanixConfig9200 = ValidationCommandConfigureRcLater,
    BeldanixTlsModeUnknown = ValidationCommandRunConfigWizard,
    BeldanixConfigNotFound = ValidationCommandRunConfigWizard,
    BeldanixConfigInvalid = RemoteConnectorValidation,
    UnexpectedFqdnValidationError = FqdnValidationFailedUnexpectedly,
    FqdnValidationDataIsNull = FqdnValidationDataNotInitialized,
    FqdnValidationFqdnHasChanged = FqdnValidationFqdnChanged,
    BeldanixConfig9300 = FqdnValidationFqdnChanged,
    CertificatAlmostExpired = CertificateAlmostExpired,
    CertificateErrorSslFailed = PrivateKeyNotFound,
    CertificateError2116 = InvalidCertificateFile,
    CertificatErrorRemoteConnection = GetCertificateInfoFromFileFailed,
    /// <summary>
    /// FqdnError equals ValidationFailed, which is a separate code from the Fqdn validation members
    /// above.
    /// </summary>
    FqdnError = ValidationFailed
}

#endregion
/// <summary>
/// FluentResults error that carries an ErrorCode, so callers can branch on the code rather than
/// parse the message text.
/// </summary>
public class BeldanixError : Error
{
    #region Constructors

    /// <summary>
    /// The message goes to the base Error; the code stays fixed after construction.
    /// </summary>
    public BeldanixError(ErrorCode errorCode, string errorMessage) : base(errorMessage)
    {
        ErrorCode = errorCode;
    }

    #endregion

    #region Public Properties

    public ErrorCode ErrorCode { get; }

    #endregion
}
}
