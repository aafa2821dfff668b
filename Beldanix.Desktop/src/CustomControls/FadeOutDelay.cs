namespace Beldanix.Desktop.CustomControls
{
    /// <summary>
    /// How long the alert banner stays: Min 5 s, Medium 10 s, Max 15 s.
    /// </summary>
    public enum FadeOutDelay
    {
        Min,
        Medium,
        Max
    }
}
