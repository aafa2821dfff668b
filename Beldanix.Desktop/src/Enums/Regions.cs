namespace Beldanix.Desktop.Enums
{
    /// <summary>
    /// Region names of the shell (navigation and content) and of the certificate views.
    /// </summary>
    public enum Regions
    {
        NavigationRegion,
        ContentRegion,
        AutoCertRegion,
        ManualCertRegion
    }
}
