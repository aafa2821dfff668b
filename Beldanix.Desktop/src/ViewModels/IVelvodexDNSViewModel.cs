namespace Beldanix.Desktop.ViewModels
{
    /// <summary>
    /// What the VelvodexDNS view reads from its view model.
    /// </summary>
    public interface IVelvodexDNSViewModel
    {
        bool FqdnSuccessfulRequested { get; set; }

        bool DnsRegistrationAvailable { get; set; }
    }
}
