namespace Beldanix.Desktop.CustomControls
{
    /// <summary>
    /// Severity of the alert banner of the main window.
    /// </summary>
    public enum AlertStates
    {
        Info,
        Warning,
        Error
    }
}
