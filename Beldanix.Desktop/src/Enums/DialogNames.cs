namespace Beldanix.Desktop.Enums
{
    /// <summary>
    /// Names the dialogs are registered and opened under.
    /// </summary>
    public enum DialogNames
    {
        ShowResetAndCloseDialog,
        ShowNotifyAndCloseDialog,
        CertificatePasswordDialog,
        StartupDialog
    }
}
