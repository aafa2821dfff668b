/// <summary>
/// Levels of the trace messages (VGglobal.global_log_to_file): a message is written when its level is at most the
/// level configured for the module.
/// </summary>
public static class LogSeverity
{
    /// <summary>Errors, written at every configured level.</summary>
    public const long Error = 0;
}
