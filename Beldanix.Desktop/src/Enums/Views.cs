namespace Beldanix.Desktop.Enums
{
    /// <summary>
    /// The wizard's views; the name is the one a view is registered and navigated under.
    /// </summary>
    public enum Views
    {
        Welcome,
        ServerName,
        OwnServer,
        VelvodexDNS,
        AutoCertificate,
        ManualCertificate,
        CertificateDisplay,
        Provisioning,
        RemoteConnectorAccess,
        RemoteConnectorCertificate,
        Summary
    }
}
