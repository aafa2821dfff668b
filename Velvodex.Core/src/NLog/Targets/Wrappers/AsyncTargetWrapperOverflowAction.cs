/*
 * Three overflow choices for an async target wrapper: grow, discard or block.
 */
namespace NLog.Targets.Wrappers
{
    public enum AsyncTargetWrapperOverflowAction
    {
        Grow,

        Discard,

        Block
    }
}
