namespace Beldanix.Desktop.Enums
{
    /// <summary>
    /// Keys of the parameters passed on navigation.
    /// </summary>
    public enum NavigationParameterKey
    {
        CertificateInfo
    }
}
