namespace Beldanix.Desktop.ViewModels
{
    /// <summary>
    /// What the AutoCertificate view reads from its view model.
    /// </summary>
    public interface IAutoCertificateViewModel
    {
        bool CertificateSuccessfulCreated { get; set; }
    }
}
