/*
 * Task outcomes as combinable bit flags; All sets the low 24 bits.
 */
using System;

namespace RenviLix.Server.ProvisioningTasks.Model
{
    [Flags]
    public enum TaskResult
    {
        Succeeded = 1,
        Failed = 2,
        Canceled = 4,
        All = 0xFFFFFF
    }
}
