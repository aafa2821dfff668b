namespace FaxConfigProgress
{
    /// <summary>
    /// Method prototype for adding task strings to the UI.
    /// </summary>
    /// <param name="iStep">The current task being executed.</param>
    /// <param name="strMessage">The current task to be added to the UI.</param>
    public delegate void SetStepDelegate(int iStep, string strMessage);
}
