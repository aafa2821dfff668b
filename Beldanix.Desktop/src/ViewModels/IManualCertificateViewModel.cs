namespace Beldanix.Desktop.ViewModels
{
    /// <summary>
    /// What the ManualCertificate view reads from its view model.
    /// </summary>
    public interface IManualCertificateViewModel
    {
        bool CertificateSuccessfulSelected { get; set; }

        bool CertificateSuccessfullyInstalled { get; set; }
    }
}
