namespace RenviLix.ChangeManagement.Logging
{
    /// <summary>
    /// Names written as the acting user of change log entries that no administrator caused.
    /// </summary>
    public static class ChangeLogSource
    {
        /// <summary>Changes the service makes on its own (licence changes, housekeeping, provisioning tasks).</summary>
        public const string System = "System";
    }
}
