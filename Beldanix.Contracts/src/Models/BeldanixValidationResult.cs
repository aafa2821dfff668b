/*
 * Several names are aliases that share a value: Error equals NotInitialized (5), and ServerChanged
 * equals ConfigurationNotCompleted (1).
 */
namespace Beldanix.Contracts.Models
{
#region Enums

public enum BeldanixValidationResult
{
    Ok,
    ConfigurationNotCompleted,
    FqdnChanged,
    CertificateNotInstalled,
    RunConfigWizard,
    NotInitialized,
    Error = NotInitialized,
    ServerChanged = ConfigurationNotCompleted,
    NoServerCertificateInstalled = CertificateNotInstalled,
    BeldanixTlsModeUnknown = RunConfigWizard
}

#endregion
}
