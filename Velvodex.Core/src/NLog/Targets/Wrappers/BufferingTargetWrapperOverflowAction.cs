/*
 * Two overflow choices for a buffering wrapper: flush or discard.
 */
namespace NLog.Targets.Wrappers
{
    public enum BufferingTargetWrapperOverflowAction
    {
        Flush,

        Discard
    }
}
