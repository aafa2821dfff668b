/*
 * Three named overflow choices for an event log target: truncate, split or discard.
 */
namespace NLog.Targets
{
    public enum EventLogTargetOverflowAction
    {
        Truncate,

        Split,

        Discard,
    }
}
