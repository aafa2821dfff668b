/*
 * Converts a ProvisioningTask into a ProvisioningTaskDto by copying each field across by name,
 * with no transformation, filtering or validation.
 */
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    internal static class ProvisioningTaskExtensions
    {
        /// <summary>
        /// Calling this on a null task throws NullReferenceException at the first member read,
        /// because the extension method does no null check.
        /// </summary>
        public static ProvisioningTaskDto ToDto(this ProvisioningTask task)
        {
            return new ProvisioningTaskDto
            {
                Id = task.Id,
                TaskType = task.TaskType,
                TaskState = task.TaskState,
                TaskResult = task.TaskResult,
                Item = task.Item,
                RequestDocument = task.RequestDocument,
                ResponseDocment = task.ResponseDocment,
                BackEndTaskId = task.BackEndTaskId,
                CreatedAt = task.CreatedAt,
                SentAt = task.SentAt,
                FinishedAt = task.FinishedAt,
                Description = task.Description,
                DisplayResult = task.DisplayResult,
                History = task.History
            };
        }
    }
}
