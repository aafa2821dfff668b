/*
 * Two option enums for a network target: what to do with an oversized message, and what to do when
 * the connection count overflows.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace NLog.Targets
{
    public enum NetworkTargetOverflowAction
    {
        Error,

        Split,

        Discard
    }

    public enum NetworkTargetConnectionsOverflowAction
    {
        AllowNewConnnection,
        DiscardMessage,
        Block
    }
}
