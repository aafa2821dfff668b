/*
 * Task lifecycle states as bit flags that can be combined in one value; All sets the low 24 bits.
 */
using System;

namespace RenviLix.Server.ProvisioningTasks.Model
{
    [Flags]
    public enum TaskState
    {
        Scheduled = 1,
        Active = 2,
        Finished = 4,
        FinishedAndConfirmed = 8,
        WaitingToBeScheduled = 16,
        All = 0xFFFFFF,
    }
}
