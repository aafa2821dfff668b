/*
 * Turns changes to the cloud platform's day-one configuration into queued provisioning tasks for
 * the MS Teams port, and handles the results when those tasks finish. A configuration change
 * collects the port's SIP credentials, creating them if they are missing. It adds the tenant and
 * application details and the application secret, encrypts the secrets with the client
 * certificate, stores the payload as a task and starts task processing. A removal cancels active
 * tasks and queues one deprovision task. The completion callbacks then enable or disable the Teams
 * trunk and start or clear public-number provisioning. A separate check validates an Entra ID app
 * registration by requesting a client-credentials token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Helpers;
using IpPbx.Configuration.Model.Info;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.Connectivity;
using PortBundleType = IpPbx.Configuration.Model.Info.PortBundleType;

namespace RenviLix.Server.ProvisioningTasks
{
    internal class PortProvisioningTasks
    {
        /// <summary>
        /// One trace source shared by every method here; each call passes its own method name.
        /// </summary>
        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.ModuleServerImplementation, typeof(PortProvisioningTasks));

        /// <summary>
        /// Stops with only a trace when there is no MS Teams port, no platform configuration or no
        /// stored credentials. In those cases no task is queued and ProcessTasks is not called.
        /// </summary>
        public static void OnAudioCodesDayOneConfigChanged()
        {
            const string method = nameof(OnAudioCodesDayOneConfigChanged);

            // get the MS Teams port
            var portDataAdapter = new PortDataAdapter();
            // Only the first MS Teams port returned is provisioned.
            var port = portDataAdapter.GetPortList(PortBundleType.MsTeams).FirstOrDefault();
            if (port == null)
            {
                ClassTrace.TraceInfo(method, $"No MS Teams port found for provisioning task.");
                return;
            }

            // get the configuration
            var taskAdapter = new ProvisioningTasksDataAdapter();
            // The credentials arrive through the out parameter together with the configuration, so
            // they are checked separately below.
            var aacfg = taskAdapter.GetAudioCodesLivePlatform(out var credentials);
            if (aacfg == null)
            {
                ClassTrace.TraceInfo(method, $"AudioCodes Live Platform is not configured. No provisioning task will be created.");
                return;
            }

            if (credentials == null)
            {
                ClassTrace.TraceInfo(method, $"Entra Id credentials for AudioCodes Live Platform are not configured. No provisioning task will be created.");
                return;
            }

            // The missing address is filled by a blocking lookup; if the lookup yields null, the
            // address stays null and is sent that way.
            if (string.IsNullOrEmpty(aacfg.PublicIpAddress))
            {
                var pa = new PublicAddress();
                aacfg.PublicIpAddress = pa.GetPublicIpAddress().Result?.ToString();
            }

            // The same instance encrypts a newly generated SIP password and decrypts the stored
            // one further down.
            var scriptAlgorithm = new SCrypt();

            // Credentials are created only when the port has no SIPUserID parameter. A
            // 15-character random password without special characters is DES-encrypted before it
            // is stored. The returned port replaces the local one, so the parameter reads below
            // see the new values.
            if (port.PortParameters.All(x => x.Name != "SIPUserID"))
            {
                // update the port to include SIP credentials (user id and password)
                port = portDataAdapter.SetPortCredentials(port.PortID, LicenseManager.InstanceId,
                    "VelvodexTenant", scriptAlgorithm.EncryptDES(SRandomPassword.GenerateWithoutSpecialCharacters(15)));
            }

            // The SIP password is kept as encrypted bytes; a missing or zero-length value gives a
            // null PX_UcSecret instead of a decrypt call.
            var byteEnryptedSipPassword = port?.PortParameters.Where(x => x.Name == "SIPPassword").Select(x => x.ValueBinary)
                .FirstOrDefault();
            // The property names of this anonymous object become the JSON keys of the task
            // payload. A port parameter that is absent serializes as null.
            var configuration = new
            {
                PX_UcTenantUuid = LicenseManager.InstanceId,
                PX_UcIdentity = port?.PortParameters.Where(x => x.Name == "SIPUserID").Select(x => x.ValueString)
                    .FirstOrDefault(),
                PX_UcTenantShortName = port?.PortParameters.Where(x => x.Name == "SIPUserName").Select(x => x.ValueString)
                    .FirstOrDefault(),
                PX_UcSecret = byteEnryptedSipPassword?.Length > 0 ? scriptAlgorithm.DecryptDES(byteEnryptedSipPassword!) : null,
                PX_MsTenantId = aacfg!.MsTenantId,
                PX_MsApplicationId = aacfg!.MsApplicationId,
                PX_MsApplicationSecret = credentials.GetPassword(EncryptionCertificateProvider.GetDefault()),
                PX_CustomerPublicIpAddress = aacfg.PublicIpAddress
           };

            // Only a VelvodexCD server keeps PX_CustomerPublicIpAddress in the payload; on any
            // other server type it is removed before the secrets are encrypted with the client
            // certificate.
            var transmitted = LicenseManager.ServerType == ServerType.VelvodexCD
                    ? JsonEncryptionHelper.EncryptSecretsInObject(configuration, LicenseManager.ClientCertificate)
                    : JsonEncryptionHelper.EncryptSecretsInObject(JsonEncryptionHelper.RemoveProperty(configuration, "PX_CustomerPublicIpAddress"), LicenseManager.ClientCertificate);
            // Execution settings for the task, with empty output and error file paths.
            var executeTask = new
            {
                PS_Output_FilePath = string.Empty,
                PS_Error_FilePath = string.Empty,
            };
            // The task is stored against the port's id and name, with both objects serialized to
            // JSON.
            taskAdapter.AddPortProvisioningTask(port.PortID, port?.Name,
                JsonConvert.SerializeObject(transmitted),
                JsonConvert.SerializeObject(executeTask));

            ClassTrace.TraceInfo(method, "New provisioning task for day one audio codes config created");

            // Processing starts right away, so the new task does not wait for a later run.
            ProvisioningTasks.Instance.ProcessTasks();
        }

        /// <summary>
        /// Queues a Deprovision task that is not bound to a port and starts processing at once. The
        /// cancelled-task count is only traced.
        /// </summary>
        public static void OnAudioCodesDayOneConfigRemoved()
        {
            const string method = nameof(OnAudioCodesDayOneConfigChanged);

            var portDataAdapter = new PortDataAdapter();
            var transmitted = new
            {
                Action = ProvTaskType.Deprovision
            };
            var executeTask = new
            {
                PS_Output_FilePath = string.Empty,
            };
            var taskAdapter = new ProvisioningTasksDataAdapter();
            // This runs before the new task is added, so anything it cancels is a task that
            // already existed.
            var cancelledCount = taskAdapter.CancelAllTasks();
            taskAdapter.AddProvisioningTask("Remove Customer",
                JsonConvert.SerializeObject(transmitted),
                JsonConvert.SerializeObject(executeTask),
                ProvTaskType.Deprovision);

            ClassTrace.TraceInfo(method, $"New provisioning task for removing audio codes service, {cancelledCount} active tasks cancelled");

            ProvisioningTasks.Instance.ProcessTasks();
        }

        /// <summary>
        /// A failed result, or a task id with no stored record, ends with a trace only. On success
        /// it enables the Teams trunk, queues the public-number tasks still missing and starts an
        /// hourly validation timer, in that order. Exceptions are traced and not rethrown, so the
        /// caller never sees them.
        /// </summary>
        public static void OnProvisioningTaskCompleted(int taksId, ProvTaskResult result)
        {
            try
            {
                if(result != ProvTaskResult.Success)
                {
                    ClassTrace.TraceVerbose(nameof(OnProvisioningTaskCompleted), $"Provisioning task with id {taksId} did not succeed.");
                    return;
                }

                // The record is fetched as an existence check; a missing record stops all
                // follow-up steps.
                var task = new ProvisioningTasksDataAdapter().GetProvisioningTask(taksId);
                if (task == null)
                {
                    ClassTrace.TraceError(nameof(OnProvisioningTaskCompleted), $"Provisioning task with id {taksId} not found.");
                    return;
                }

                // enable the msTeams trunk
                EnableMsTeamsTrunk(true);

                // start the public number provisioing tasks for previous users
                PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();

                // start the timer for checking the cloud api provisioning state 
                PublicNumberProvisioningTasks.StartTimerForValidateProvisioningState(TimeSpan.FromHours(1));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(nameof(OnProvisioningTaskCompleted), $"Error processing provisioning task completion for task id {taksId}: {e.Message}");
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Keeps the finished deprovision task and any day-one task queued after it, removes every
        /// other provisioning task, disables the Teams trunk and clears the Teams direct-routing
        /// user list. For example, if task 12 finishes and day-one task 15 follows it, tasksToKeep
        /// is {12, 15}. Exceptions are traced, not rethrown.
        /// </summary>
        public static void OnDeprovisioningTaskCompleted(int taskId, ProvTaskResult result)
        {
            try
            {
                if (result != ProvTaskResult.Success)
                {
                    ClassTrace.TraceVerbose(nameof(OnDeprovisioningTaskCompleted), $"Provisioning task with id {taskId} did not succeed.");
                    return;
                }

                var tasksToKeep = new List<int> { taskId };

                var taskAdapter = new ProvisioningTasksDataAdapter();

                // check if there are more tasks from the audiocodes teams integration config (day one)
                var followingTask = taskAdapter.GetFollowingDayOneProvisioningTask(taskId);
                // Keeping the following day-one task lets it still run after this cleanup instead
                // of being deleted with the rest.
                if(followingTask != null)
                {
                    ClassTrace.Trace(nameof(OnDeprovisioningTaskCompleted), $"Found following Day One provisioning task with id {followingTask.Id}. This task will not be deleted");
                    tasksToKeep.Add(followingTask.Id);
                }

                // delete all tasks after removing the customer from the cloud api (should be only one task)
                taskAdapter.RemoveAllProvisioningTasksBut(tasksToKeep.ToArray());
               
                // disable the msTeams trunk
                EnableMsTeamsTrunk(false);
                PublicNumberProvisioningTasks.ClearTeamsDirectRoutingUserList();

                ClassTrace.Trace(nameof(OnDeprovisioningTaskCompleted), $"Done. All provisioning tasks except the following Day One task have been removed. TeamsTrunk is disabled.");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(nameof(OnDeprovisioningTaskCompleted), $"Error processing provisioning task completion for task id {taskId}: {e.Message}");
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Changes made while switching the port are collected into a system change log through the
        /// callback. The port notification and the log write happen only when at least one change
        /// was recorded, so a call that records nothing has no further effect.
        /// </summary>
        private static void EnableMsTeamsTrunk(bool enable)
        {
            var changleLog = new ChangeLog(ChangeLogSource.System);

            var port = new PortDataAdapter().EnableMsTeamsPort(enable, e => changleLog.Add(e));
            if (changleLog.GetChanges().Count > 0)
            {
                // The notification carries a snapshot of the port's enabled flag, host, name,
                // bundle type and id.
                ChangeManager.NotifyPortChanged(
                    port.PortID, 
                    new TPortHostEnabled(){
                        Enabled = port.Enabled,
                        Host = port.Host,
                        Name = port.Name,
                        PortBundleType = port.PortBundle.PortBundleType,
                        PortID = port.PortID
                    },
                    false,
                    false);

                changleLog.WriteChangeLog();
            }
        }
        #region Entra Id applicationregistration

        /// <summary>
        /// Returns quietly when no Entra ID tenant is configured. Otherwise it requests a token and
        /// blocks on the result. Every failure reaches the caller as an ArgumentException that
        /// carries only a message. This includes the token-failure exception thrown inside the try
        /// block, which the general catch wraps again with the same text.
        /// </summary>
        public static void ValidateEntraIdAppRegistration(Guid applicationId, CredentialsConfiguration credentials)
        {
            try
            {
                var adapter = new FederationDataAdapter();
                var tenantId = adapter.GetMsEntraIdTenant();
                if(tenantId == null)
                {
                    // Feature "MS Teams" not available
                    return;
                }

                // Blocking on Result wraps network and HTTP errors in an AggregateException,
                // handled by the first catch.
                if(!GetToken(tenantId.Value, applicationId, credentials.Password).Result)
                {
                    throw new ArgumentException("Failed to acquire token with the provided Entra Id application registration details. Please verify that the application ID and secret are correct and have the necessary permissions.");
                }
            }
            catch (AggregateException e)
            {
                // Only the first inner exception's message is kept; with no inner exceptions the
                // message is null.
                throw new ArgumentException(e.InnerExceptions.FirstOrDefault()?.Message);
            }
            catch (Exception e)
            {
                throw new ArgumentException(e.Message);
            }
        }

        /// <summary>
        /// Posts a client-credentials form to the tenant's OAuth 2.0 v2 token endpoint. The result
        /// is true only when the status is a success and the body holds a non-empty access_token. A
        /// null secret is sent as an empty string.
        /// </summary>
        private static async Task<bool> GetToken(Guid tenantId, Guid applicationId, string? secret)
        {
            // The trailing slash matters: without it, the relative "token" path would replace the
            // last segment instead of being appended.
            using var client = new HttpClient { BaseAddress = new Uri($"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/") };
            
            var requestContent = new FormUrlEncodedContent(new[]
            {
                     new KeyValuePair<string, string>("grant_type", "client_credentials"),
                     new KeyValuePair<string, string>("scope", "api://00000000-0000-0000-0000-000000000000/.default"),
                     new KeyValuePair<string, string>("client_id", $"{applicationId}"),
                     new KeyValuePair<string, string>("client_secret", secret ?? "")
            });
            
            using var response = await client.PostAsync("token", requestContent);

            // A success status whose body lacks an access token still yields false.
            return response.IsSuccessStatusCode &&
                !string.IsNullOrEmpty(JsonConvert.DeserializeObject<MicrosoftTokenResponse>(
                    await response.Content.ReadAsStringAsync()).AccessToken);
        }

        /// <summary>
        /// Maps the token endpoint's JSON reply. Only AccessToken is read here; ExpirationTime has
        /// no attribute, so it would bind only to a field of the same name.
        /// </summary>
        private class MicrosoftTokenResponse
        {
            [JsonProperty("access_token")]
            public string? AccessToken { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            public DateTime ExpirationTime { get; set; }

            [JsonProperty("token_type")]
            public string TokenType { get; set; } = string.Empty;
        }

        #endregion
    }
}
