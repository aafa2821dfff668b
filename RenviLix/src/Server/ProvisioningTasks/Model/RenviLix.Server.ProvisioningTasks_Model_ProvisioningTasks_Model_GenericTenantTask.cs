/*
 * Holds a tenant task's id, type, state and timestamps; TaskResult and FinishedAt are nullable, so
 * they can be left unset.
 */
using System;

namespace RenviLix.Server.ProvisioningTasks.Model
{
    public class GenericTenantTask
    {
        public int TaskId { get; set; }
        public TaskModel TaskType { get; set; }
        public TaskState TaskState { get; set; }
        public TaskResult? TaskResult { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string AdditionalInformation { get; set; }
    }
}
