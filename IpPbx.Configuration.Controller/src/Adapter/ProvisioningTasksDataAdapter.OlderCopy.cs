/*
 * Stores and queries provisioning tasks and the single AudioCodes Live Platform configuration
 * through Entity Framework contexts. Each method opens its own short-lived context: CreateContext
 * for the main database, CreateGlobalSettingsContext for global settings. No state is shared
 * between calls, and returned entities outlive their context. Tasks are queued in state Waitning
 * and linked to ports or public numbers through link rows; the feeder updates them through
 * SetProvisioningTaskState and SetProvisioningResponse. Platform changes are reported to the
 * caller's onChange callback as ChangeInfo records, and every exception is passed through
 * HandleException before it is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using IpPbx.Cloud.RegistrationApi;
using IpPbx.Configuration.Controller.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity;
using System.Text;
using IpPbx.Configuration.Controller.Model.Extensions;
using VelbeNo.Certificate;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Derives from Common.Controller, which supplies CreateContext, CreateGlobalSettingsContext
    /// and HandleException. Every public method wraps its work in a try block and throws whatever
    /// HandleException returns, so callers see the converted exception rather than the raw one.
    /// </summary>
    public class ProvisioningTasksDataAdapter : Common.Controller
    {
        #region Constructors

        public ProvisioningTasksDataAdapter()
        {
        }

        public ProvisioningTasksDataAdapter(string connectionString)
            : base( connectionString )
        {
            ConnectionString = connectionString;
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Gets all provisioning tasks whose state contains the given flags
        /// </summary>
        public List<Model.ProvisioningTask> GetProvisioningTasks(ProvTaskState taskState)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The context is only read here, so automatic change detection is switched
                    // off; the returned entities are never written back through it.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // A task matches when every bit set in taskState is also set in its TaskState.
                    // Asking for Completed returns tasks whose state contains Completed, and a
                    // zero value matches every task.
                    return context.ProvisioningTasks.Where(x => x.TaskState.HasFlag(taskState)).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets count of all not finishd (not Completed) tasks
        /// </summary>
        public int GetProvisioningTaskNotFinishedCount()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Uses the same flag test as GetProvisioningTasks, negated: any task whose
                    // state lacks the Completed bits is counted.
                    return context.ProvisioningTasks.Count(x => !x.TaskState.HasFlag(ProvTaskState.Completed));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets provisioning task by id 
        /// </summary>
        public Model.ProvisioningTask GetProvisioningTask(int taskId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Returns null when no task has this id.
                    return context.ProvisioningTasks.FirstOrDefault(x => x.Id == taskId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the provisioning task info of a port
        /// </summary>
        public ProvisioningTaskDto GetProvisioningInfoForPort(int portId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // The port is reached through the PortProvisionings link rows. If several
                    // tasks link to the port, whichever one the database yields first is taken.
                    var task = context.ProvisioningTasks.FirstOrDefault(x => x.PortProvisionings.Any(p => p.PortId == portId));

                    // Mapped to a DTO while the context is still open; null when no task is linked
                    // to the port.
                    return task?.ToDto();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }




        /// <summary>
        /// Add new PortProvisioningTask
        /// </summary>
        public void AddPortProvisioningTask(int portId, string portName, string requestDocument,
            string responseDocument)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Check the port provisionings. If there is something existing for this port, then we set the state to canceled
                    var history = new StringBuilder();
                    // requestDocument must be JSON whose root is an object, because it is read
                    // into a JObject and its ProcessStep property is set before it is stored.
                    JObject requestDocDeserialized = JsonConvert.DeserializeObject<JObject>(requestDocument);
                    // ProcessStep starts as "InitialCreate"; a replaced task below sets "Update" or
                    // "Retry" instead.
                    requestDocDeserialized["ProcessStep"] = "InitialCreate";
                    // Runs only when the port has at least one linked task that is not Completed.
                    // All links of the port are then collected, including links to completed
                    // tasks.
                    if (context.PortProvisionings.Any(x => x.PortId == portId && x.ProvisioningTask.TaskState != ProvTaskState.Completed))
                    {
                        var provitions = context.PortProvisionings.Where(x => x.PortId == portId).ToList();
                        provitions.ForEach(x =>
                        {
                            // Each link row is resolved to its task. A link whose task cannot be
                            // found is skipped and adds nothing to the history.
                            var provitioning = context.ProvisioningTasks.FirstOrDefault(t => t.Id == x.ProvisioningTasksId);
                            if (provitioning == null)
                                return;

                            // The old task's history and its DisplayResult line are carried into
                            // the new task, so the record of attempts for the port builds up:
                            // history "A" plus a newline, followed by result "B", gives "A", "B",
                            // each on its own line.
                            history.Append(provitioning.History);
                            history.AppendLine(provitioning.DisplayResult);

                            // The replaced task row stays in the table, marked Canceled; only its
                            // link to the port is removed below.
                            provitioning.TaskState = ProvTaskState.Canceled;
                            // When several tasks are replaced, the one handled last decides the
                            // step: a successful result gives "Update", any other result gives
                            // "Retry".
                            requestDocDeserialized["ProcessStep"] = provitioning.TaskResult == ProvTaskResult.Success
                                ? "Update"
                                : "Retry";
                        });
                        // Link rows are only marked for deletion here. They reach the database,
                        // together with every other change, in the single SaveChanges at the end.
                        context.PortProvisionings.RemoveRange(provitions);
                    }

                    // If the last task was completed, we cleanup as well
                    if (context.PortProvisionings.Any(x => x.PortId == portId && x.ProvisioningTask.TaskState == ProvTaskState.Completed))
                    {
                        // All links of the port are gathered again, this time for the case of a
                        // completed task.
                        var provitions = context.PortProvisionings.Where(x => x.PortId == portId).ToList();
                        provitions.ForEach(x =>
                        {
                            var provitioning = context.ProvisioningTasks.FirstOrDefault(t => t.Id == x.ProvisioningTasksId);
                            if (provitioning == null)
                                return;

                            history.Append(provitioning.History);
                            history.AppendLine(provitioning.DisplayResult);

                            // Unlike in the branch above, the completed task row itself is deleted
                            // rather than canceled.
                            context.ProvisioningTasks.Remove(provitioning);
                            requestDocDeserialized["ProcessStep"] = provitioning.TaskResult == ProvTaskResult.Success
                                ? "Update"
                                : "Retry";
                        });
                        context.PortProvisionings.RemoveRange(provitions);
                    }
                    // The edited JSON replaces the caller's request string, so the stored document
                    // carries the chosen ProcessStep.
                    requestDocument = JsonConvert.SerializeObject(requestDocDeserialized);
                    // The new task starts as a Create task in state Waitning and carries the
                    // collected history of the tasks it replaces.
                    var task = context.ProvisioningTasks.Add(new Model.ProvisioningTask
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = ProvTaskType.Create,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.Waitning,
                        Item = portName,
                        History = history.ToString()
                    });
                    // The link refers to the task object rather than to an id, so EF fills in the
                    // key when both rows are inserted by the SaveChanges that follows.
                    context.PortProvisionings.Add(new PortProvisioning() { PortId = portId, ProvisioningTask = task});
                    // The cancellations, the removals and the new task with its link are all saved
                    // in one call. If that call fails, the port's earlier tasks stay as they were
                    // in the database.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Add new PublicNumberProvisioningTask
        /// </summary>
        public void AddPublicNumberProvisioningTask(int publicNumberId, string number, string userPrincipalName,
            string requestDocument, string responseDocument, ProvTaskType taskType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Unlike port tasks, earlier tasks for the same number are neither canceled
                    // nor removed. The new task, carrying the user principal name, and its link
                    // row are simply added.
                    var task = context.ProvisioningTasks.Add(new Model.ProvisioningTask
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = taskType,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.Waitning,
                        Item = number,
                        UserPrincipalName = userPrincipalName
                    });
                    // The link refers to the task object, so its key is filled in when both rows
                    // are saved together.
                    context.PublicNumberProvisionings.Add(new PublicNumberProvisioning { PublicNumberId = publicNumberId, ProvisioningTask = task });
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Queues a task with no port or number link. Item only labels the task, so no link row
        /// ties it to anything.
        /// </summary>
        public void AddProvisioningTask(string item, string requestDocument, string responseDocument, ProvTaskType taskType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.ProvisioningTasks.Add(new Model.ProvisioningTask
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = taskType,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.Waitning,
                        Item = item,
                    });
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Cancels all tasks which are not completed at the moment
        /// </summary>
        /// <returns>How many canceled tasks</returns>
        public int CancelAllTasks()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Everything that is not Completed is selected, including tasks that are
                    // already canceled, so those are set to Canceled again.
                    var tasks = context.ProvisioningTasks.Where(t => t.TaskState != ProvTaskState.Completed);
                    tasks.ToList().ForEach(t => t.TaskState = ProvTaskState.Canceled);
                    context.SaveChanges();

                    // Count() runs the query again after saving. Canceled tasks still differ from
                    // Completed, so the result equals the number of tasks touched above.
                    return tasks.Count();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Used by the Feeder Task to update the Status of the task
        /// </summary>
        public void SetProvisioningTaskState(int id, ProvTaskState state, string displayResult, int? backendTaskId = null, ProvTaskResult? result = null)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // An unknown id is ignored without error.
                    var task = context.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task == null)
                        return;
                    // FinishedAt is stamped only on the change into Completed, so repeated
                    // Completed reports keep the first finish time.
                    if (state == ProvTaskState.Completed && task.TaskState != ProvTaskState.Completed)
                        task.FinishedAt = DateTimeOffset.Now;
                    task.TaskState = state;
                    // A null or empty displayResult leaves the previous text in place.
                    if (!string.IsNullOrEmpty(displayResult))
                        task.DisplayResult = displayResult;
                    // Passing a backend task id marks the task as sent and stamps SentAt with the
                    // current time. GetFollowingDayOneProvisioningTask compares tasks by this
                    // value.
                    if (backendTaskId.HasValue)
                    {
                        task.BackEndTaskId = backendTaskId.Value;
                        task.SentAt = DateTimeOffset.Now;
                    }
                    // result is written only when it is given, so a plain state update keeps the
                    // earlier TaskResult.
                    if (result.HasValue)
                        task.TaskResult = result.Value;
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Used to update the Response document of the task
        /// </summary>
        public void SetProvisioningResponse(int id, string document, string errorText)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var task = context.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task != null)
                    {
                        // Both fields are overwritten exactly as given, so a null errorText clears
                        // DisplayResult here, unlike in SetProvisioningTaskState.
                        task.ResponseDocment = document;
                        task.DisplayResult = errorText;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes the provisioning task with the given id
        /// </summary>
        public void RemoveProvisioningTask(int id)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var task = context.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    // Removing an unknown id does nothing.
                    if (task != null)
                    {
                        context.ProvisioningTasks.Remove(task);
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes all tasks which are not contained in the id's list. Returns number of deleted tasks.
        /// </summary>
        public int RemoveAllProvisioningTasksBut(int[] ids)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Every task whose id is not in the list is removed, so an empty array removes
                    // all tasks. The count is taken before SaveChanges.
                    var count = context.ProvisioningTasks.RemoveRange(context.ProvisioningTasks.Where(x => !ids.Contains(x.Id))).Count();
                    context.SaveChanges();

                    return count;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Used to get the following active day-1 provisioning task for a certain day-1 provisioning task (already in progress).
        /// </summary>
        public Model.ProvisioningTask GetFollowingDayOneProvisioningTask(int id)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The given task is read only for its SentAt value.
                    var task = context.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    // Returns null when the given task does not exist. Otherwise it returns
                    // another non-Completed Create task sent after this one; no order is applied,
                    // so with several candidates any of them may be returned.
                    if (task == null)
                        return null;
                    else
                        return context.ProvisioningTasks.FirstOrDefault(x => x.Id != id && x.TaskType == ProvTaskType.Create
                                    && x.TaskState != ProvTaskState.Completed && x.SentAt > task.SentAt);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// identifies all public number VIEW entries with TeamsNumber = true and no oid set (oid must have been deleted before reaching this point)
        /// </summary>
        /// <returns>Getting the list of all numbers not in Teams</returns>
        public List<PublicNumberProvisioningViewEntry> GetPublicNumbersRequiringAttention()
        {
            try
            {
                // The list is created up front, so callers receive an empty list rather than null
                // when nothing matches.
                var result = new List<PublicNumberProvisioningViewEntry>();
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Without at least one enabled port in a TeamsProxy bundle, nothing is
                    // reported.
                    if (!context.Ports.Any(x=>x.PortBundle.PortBundleType == PortBundleType.TeamsProxy && x.Enabled == true))
                        return result;
                    // First group: numbers that are not Teams numbers or have no feature, carry no
                    // oid, and whose linked task is a non-Delete task that completed without
                    // success.
                    result.AddRange(context.PublicNumberProvisioningView.Where(x =>
                        (!x.IsTeamsNumber || x.FeatureId == null) &&
                        x.Oid == null &&
                        x.ProvisioningTasksId != null &&
                        x.TaskType != ProvTaskType.Delete
                        && x.TaskState == ProvTaskState.Completed &&
                        x.TaskResult != ProvTaskResult.Success));

                    // Second group: Teams numbers with a feature and an oid that either have no
                    // task at all, or whose non-Delete task completed without success. The groups
                    // cannot overlap, because the first needs a null Oid and the second a set one,
                    // so no entry is added twice.
                    result.AddRange(context.PublicNumberProvisioningView.Where(x =>
                        (x.IsTeamsNumber && x.FeatureId != null && x.Oid != null) &&
                        (x.ProvisioningTasksId == null ||
                         (x.TaskType != ProvTaskType.Delete
                         && x.TaskState == ProvTaskState.Completed && x.TaskResult != ProvTaskResult.Success))));


                }

                return result;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the list of abandoned day-2 number provisioning tasks
        /// </summary>
        public List<AbandonedPublicNumberProvisioningTask> GetAbandonedNumberProvisioningTasks()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Reads the whole set of abandoned tasks without any filter.
                    return context.AbandonedPublicNumberProvisioningTasks.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Returns only view rows that carry an Oid.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry> GetPublicNumbersProvisioningView()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.PublicNumberProvisioningView.Where(x => x.Oid != null).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns every view row, including rows without an Oid.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry> GetPublicNumbersProvisioningCompleteView()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.PublicNumberProvisioningView.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Provisioned means a Teams number with a non-empty FeatureId and an Oid, whose task
        /// completed successfully.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry> GetProvisionedPublicNumbers()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.PublicNumberProvisioningView.Where(x => (x.IsTeamsNumber &&
                                                                              x.FeatureId != Guid.Empty &&
                                                                              x.Oid != null &&
                                                                              x.TaskResult == ProvTaskResult.Success &&
                                                                              x.TaskState == ProvTaskState.Completed)).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetProvisionedPublicNumberCount()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Uses the same filter as GetProvisionedPublicNumbers; the two must be changed
                    // together so that the count matches the list.
                    return context.PublicNumberProvisioningView.Count(x => (x.IsTeamsNumber &&
                                                                              x.FeatureId != Guid.Empty &&
                                                                              x.Oid != null &&
                                                                              x.TaskResult == ProvTaskResult.Success &&
                                                                              x.TaskState == ProvTaskState.Completed));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public PublicNumberProvisioningViewEntry GetPublicNumberProvisioningTask(int taskId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Looks up by task id, not by number id; returns null when no view row
                    // references the task.
                    return context.PublicNumberProvisioningView.FirstOrDefault(x => x.ProvisioningTasksId == taskId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Creates or updates the single platform row from config, then replaces its credentials
        /// when config supplies new ones. Every step is reported through onChange as it happens.
        /// </summary>
        public void PutAudioCodesLivePlatform(X509Certificate2 encryptionCert, AudioCodesLivePlatformConfiguration config, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // MsApplicationId is required and is checked before anything is read.
                    if (config.MsApplicationId == null)
                        throw new SArgumentException("MsApplicationId is not set");

                    var federation = context.FederationEndpoints.FirstOrDefault(x => x.EndpointType == FederationEndpointType.EntraId);
                    // The tenant id is taken from the DomainId of the EntraId federation endpoint.
                    // A missing endpoint, or a DomainId that is not a GUID, stops the method with
                    // SArgumentException.
                    if (federation == null || !Guid.TryParse(federation.DomainId, out var msTenantId))
                    {
                        throw new SArgumentException("MS EntraId Federation is not configured! It is not possible to configure Audio Codes Live Platform.");
                    }

                    // Only one platform row is expected; the first one found is the one created or
                    // updated.
                    var platformConfig = context.AudioCodesLivePlatforms.FirstOrDefault();
                    if (platformConfig == null)
                    {
                        // Add returns the entity, which is kept in platformConfig so the
                        // credentials step below can attach to it.
                        platformConfig = context.AudioCodesLivePlatforms.Add(new Model.AudioCodesLivePlatform
                        {
                            MsApplicationId = config.MsApplicationId.Value,
                            MsTenantId = msTenantId,
                            CustomerGuid = config.CustomerGuid,
                            PublicIpAddress = config.PublicIpAddress
                        });
                        // A new row is reported by this single record alone, because the change
                        // loop below looks only at modified or deleted rows.
                        onChange(new ChangeInfo
                        {
                            ItemId = 1,
                            Type = KindOfChange.AudioCodesLivePlatformSet,
                            ItemName = "AudioCodesLivePlatform",
                            ItemAttributeName = "MsApplicationId",
                            ParentName = string.Empty,
                            NewValue = msTenantId.ToString(),
                            OldValue = ""
                        });
                    }
                    else
                    {
                        // An existing row is updated in place, and the tenant id is refreshed from
                        // the federation endpoint on every call.
                        platformConfig.MsApplicationId = config.MsApplicationId.Value;
                        platformConfig.MsTenantId = msTenantId;
                        platformConfig.CustomerGuid = config.CustomerGuid;
                        platformConfig.PublicIpAddress = config.PublicIpAddress;
                    }
                    // Entries() runs change detection, so edited properties show up as Modified
                    // here. A newly added row is in the Added state and is not reported by this
                    // loop. Only the changed properties of a modified row are reported. The
                    // records are sent before SaveChanges, so they go out even if saving fails.
                    foreach (var entry in context.ChangeTracker.Entries<Model.AudioCodesLivePlatform>().Where(x => x.State == EntityState.Modified || x.State == EntityState.Deleted))
                    {
                        foreach (var prop in entry.CurrentValues.PropertyNames)
                        {
                            // Deleted entries bypass this test, so every property of a deleted row
                            // would be reported.
                            if (entry.State == EntityState.Modified && !entry.Property(prop).IsModified)
                                continue;

                            onChange(new ChangeInfo
                            {
                                ItemId = 1,
                                Type = KindOfChange.AudioCodesLivePlatformChanged,
                                ItemName = "AudioCodesLivePlatform",
                                ItemAttributeName = prop,
                                ParentName = string.Empty,
                                NewValue = entry.CurrentValues[prop]?.ToString(),
                                OldValue = entry.OriginalValues[prop]?.ToString()
                            });
                        }
                    }
                    // Saved before the credentials step, so the platform settings stay stored even
                    // if creating the credentials fails afterwards.
                    context.SaveChanges();
                    // Credentials are replaced only when they are supplied; a null value keeps the
                    // current credentials.
                    if (config.ServiceCredentials != null)
                    {
                        // The record masks both values with asterisks, so no secret enters the
                        // change log.
                        if (SetServiceCredentials(encryptionCert, context, platformConfig, config.ServiceCredentials))
                            onChange(new ChangeInfo
                            {
                                ItemId = 1,
                                Type = KindOfChange.AudioCodesLivePlatformCredentialsSet,
                                ItemName = "AudioCodesLivePlatform",
                                ItemAttributeName = "EntraId Credentials",
                                ParentName = string.Empty,
                                NewValue = "*****",
                                OldValue = "*****"
                            });
                    }

                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        public AudioCodesLivePlatformConfiguration GetAudioCodesLivePlatformConfiguration(string publicIpAddress)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    // May be null when nothing is configured; then only the detected address is
                    // filled in.
                    var platformConfig = context.AudioCodesLivePlatforms.FirstOrDefault();
                    // PublicIpAddress falls back to the detected address when none is stored.
                    // Credentials are described only by user name, type, certificate expiry and
                    // thumbprint; the password is not read.
                    var result = new AudioCodesLivePlatformConfiguration
                    {
                        MsApplicationId = platformConfig?.MsApplicationId,
                        CustomerGuid = platformConfig?.CustomerGuid,
                        PublicIpAddress = platformConfig?.PublicIpAddress ?? publicIpAddress,
                        DetectedPublicIpAddress = publicIpAddress,
                        ServiceCredentialsInfo = platformConfig != null ? context.ServiceCredentialView.Where(y => y.Id == platformConfig.CredentialsId).Select(y => new CredentialsConfigurationInfo
                        {
                            Username = y.UserName,
                            CredentialType = y.CredentialType,
                            CertificateExpirationDate = y.ExpirationDate,
                            CertificateThumbprint = y.CertificateThumbprint
                        }).FirstOrDefault() : null
                    };


                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Model.AudioCodesLivePlatform GetAudioCodesLivePlatform(out Model.Credentials credentials)
        {
            try
            {
                Model.AudioCodesLivePlatform entry;
                using (var context = CreateGlobalSettingsContext())
                {
                    // credentials is cleared first, so it is null on every path that returns
                    // early.
                    credentials = null;
                    entry = context.AudioCodesLivePlatforms.FirstOrDefault();
                    if (entry == null)
                        return null;
                    // Credentials are read from the global settings context through the id stored
                    // on the platform row.
                    if (entry.CredentialsId.HasValue)
                        credentials = context.CredentialsList.FirstOrDefault(x => x.Id == entry.CredentialsId.Value);
                }
                // For certificate credentials, the PFX bytes live in the main database's
                // Certificates table. They are found by thumbprint and attached to the credentials
                // object; if no certificate matches, AuthenticationCertificateData stays as it was
                // loaded.
                if (credentials?.CredentialType == CredentialType.X509CertificateBased)
                {
                    var thumbPrint = credentials.CertThumbprint;
                    using (var ipPbxContext = CreateContext())
                    {
                        var cert = ipPbxContext.Certificates.FirstOrDefault(x => x.CertificateThumbprint == thumbPrint);
                        if (cert != null)
                        {
                            credentials.AuthenticationCertificateData = cert.CertificateData;
                        }
                    }
                }

                return entry;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        

        public bool IsAudioCodesLivePlatformConfigured()
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // True when any platform row exists, whether or not credentials are set.
                    return context.AudioCodesLivePlatforms.Any();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        public bool DeleteAudioCodesLivePlatform(Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    var entry = context.AudioCodesLivePlatforms.FirstOrDefault();
                    if (entry == null)
                        return false;
                    // The deletion is reported before the row is removed and saved, so the record
                    // is sent even if saving then fails.
                    onChange(new ChangeInfo
                    {
                        ItemId = 1,
                        Type = KindOfChange.AudioCodesLivePlatformDeleted,
                        ItemName = "AudioCodesLivePlatform",
                        ItemAttributeName = "AudioCodesLivePlatform",
                        ParentName = string.Empty,
                        NewValue = "",
                        OldValue = "configured"
                    });
                    context.AudioCodesLivePlatforms.Remove(entry);

                    // True when SaveChanges affected at least one row.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Replaces the credentials linked to platformConfig, using the caller's global settings
        /// context for credentials and its own main-database context for certificates. Returns true
        /// or throws.
        /// </summary>
        bool SetServiceCredentials(X509Certificate2 encryptionCert, GlobalSettingsContext context, Model.AudioCodesLivePlatform platformConfig, CredentialsConfiguration credentialsConfiguration)
        {
            try
            {
                using (var ipPbxContext = CreateContext())
                {
                    // The old credentials row is only marked for removal here; the first
                    // SaveChanges below deletes it.
                    if (platformConfig.CredentialsId != null)
                        context.CredentialsList.RemoveRange(context.CredentialsList.Where(x => x.Id == platformConfig.CredentialsId.Value));
                    // The user name defaults to "None" when none is given.
                    var creds = new Model.Credentials()
                    {
                        UserName = credentialsConfiguration.Username ?? "None",
                        CredentialType = credentialsConfiguration.CredentialType
                    };
                    switch (creds.CredentialType)
                    {
                        case CredentialType.NotSet:
                            // NotSet is rejected, and any value outside the known cases falls to
                            // the default branch.
                            throw new ArgumentException($"Invalid credential type: {credentialsConfiguration.CredentialType}");
                        case CredentialType.UserNamePassword:
                            // The supplied password is stored encrypted with encryptionCert.
                            creds.SetPassword(encryptionCert, credentialsConfiguration.Password, false);
                            break;
                        case CredentialType.X509CertificateBased:
                            // For certificate credentials, a random 10-character password without
                            // special characters is generated. It is written back into the
                            // caller's configuration and also stored encrypted, because it
                            // protects the exported PFX.
                            credentialsConfiguration.Password = SRandomPassword.GenerateWithoutSpecialCharacters(10);
                            creds.SetPassword(encryptionCert, credentialsConfiguration.Password, false);
                            // The validity defaults to 365 days when ValidForDays is null.
                            var certGen = new X509CertGenerator()
                            {
                                ValiditySpan = TimeSpan.FromDays(credentialsConfiguration.ValidForDays ?? 365)
                            };
                            // The subject name carries the creation time in the sortable "s"
                            // format, so certificates created at different seconds get different
                            // names.
                            certGen.SetDistinguishedNames("EntraIdAuth_" + DateTimeOffset.Now.ToString("s"), string.Empty, string.Empty,
                                string.Empty, string.Empty, string.Empty, new List<string>());
                            // Exportable is needed so the private key can be exported into the PFX
                            // below; MachineKeySet and PersistKeySet keep the key in the machine
                            // key store.
                            var cert = certGen.CreateSelfSignedCert(X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                            if (cert == null)
                            {
                                throw new SystemException("No certificate created");
                            }
                            
                            // The credentials refer to the certificate only by its thumbprint,
                            // which GetAudioCodesLivePlatform uses to find the certificate data
                            // again.
                            creds.CertThumbprint = cert.Thumbprint;
                            var certEntry = new Model.Certificate()
                            {
                                CertificateThumbprint = cert.Thumbprint,
                                CertificateData = cert.Export(X509ContentType.Pfx,
                                    credentialsConfiguration.Password),
                                ExpirationDate = cert.NotAfter
                            };
                            ipPbxContext.Certificates.Add(certEntry);
                            // The certificate is saved to the main database at once, apart from
                            // the credentials, so it stays stored even if the later saves fail.
                            ipPbxContext.SaveChanges();
                            // The PFX bytes are handed back through the caller's configuration
                            // object.
                            credentialsConfiguration.CertificateData = certEntry.CertificateData;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("CredentialType", credentialsConfiguration.CredentialType, null);
                    }

                    // The first save inserts the credentials, commits the removal of the old row
                    // and lets the database assign creds.Id; the second save stores that id on the
                    // platform row.
                    creds = context.CredentialsList.Add(creds);
                    context.SaveChanges();
                    platformConfig.CredentialsId = creds.Id;
                    context.SaveChanges();


                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Updates the IsTeamsNumber flag of the public numbers of the user identified in the status
        /// </summary>
        /// <param name="status">updated status from the backend</param>
        /// <param name="onChange">action to be used when registering changes in the subscriber archive</param>
        public PublicNumberProvisioningViewEntry PutPublicNumberProvisioningStatus(PublicNumberProvisioningStatus status, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Looked up by both user and number; returns null when the pair has no view
                    // row.
                    var entry = context.PublicNumberProvisioningView.FirstOrDefault(x => x.UserId == status.UserId && x.PublicNumberId == status.PublicNumberId);
                    if (entry == null)
                        return null;

                    // When the flag already matches, the entry is returned as it is: no records
                    // are sent and nothing is saved.
                    if (entry.IsTeamsNumber == status.IsTeamsNumber)
                        return entry;
                    // Setting the flag clears it on all of the user's other numbers, so a user
                    // keeps at most one Teams number; clearing it touches only this number.
                    // Example: a user with numbers 10 and 11, where 11 is flagged, gets a status
                    // for 10 with true, so 10 becomes true and 11 false.
                    var otherPublicNumbers = status.IsTeamsNumber
                        ? context.PublicNumberProvisioningView.Where(x =>
                                x.UserId == status.UserId && x.PublicNumberId != status.PublicNumberId)
                            .Select(x => x.PublicNumberId).ToList()
                        : new List<int>();

                    foreach (var publicNumber in context.PublicNumbers.Where(x =>
                                 x.PublicNumberID == entry.PublicNumberId))
                    {
                        // Each change is recorded with the stored old value before that value is
                        // overwritten.
                        onChange(new ChangeInfo
                        {
                            Type = KindOfChange.PublicNumberChanged,
                            ItemId = publicNumber.PublicNumberID,
                            ItemName = publicNumber.Number,
                            ItemAttributeName = "IsTeamsNumber",
                            ParentName = "PublicNumber",
                            OldValue = publicNumber.IsTeamsNumber.ToString(),
                            NewValue = status.IsTeamsNumber.ToString()
                        });
                        publicNumber.IsTeamsNumber = status.IsTeamsNumber;
                    }

                    foreach (var publicNumber in context.PublicNumbers.Where(x =>
                                 otherPublicNumbers.Contains(x.PublicNumberID)))
                    {
                        // Every other number of the user gets a record with its old value,
                        // whatever that value was.
                        onChange(new ChangeInfo
                        {
                            Type = KindOfChange.PublicNumberChanged,
                            ItemId = publicNumber.PublicNumberID,
                            ItemName = publicNumber.Number,
                            ItemAttributeName = "IsTeamsNumber",
                            ParentName = "PublicNumber",
                            OldValue = publicNumber.IsTeamsNumber.ToString(),
                            NewValue = false.ToString()
                        });
                        publicNumber.IsTeamsNumber = false;
                    }

                    // One save stores all the flag changes together.
                    context.SaveChanges();

                    // The view is read again after saving, so the caller sees the row with the new
                    // flag.
                    return context.PublicNumberProvisioningView.FirstOrDefault(x =>
                        x.UserId == status.UserId && x.PublicNumberId == status.PublicNumberId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public PublicNumberProvisioningViewEntry GetPublicNumberProvisioningViewEntry(int publicNumberId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // Returns the first view row for the number, or null when there is none.
                    return context.PublicNumberProvisioningView.FirstOrDefault(x => x.PublicNumberId == publicNumberId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion
    }
}
