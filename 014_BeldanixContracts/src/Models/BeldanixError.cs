namespace Beldanix.Contracts.Models
{
using FluentResults;

#region Enums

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
    InvalidCertificateFile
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
