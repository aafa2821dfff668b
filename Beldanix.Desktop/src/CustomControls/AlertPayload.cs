namespace Beldanix.Desktop.CustomControls
{
    /// <summary>
    /// Text, severity and display time of an alert raised for the main window's banner.
    /// </summary>
    public class AlertPayload
    {
        public AlertPayload(string message, AlertStates alertState, FadeOutDelay fadeOutDelay)
        {
            Message = message;
            AlertState = alertState;
            FadeOutDelay = fadeOutDelay;
        }

        public string Message { get; }

        public AlertStates AlertState { get; }

        public FadeOutDelay FadeOutDelay { get; }
    }
}
