namespace RenviLix.Transport
{
    /// <summary>
    /// Defines the <see cref="DChannelNode" />
    /// </summary>
    public enum DChannelNode
    {
        /// <summary>
        /// Defines the NT
        /// </summary>
        NT = 0,

        /// <summary>
        /// Defines the TE
        /// </summary>
        TE = 1,
    }
}
