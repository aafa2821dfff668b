namespace Beldanix.Desktop.Enums
{
    /// <summary>
    /// Keys of the parameters passed to and returned from the dialogs.
    /// </summary>
    public enum DialogParams
    {
        CertificateFile,
        Password,
        ValidationResult,
        InitFailed
    }
}
