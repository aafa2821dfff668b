/*
 * Reads and writes provisioning tasks and the rows that link them to ports and public numbers. It
 * also keeps the AudioCodes Live Platform settings and their service credentials. Database work is
 * done in short-lived contexts opened per call inside a try block, and any caught exception is
 * replaced by whatever HandleException returns. New port tasks replace the tasks already linked to
 * that port and inherit their history. Platform settings and credentials live in the global
 * settings context, while generated authentication certificates are saved through the main context
 * and found again by thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelbeNo.Certificate;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class ProvisioningTasksDataAdapter : Common.Controller
    {
        public ProvisioningTasksDataAdapter()
        {
        }
        public ProvisioningTasksDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Returns the tasks whose state has every bit of taskState set, as Enum.HasFlag defines
        /// it, so a taskState whose value is zero matches every task. Change detection is off
        /// because the entities are only read and the context is disposed before they are returned.
        /// </summary>
        public List<ProvisioningTask> GetProvisioningTasks(ProvTaskState taskState)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    return
                        ctx.ProvisioningTasks.Where(x => x.TaskState.HasFlag(taskState)).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Counts every task whose state does not contain the Finished flag. The count runs in the
        /// database, so no rows are loaded.
        /// </summary>
        public int GetProvisioningTaskNotFinishedCount()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    return
                        ctx.ProvisioningTasks.Count(x => !x.TaskState.HasFlag(ProvTaskState.Finished));
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns null when no task has the id. The entity is detached once the context closes, so
        /// edits to it reach the database only through methods such as SetProvisioningTaskState.
        /// </summary>
        public ProvisioningTask GetProvisioningTask(int taskId)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.Id == taskId);
                    return task;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        /// <summary>The task of the ID as transfer object; null when there is none.</summary>
        public ProvisioningTaskDto GetProvisioningTaskInfo(int taskId) => GetProvisioningTask(taskId)?.ToDto();

        /// <summary>
        /// Finds a task linked to the port through a PortProvisioning row and converts it with
        /// ToDto, or returns null when the port has none. No ordering is applied.
        /// AddPortProvisioningTask removes a port's earlier links when it adds a new one.
        /// </summary>
        public ProvisioningTaskDto GetProvisioningInfoForPort(int portId)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.PortProvisionings.Any(p => p.PortId == portId));
                    return task?.ToDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Creates a DayOne task for a port and replaces any tasks already linked to that port. The
        /// request document gets a ProcessStep value that tells whether this is a first creation,
        /// an update or a retry. All changes, including cancellations and deletions of older tasks,
        /// are written by the single SaveChanges at the end.
        /// </summary>
        public void AddPortProvisioningTask(int portId, 
                                            string portName,
                                            string requestDocument,
                                            string responseDocument)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Collects the History and then the DisplayResult line of every replaced task,
                    // so the new task's History carries the chain of earlier attempts.
                    var sb = new StringBuilder();
                    // The request must parse as a JSON object, because ProcessStep is written into
                    // it and the object is serialized back into requestDocument below.
                    var requestDocDeserialized = JsonConvert.DeserializeObject<JObject>(requestDocument);
                    // ProcessStep starts as "InitialCreate"; a replaced task below sets "Update"
                    // when it succeeded and "Retry" otherwise.
                    requestDocDeserialized["ProcessStep"] = "InitialCreate";
                    // Unfinished case: when the port has a task that is not yet Finished, every
                    // link of the port is dropped and each linked task is set to Cancelled but
                    // kept. Each iteration overwrites ProcessStep, so the value left is the one
                    // from the last task visited. For example, a last task with TaskResult Success
                    // leaves Update, and any other result leaves Retry.
                    if (context.PortProvisionings.Any(x => x.PortId == portId && x.ProvisioningTask.TaskState != ProvTaskState.Finished))
                    {
                        List<PortProvisioning> prevs = context.PortProvisionings.Where(x => x.PortId == portId).ToList();
                        prevs.ForEach(x =>
                        {
                            // A link whose task row cannot be found is skipped and adds no
                            // history.
                            var task = context.ProvisioningTasks.FirstOrDefault(t => t.Id == x.ProvisioningTasksId);
                            if (task == null) return;
                            sb.Append(task.History);
                            sb.AppendLine(task.DisplayResult);
                            task.TaskState = ProvTaskState.Cancelled;
                            requestDocDeserialized["ProcessStep"] = task.TaskResult == ProvTaskResult.Success ? "Update" : "Retry";
                        });
                        // The links are only marked for deletion here; they are deleted when
                        // SaveChanges runs at the end.
                        context.PortProvisionings.RemoveRange(prevs);
                    }
                    // Finished case: the linked tasks are deleted outright after their history is
                    // copied, not cancelled. This check queries the database, where the changes
                    // marked above are not yet saved, so it sees the stored task states.
                    if (context.PortProvisionings.Any(x => x.PortId == portId && x.ProvisioningTask.TaskState == ProvTaskState.Finished))
                    {
                        List<PortProvisioning> prevs = context.PortProvisionings.Where(x => x.PortId == portId).ToList();
                        prevs.ForEach(x =>
                        {
                            var task = context.ProvisioningTasks.FirstOrDefault(t => t.Id == x.ProvisioningTasksId);
                            if (task == null) return;
                            sb.Append(task.History);
                            sb.AppendLine(task.DisplayResult);
                            context.ProvisioningTasks.Remove(task);
                            requestDocDeserialized["ProcessStep"] = task.TaskResult == ProvTaskResult.Success ? "Update" : "Retry";
                        });
                        context.PortProvisionings.RemoveRange(prevs);
                    }
                    // Serializing writes the final ProcessStep back into the document that is
                    // stored on the new task.
                    requestDocument = JsonConvert.SerializeObject(requestDocDeserialized);
                    // The new task is always DayOne and starts as New, whatever the replaced tasks
                    // were.
                    var addedTask = new ProvisioningTask()
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = ProvTaskType.DayOne,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.New,
                        Item = portName,
                        History = sb.ToString()
                    };
                    // DbSet.Add returns the tracked entity. Linking the PortProvisioning to that
                    // entity lets Entity Framework fill in the foreign key when both rows are
                    // inserted by the SaveChanges below.
                    ProvisioningTask addedTask1 = context.ProvisioningTasks.Add(addedTask);
                    context.PortProvisionings.Add( new PortProvisioning { PortId = portId, ProvisioningTask = addedTask1 });
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Adds a task and links it to the public number in one SaveChanges. Unlike
        /// AddPortProvisioningTask, earlier tasks of the same number are left as they are and no
        /// history is carried over.
        /// </summary>
        public void AddPublicNumberProvisioningTask(int    publicNumberId,
                                                    string   number,
                                                    string   userPrincipalName,
                                                    string requestDocument,
                                                    string responseDocument,
                                                    ProvTaskType taskType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var addedTask = new ProvisioningTask()
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = taskType,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.New,
                        Item = number,
                        UserPrincipalName = userPrincipalName
                    };
                    ProvisioningTask addedTask1 = context.ProvisioningTasks.Add(addedTask);
                    context.PublicNumberProvisionings.Add(new PublicNumberProvisioning { PublicNumberId = publicNumberId, ProvisioningTask = addedTask1 });
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Adds a task with no port or public number link, so no link row points to it.
        /// </summary>
        public void AddProvisioningTask(string           item,
                                        string           requestDocument,
                                        string           responseDocument,
                                        ProvTaskType     taskType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var addedTask = new ProvisioningTask()
                    {
                        CreatedAt = DateTimeOffset.Now,
                        TaskType = taskType,
                        RequestDocument = requestDocument,
                        ResponseDocment = responseDocument,
                        TaskState = ProvTaskState.New,
                        Item = item
                    };
                    context.ProvisioningTasks.Add(addedTask);
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Sets every task whose state is not Finished to Cancelled and saves.
        /// </summary>
        public int CancelAllTasks()
        {
            try
            {
                using (var context = CreateContext())
                {
                    var activeTasks = context.ProvisioningTasks.Where(t => t.TaskState != ProvTaskState.Finished);
                    activeTasks.ToList().ForEach(t=>t.TaskState = ProvTaskState.Cancelled);
                    context.SaveChanges();
                    // activeTasks is still a query, so Count runs it again in the database after
                    // the save and counts the rows that match the filter at that point.
                    return activeTasks.Count();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Updates one task. An unknown id is ignored without error, and parameters left null or
        /// empty keep the stored values.
        /// </summary>
        public void SetProvisioningTaskState(int id, ProvTaskState state, string displayResult, int? backendTaskId=null, ProvTaskResult? result=null)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task == null)
                        return;
                    
                    // FinishedAt is stamped only on the transition into Finished, so a repeated
                    // Finished update keeps the first finish time.
                    if (state == ProvTaskState.Finished && task.TaskState != ProvTaskState.Finished)
                    {
                        task.FinishedAt = DateTimeOffset.Now;
                    }
                    task.TaskState = state;
                    // A null or empty displayResult keeps the previous text.
                    if (!string.IsNullOrEmpty(displayResult))
                    {
                        task.DisplayResult = displayResult;
                    }
                    // Passing a backend id records the send. SentAt is set to now, and
                    // GetFollowingDayOneProvisioningTask compares tasks by this value.
                    if (backendTaskId != null)
                    {
                        task.BackEndTaskId = backendTaskId.Value;
                        task.SentAt = DateTimeOffset.Now;
                    }
                    // TaskResult changes only when a result is passed, so a state change alone
                    // keeps the earlier result.
                    if (result!=null)
                    {
                        task.TaskResult = result.Value;
                    }
                    ctx.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Replaces the stored response document and DisplayResult. Unlike
        /// SetProvisioningTaskState, a null or empty errorText also overwrites DisplayResult.
        /// Unknown ids are ignored.
        /// </summary>
        public void SetProvisioningResponse(int id, string document, string errorText)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task != null)
                    {
                        task.ResponseDocment = document;
                        task.DisplayResult = errorText;
                        ctx.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Deletes one task when it exists; an unknown id does nothing.
        /// </summary>
        public void RemoveProvisioningTask(int id)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task != null)
                    {
                        ctx.ProvisioningTasks.Remove(task);
                        ctx.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Deletes every task whose id is not in ids. An empty array deletes all tasks. For
        /// example, with ids {4, 9} and stored tasks 4, 5 and 9, only task 5 is removed.
        /// </summary>
        public int RemoveAllProvisioningTasksBut (int[] ids)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var tasksRemoved = ctx.ProvisioningTasks.RemoveRange(ctx.ProvisioningTasks.Where(x => !ids.Contains(x.Id)));
                    ctx.SaveChanges();
                    return tasksRemoved.Count();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Looks up the task with this id and returns another DayOne task that is not Finished and
        /// has a later SentAt. Returns null when the task does not exist or nothing matches. No
        /// ordering is applied among several matches.
        /// </summary>
        public ProvisioningTask GetFollowingDayOneProvisioningTask(int id)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var task =
                        ctx.ProvisioningTasks.FirstOrDefault(x => x.Id == id);
                    if (task == null)
                    {
                        return null;
                    }
                    return ctx.ProvisioningTasks.FirstOrDefault(x => x.Id != id &&
                                                                     x.TaskType == ProvTaskType.DayOne &&
                                                                     x.TaskState != ProvTaskState.Finished &&
                                                                     x.SentAt > task.SentAt);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Collects the public numbers whose Teams setup and provisioning task state do not agree,
        /// from two separate queries.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry> GetPublicNumbersRequiringAttention()
        {
            try
            {
                var list = new List<PublicNumberProvisioningViewEntry>();
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    // When no enabled port belongs to a bundle whose PortBundleType is 128, the
                    // result is empty and the view is not queried.
                    if (!ctx.Ports.Any(x => x.PortBundle.PortBundleType == 128 && x.Enabled == true))
                    {
                        return list;
                    }
                    // First set: numbers not fully set up for Teams (not a Teams number, or
                    // missing FeatureId or Oid) whose view row still shows a finished, successful
                    // task other than Unassign.
                    list.AddRange(ctx.PublicNumberProvisioningView.Where(x => (!x.IsTeamsNumber || 
                                                                              x.FeatureId == null ||
                                                                              x.Oid == null) &&
                                                                             x.ProvisioningTasksId != null &&
                                                                             x.TaskType != ProvTaskType.Unassign &&
                                                                             x.TaskState == ProvTaskState.Finished &&
                                                                             x.TaskResult == ProvTaskResult.Success));
                    // Second set: Teams numbers with both FeatureId and Oid that have no task,
                    // have an Unassign task, or have a finished task that did not succeed. Both
                    // filters test Teams, FeatureId and Oid in opposite ways, so a row can never
                    // appear in both sets.
                    list.AddRange(ctx.PublicNumberProvisioningView.Where(x => x.IsTeamsNumber &&
                                                                             x.FeatureId != null &&
                                                                             x.Oid != null &&
                                                                             ( x.ProvisioningTasksId == null || x.TaskType == ProvTaskType.Unassign ||
                                                                              (x.TaskState == ProvTaskState.Finished && x.TaskResult != ProvTaskResult.Success))));
                }

                return list;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns every row of AbandonedPublicNumberProvisioningTasks, unfiltered and read-only.
        /// </summary>
        public List<AbandonedPublicNumberProvisioningTask> GetAbandonedNumberProvisioningTasks()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    return ctx.AbandonedPublicNumberProvisioningTasks.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns only view rows that have an Oid.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry>GetPublicNumbersProvisioningView()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    return ctx.PublicNumberProvisioningView.Where(x => x.Oid != null).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns every view row, unfiltered.
        /// </summary>
        public List<PublicNumberProvisioningViewEntry> GetPublicNumbersProvisioningCompleteView()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    return ctx.PublicNumberProvisioningView.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        public List<PublicNumberProvisioningViewEntry> GetProvisionedPublicNumbers()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    // Uses the same filter as GetProvisionedPublicNumberCount. Changing one filter
                    // without the other puts the list and the count out of step.
                    return ctx.PublicNumberProvisioningView.Where(x => x.IsTeamsNumber == true &&
                                                                        x.FeatureId != null &&
                                                                        x.Oid != null &&
                                                                        x.TaskResult == ProvTaskResult.Success &&
                                                                        x.TaskState == ProvTaskState.Finished).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        public int GetProvisionedPublicNumberCount()
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;
                    // The count runs in the database and loads no rows.
                    return ctx.PublicNumberProvisioningView.Count(x => x.IsTeamsNumber == true &&
                                                                        x.FeatureId != null &&
                                                                        x.Oid != null &&
                                                                        x.TaskResult == ProvTaskResult.Success &&
                                                                        x.TaskState == ProvTaskState.Finished);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        public PublicNumberProvisioningViewEntry GetPublicNumberProvisioningTask(int taskId)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    // Returns the first view row for the task id, or null when there is none.
                    return ctx.PublicNumberProvisioningView.FirstOrDefault(x => x.ProvisioningTasksId == taskId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Creates or updates the platform row, reports the changes through onChange, and then
        /// replaces the service credentials when new ones are supplied. MsApplicationId must be
        /// set, and there must be a Graph federation endpoint whose DomainId parses as a Guid. That
        /// Guid becomes MsTenantId. If either check fails, SArgumentException is thrown before
        /// anything is written.
        /// </summary>
        public void PutAudioCodesLivePlatform(X509Certificate2 encryptionCert,
                                              AudioCodesLivePlatformConfiguration config, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    if (!config.MsApplicationId.HasValue) throw new SArgumentException("MsApplicationId is not set");
                    var federationEndpoint = context.FederationEndpoints.FirstOrDefault(x => x.EndpointType == FederationEndpointType.MsEntraIdGraph);
                    if (federationEndpoint == null || !Guid.TryParse(federationEndpoint.DomainId, out var tenantId)) throw new SArgumentException("MS EntraId Federation is not configured! It is not possible to configure Audio Codes Live Platform.");
                    // Only the first platform row is ever read or updated.
                    var platformConfig = context.AudioCodesLivePlatforms.FirstOrDefault();
                    if (platformConfig == null)
                    {
                        // Add returns the tracked entity, which is kept in platformConfig so the
                        // credentials step below can set its CredentialsId.
                        platformConfig = context.AudioCodesLivePlatforms.Add(new AudioCodesLivePlatform()
                        {
                            MsApplicationId = config.MsApplicationId.Value,
                            MsTenantId = tenantId,
                            CustomerGuid = config.CustomerGuid,
                            PublicIpAddress = config.PublicIpAddress
                        });
                        // Creation is reported as one event with the fixed ItemId 1.
                        onChange(new ChangeInfo
                        {
                            ItemId = 1,
                            Type = KindOfChange.AudioCodesLivePlatformCreated,
                            ItemName = "AudioCodesLivePlatform",
                            ItemAttributeName = "MsApplicationId",
                            ParentName = string.Empty,
                            NewValue = tenantId.ToString(),
                            OldValue = ""
                        });
                    }
                    else
                    {
                        var oldEid = platformConfig.MsApplicationId.ToString();
                        // Assigning the tracked properties lets the change tracker mark as
                        // Modified only those whose values differ, and the loop below reports
                        // exactly those.
                        platformConfig.MsApplicationId = config.MsApplicationId.Value;
                        platformConfig.MsTenantId = tenantId;
                        platformConfig.CustomerGuid = config.CustomerGuid;
                        platformConfig.PublicIpAddress = config.PublicIpAddress;
                    }

                    // Must run before SaveChanges, because saving resets entries to Unchanged and
                    // overwrites their original values. Only Modified or Deleted entries are
                    // reported, so a newly added row is covered by the creation entry above, not
                    // here. Only the changed properties of a modified row are reported.
                    foreach (var entry in context.ChangeTracker.Entries<AudioCodesLivePlatform>().Where(x => x.State == System.Data.Entity.EntityState.Modified || x.State == System.Data.Entity.EntityState.Deleted))
                    {
                        foreach (var attr in entry.CurrentValues.PropertyNames)
                        {
                            if (entry.State == System.Data.Entity.EntityState.Modified && !entry.Property(attr).IsModified)
                                continue;

                            onChange(new ChangeInfo
                            {
                                ItemId = 1,
                                Type = KindOfChange.AudioCodesLivePlatformChanged,
                                ItemName = "AudioCodesLivePlatform",
                                ItemAttributeName = attr,
                                ParentName = string.Empty,
                                NewValue = entry.CurrentValues[attr]?.ToString(),
                                OldValue = entry.OriginalValues[attr]?.ToString()
                            });
                        }
                    }
                    // Saving here keeps the platform settings even if the credentials step below
                    // fails.
                    context.SaveChanges();

                    // Credentials are replaced only when supplied; otherwise the stored ones stay.
                    // The change event masks both its old and new values.
                    if (config.ServiceCredentials != null)
                    {
                        if (SetServiceCredentials(encryptionCert, context, platformConfig, config.ServiceCredentials))
                            onChange(new ChangeInfo
                            {
                                ItemId = 1,
                                Type = KindOfChange.Changed,
                                ItemName = "AudioCodesLivePlatform",
                                ItemAttributeName = "EntraId Credentials",
                                ParentName = string.Empty,
                                NewValue = "*****",
                                OldValue = "*****"
                            });
                    }
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Builds the configuration shown to callers. When there is no platform row, every stored
        /// field is null.
        /// </summary>
        public AudioCodesLivePlatformConfiguration GetAudioCodesLivePlatformConfiguration(string publicIpAddress)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    var platformConfig = context.AudioCodesLivePlatforms.FirstOrDefault();
                    var entry = new AudioCodesLivePlatformConfiguration();
                    entry.MsApplicationId = platformConfig?.MsApplicationId;
                    entry.CustomerGuid = platformConfig?.CustomerGuid;
                    // A stored address takes precedence; when none is stored, the publicIpAddress
                    // argument fills the field. DetectedPublicIpAddress always carries the
                    // argument, so callers can compare the two.
                    entry.PublicIpAddress = platformConfig?.PublicIpAddress ?? publicIpAddress;
                    entry.DetectedPublicIpAddress = publicIpAddress;
                    // Credential details come from ServiceCredentialView by CredentialsId and
                    // include no password. The result is null when there is no platform row or no
                    // matching view row.
                    entry.ServiceCredentialsInfo = platformConfig != null ? context.ServiceCredentialView.Where(y => y.Id == platformConfig.CredentialsId)
                        .Select(y => new CredentialsConfigurationInfo
                        {
                            Username = y.UserName,
                            CredentialType = y.CredentialType,
                            CertificateExpirationDate = y.ExpirationDate,
                            CertificateThumbprint = y.CertificateThumbprint
                        }).FirstOrDefault() : null;
                    return entry;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns the platform row and, through credentials, its Credentials row. Both are null
        /// when nothing is configured, and credentials is also null when the platform has no
        /// CredentialsId.
        /// </summary>
        public AudioCodesLivePlatform GetAudioCodesLivePlatform(out Credentials credentials)
        {
            try
            {
                AudioCodesLivePlatform entry;
                using (var ctx = CreateGlobalSettingsContext())
                {
                    // The out parameter must be assigned before any return, including the null
                    // return below.
                    credentials = null;
                    entry = ctx.AudioCodesLivePlatforms.FirstOrDefault();
                    if (entry == null)
                        return null;
                    if (entry.CredentialsId != null)
                        credentials = ctx.CredentialsList.FirstOrDefault(x => x.Id == entry.CredentialsId.Value);
                }
                // For certificate credentials, the PFX bytes are loaded by thumbprint from the
                // main context, where SetServiceCredentials saved them. They are set on the
                // credentials object after its context has closed, so they are not written back.
                if (credentials?.CredentialType == CredentialType.EntraIdCertificate)
                {
                    var thmb = credentials.CertThumbprint;
                    using (var ctx = CreateContext())
                    {
                        var cert = ctx.Certificates.FirstOrDefault(x => x.CertificateThumbprint == thmb);
                        if (cert != null)
                        {
                            credentials.AuthenticationCertificateData = cert.CertificateData;
                        }

                    }
                }
                return entry;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Returns true when at least one platform row exists.
        /// </summary>
        public bool IsAudioCodesLivePlatformConfigured()
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    ctx.Configuration.AutoDetectChangesEnabled = false;

                    return ctx.AudioCodesLivePlatforms.Any();

                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Deletes the platform row and returns false when there is none. onChange runs before the
        /// delete is saved, so the event is reported even if SaveChanges then throws.
        /// </summary>
        public bool DeleteAudioCodesLivePlatform(Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateGlobalSettingsContext())
                {
                    var platform = context.AudioCodesLivePlatforms.FirstOrDefault();
                    if (platform == null) return false;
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
                    context.AudioCodesLivePlatforms.Remove(platform);
                    // Returns true when SaveChanges reports at least one written row.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Replaces the platform's credentials. It marks the current Credentials row for removal,
        /// builds a new row according to the credential type, inserts it and points CredentialsId
        /// at it. It returns true or throws; the types None and unknown values throw.
        /// </summary>
        private bool SetServiceCredentials(X509Certificate2 encryptionCert, GlobalSettingsContext context, 
                                            AudioCodesLivePlatform platformConfig,
                                            CredentialsConfiguration credentialsConfiguration)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // The removal is only marked in the global context; it is applied by the
                    // SaveChanges below that inserts the new row.
                    if (platformConfig.CredentialsId != null)
                        context.CredentialsList.RemoveRange(
                            context.CredentialsList.Where(x => x.Id == platformConfig.CredentialsId.Value));

                    // A missing username is stored as None.
                    var credentials = new Credentials
                    {
                        UserName = credentialsConfiguration.Username ?? "None"
                    };
                    credentials.CredentialType = credentialsConfiguration.CredentialType;
                    
                    switch (credentials.CredentialType)
                    {
                        case CredentialType.None:
                            throw new ArgumentException($"Invalid credential type: {credentialsConfiguration.CredentialType}");
                        case CredentialType.EntraIdPassword:
                            credentials.SetPassword(encryptionCert, credentialsConfiguration.Password, false);
                            break;
                        case CredentialType.EntraIdCertificate:
                            // Certificate type: a 10-character random password protects both the
                            // stored secret and the exported PFX. It is written back into
                            // credentialsConfiguration, so the caller holds it after the call.
                            credentialsConfiguration.Password = SRandomPassword.GenerateWithoutSpecialCharacters(10);
                            credentials.SetPassword(encryptionCert, credentialsConfiguration.Password, false);
                            var g = new X509CertGenerator();
                            // Validity defaults to 365 days when ValidForDays is null.
                            g.ValiditySpan = TimeSpan.FromDays(credentialsConfiguration.ValidForDays ?? 365);
                            // The subject is EntraIdAuth_ followed by the current time in sortable
                            // format; every other name part is left empty.
                            g.SetDistinguishedNames($"EntraIdAuth_{DateTimeOffset.Now:s}",string.Empty,  string.Empty,   string.Empty, string.Empty, string.Empty,  new List<string>());
                            var cert = g.CreateSelfSignedCert(X509KeyStorageFlags.MachineKeySet | 
                                                              X509KeyStorageFlags.Exportable | 
                                                              X509KeyStorageFlags.PersistKeySet);
                            if (cert == null)
                            {
                                throw new SystemException("No certificate created");
                            }
                            credentials.CertThumbprint = cert.Thumbprint;
                            var certificate = new Model.Certificate()
                                              {
                                                  CertificateThumbprint = cert.Thumbprint,
                                                  CertificateData = cert.Export(X509ContentType.Pfx, credentialsConfiguration.Password),
                                                  ExpirationDate = cert.NotAfter
                                              };
                            // The certificate is saved through the main context at once, in its
                            // own save and before the credentials row in the global context is
                            // saved.
                            ctx.Certificates.Add(certificate);
                            ctx.SaveChanges();
                            // The PFX bytes are handed back to the caller through the
                            // configuration object as well.
                            credentialsConfiguration.CertificateData = certificate.CertificateData;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(credentialsConfiguration.CredentialType), credentialsConfiguration.CredentialType, null);
                    }
                    // The first save assigns credentials.Id, and the second save stores that id as
                    // CredentialsId on the platform.
                    credentials = context.CredentialsList.Add(credentials);
                    context.SaveChanges();
                    platformConfig.CredentialsId = credentials.Id;
                    context.SaveChanges();
                    return true;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Sets whether one user's public number is a Teams number and returns the refreshed view
        /// row. Returns null when the user and number pair is not in the view, and returns the
        /// current row unchanged when the flag already matches.
        /// </summary>
        public PublicNumberProvisioningViewEntry PutPublicNumberProvisioningStatus(PublicNumberProvisioningStatus status, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var entry = context.PublicNumberProvisioningView.FirstOrDefault(x => x.UserId == status.UserId && x.PublicNumberId == status.PublicNumberId);
                    if (entry == null) return null;
                    if (entry.IsTeamsNumber == status.IsTeamsNumber) return entry;
                    // Making a number a Teams number clears the flag on all of the user's other
                    // numbers. For example, if a user has numbers 5, 7 and 9 and the status sets 7
                    // to true, then 7 becomes true and 5 and 9 become false. Turning the flag off
                    // touches only the given number.
                    var otherPublicNumbers = status.IsTeamsNumber ? context.PublicNumberProvisioningView
                                .Where(x => x.UserId == status.UserId && x.PublicNumberId != status.PublicNumberId)
                                .Select(x => x.PublicNumberId).ToList() : new List<int>();
                    
                    
                    foreach (var n in context.PublicNumbers.Where(x => x.PublicNumberID == entry.PublicNumberId))
                    {
                        // onChange receives the old value, read before the assignment that
                        // follows.
                        onChange(new ChangeInfo { Type = KindOfChange.PublicNumberChanged, ItemId = n.PublicNumberID, ItemName = n.Number, ItemAttributeName = "IsTeamsNumber", ParentName = "PublicNumber", OldValue = n.IsTeamsNumber.ToString(), NewValue = status.IsTeamsNumber.ToString() });
                        n.IsTeamsNumber = status.IsTeamsNumber;
                    }
                    foreach (var n in context.PublicNumbers.Where(x => otherPublicNumbers.Contains(x.PublicNumberID)))
                    {
                        // Each cleared number gets its own change event carrying its previous
                        // flag.
                        onChange(new ChangeInfo { Type = KindOfChange.PublicNumberChanged, ItemId = n.PublicNumberID, ItemName = n.Number, ItemAttributeName = "IsTeamsNumber", ParentName = "PublicNumber", OldValue = n.IsTeamsNumber.ToString(), NewValue = false.ToString() });
                        n.IsTeamsNumber = false;
                    }
                    context.SaveChanges();
                    // The row is read again after saving, so the returned entry reflects the new
                    // flags.
                    return
                        context.PublicNumberProvisioningView.FirstOrDefault(x => x.UserId == status.UserId && x.PublicNumberId == status.PublicNumberId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        public PublicNumberProvisioningViewEntry GetPublicNumberProvisioningViewEntry(int publicNumberId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Returns the first view row for the number, or null when there is none; it is
                    // read only.
                    return context.PublicNumberProvisioningView.FirstOrDefault(x => x.PublicNumberId == publicNumberId);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

    }
}
