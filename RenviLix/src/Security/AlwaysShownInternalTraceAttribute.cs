using System;

namespace RenviLix.Security
{
    /// <summary>
    /// Marks a method whose trace lines are written even when internal (verbose) tracing of its
    /// class is off; a marker for the tracing, it changes nothing at run time by itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true)]
    public sealed class AlwaysShownInternalTraceAttribute : Attribute
    {
    }
}
