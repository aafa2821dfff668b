namespace Beldanix.Desktop.ViewModels
{
    /// <summary>
    /// What the OwnServer view reads from its view model.
    /// </summary>
    public interface IOwnServerViewModel
    {
        bool ServernameSuccessfullyTested { get; set; }
    }
}
