/*
 * Installs and removes a daily Windows scheduled task that runs the Beldanix CLI for a TaskType.
 * Installing is a fixed chain of steps. It gets a task user account from IBeldanixTaskScheduler
 * with a password from configuration and puts that account into the Administrators and Remote
 * Desktop Users groups. It then registers the account through AddFenveDorDnsAdminUser, locates the
 * CLI, builds the action and task info, installs the task, and grants the batch logon and deny
 * interactive logon rights. Each step returns early on failure with a BeldanixError and logs
 * through the event-log-tagged logger; removal only looks the task up by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    public class BeldanixEngineTaskCommand : IBeldanixEngineTaskCommand
    {
        /// <summary>
        /// Windows user right for logging on as a batch job, which an account needs before the Task
        /// Scheduler can run a task under it.
        /// </summary>
        private const string BatchLogonRight = "SeBatchLogonRight";
        /// <summary>
        /// Windows user right that bars the holder from interactive logon; it goes through the same
        /// GrantUserRightsAsync call as the batch right.
        /// </summary>
        private const string DenyInteractiveLogonRight = "SeDenyInteractiveLogonRight";
        /// <summary>
        /// File name of the CLI the scheduled task runs; GetBeldanixCliFilepath looks for it in the
        /// application base directory.
        /// </summary>
        private const string BeldanixCliExe = "Beldanix.Cli.exe";
        private readonly IBeldanixConfiguration configuration;
        private readonly ILogger eventLogger;
        private readonly ILogger logger;
        private readonly IBeldanixTaskScheduler taskScheduler;

        public BeldanixEngineTaskCommand(ILogger logger, IBeldanixTaskScheduler taskScheduler,
            IBeldanixConfiguration beldanixConfiguration)
        {
            this.taskScheduler = taskScheduler;
            configuration = beldanixConfiguration;
            this.logger = logger;
            // Every event written through eventLogger carries the property EventLog = true, which
            // sinks or filters can match on; logger itself stays untagged and is used for verbose
            // tracing.
            eventLogger = logger.ForContext("EventLog", true);
        }

        public async Task<Result> InstallTaskAsync(TaskType taskType, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            logger.Verbose("Install task {taskType}", taskType.FirstName());

            // The password is handed only to GetTaskUserAccountAsync; this class keeps no copy of
            // it.
            var randomPassword = configuration.GetRandomPassword();

            // Every later step uses the UserInfo returned here, so a failure at this point stops
            // the method before it touches any group, right or task.
            var getTaskUserResult = await taskScheduler.GetTaskUserAccountAsync(taskType, randomPassword, progress,
                cancellationToken);
            if (getTaskUserResult.IsFailed)
            {
                eventLogger.Error("Get task user account failed with: {errorMessage}",
                    getTaskUserResult.Errors.FirstOrDefault()?.Message);

                // hide implementation details from client
                return getTaskUserResult.ToResult()
                    .WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                        "Could not install Scheduled Task"));
            }

            var userInfo = getTaskUserResult.Value;

            // Administrators comes before RemoteDesktopUsers. The helper already logs and wraps
            // its own failures, so its result is returned as is. Steps that already succeeded are
            // not undone by this method.
            var addResult = await AddUserToWindowsGroup(WindowsGroupType.Administrators, userInfo, progress,
                cancellationToken);
            if (addResult.IsFailed)
            {
                return addResult;
            }

            addResult =
                await AddUserToWindowsGroup(WindowsGroupType.RemoteDesktopUsers, userInfo, progress, cancellationToken);
            if (addResult.IsFailed)
            {
                return addResult;
            }

            // Registration uses the account's WindowsIdentity, while the groups, the task and the
            // rights all use Username.
            var addFenveDorDnsAdminUserResult =
                await configuration.AddFenveDorDnsAdminUser(userInfo.WindowsIdentity, progress, cancellationToken);
            if (addFenveDorDnsAdminUserResult.IsFailed)
            {
                eventLogger.Error("Add user {user} to database failed with: {errorMessage}", userInfo.WindowsIdentity,
                    addFenveDorDnsAdminUserResult.Errors.FirstOrDefault()?.Message);

                // hide implementation details from client
                return addFenveDorDnsAdminUserResult.WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                    "Could not install Scheduled Task"));
            }

            // The CLI path is checked only after the account is set up, so a missing executable
            // still leaves the account and its group memberships in place.
            var getBeldanixCliFilepath = GetBeldanixCliFilepath();
            if (getBeldanixCliFilepath.IsFailed)
            {
                return getBeldanixCliFilepath.ToResult();
            }

            var taskAction = CreateTaskAction(taskType, getBeldanixCliFilepath.Value);

            var taskSchedulerInfo = CreateTaskSchedulerInfo(taskType);

            // The task is registered before any logon rights are granted; the two grant calls
            // below come after it.
            var installTaskResult =
                await taskScheduler.InstallTaskAsync(taskSchedulerInfo, userInfo, taskAction, progress, cancellationToken);
            if (installTaskResult.IsFailed)
            {
                eventLogger.Error("Installing scheduled task {taskName} for user {username} failed with: {errorMessage}",
                    taskSchedulerInfo.TaskName, userInfo.Username, installTaskResult.Errors.FirstOrDefault()?.Message);

                // hide implementation details from client
                return installTaskResult.WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                    "Could not install Scheduled Task"));
            }

            // Batch logon is granted first and interactive logon is denied second; each call is
            // checked on its own and a failure returns at once.
            var grantUserRightResult = await taskScheduler.GrantUserRightsAsync(userInfo.Username, BatchLogonRight,
                progress, cancellationToken);
            if (grantUserRightResult.IsFailed)
            {
                eventLogger.Error("Grant user right {batchLogonRight} of scheduled task user {username} failed with: {errorMessage}",
                    BatchLogonRight, userInfo.Username, grantUserRightResult.Errors.FirstOrDefault()?.Message);

                // hide implementation details from client
                return grantUserRightResult.WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                    "Could not install Scheduled Task"));
            }

            grantUserRightResult = await taskScheduler.GrantUserRightsAsync(userInfo.Username,
                DenyInteractiveLogonRight, progress, cancellationToken);
            if (grantUserRightResult.IsFailed)
            {
                eventLogger.Error("Deny interactive logon right of scheduled task user {username} failed with: {errorMessage}",
                    userInfo.Username, grantUserRightResult.Errors.FirstOrDefault()?.Message);

                // hide implementation details from client
                return grantUserRightResult.WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                    "Could not install Scheduled Task"));
            }

            eventLogger.Information("Installed scheduled task {taskName} for user {userName}",
                taskSchedulerInfo.TaskName, userInfo.Username);

            return Result.Ok();
        }

        /// <summary>
        /// The task name is the enum value's first name, the same as the one CreateTaskSchedulerInfo uses. The
        /// account, its group memberships and its rights are left in place.
        /// </summary>
        public async Task<Result> RemoveTaskAsync(TaskType taskType, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            logger.Verbose("Remove task {taskType}", taskType.FirstName());

            var taskName = taskType.FirstName();

            // A removal failure is tagged ErrorCode.Unknown, whereas install failures use
            // TaskSchedulerException.
            var removeTaskResult = await taskScheduler.RemoveTaskAsync(taskName, progress, cancellationToken);
            if (removeTaskResult.IsFailed)
            {
                // hide implementation details from client
                return removeTaskResult.WithError(new BeldanixError(ErrorCode.Unknown,
                    "Could not remove scheduled task."));
            }

            logger.Verbose("Remove task done");
            return Result.Ok();
        }

        /// <summary>
        /// Adds the account to one Windows group through the scheduler. A failure gets the same
        /// generic install error that InstallTaskAsync uses, so callers can return it directly.
        /// </summary>
        private async Task<Result> AddUserToWindowsGroup(WindowsGroupType groupType, UserInfo userInfo,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Information("Add user {username} to windows group for group type {groupType}", userInfo.Username,
                groupType);

            var addUserToGroupResult =
                await taskScheduler.AddUserToWindowsGroupAsync(groupType, userInfo, progress, cancellationToken);
            if (addUserToGroupResult.IsFailed)
            {
                eventLogger.Error("Could not add user {user} to Windows Group. Failed with: {errorMessage}",
                    userInfo.Username, addUserToGroupResult.Errors.FirstOrDefault()?.Message);
                // hide implementation details from client
                return addUserToGroupResult.ToResult()
                    .WithError(new BeldanixError(ErrorCode.TaskSchedulerException,
                        "Could not install Scheduled Task"));
            }

            // Only a result whose event is Added is written to the event log; any other event
            // still counts as success and returns Ok.
            if (addUserToGroupResult.Value.WindowsGroupEvent == WindowsGroupEvent.Added)
            {
                eventLogger.Information("User {user} added to group {group}", userInfo.Username,
                    addUserToGroupResult.Value.GroupName);
            }

            return Result.Ok();
        }

        private Result<string> GetBeldanixCliFilepath()
        {
            // The CLI sits in the program's folder. The process's main module is the runtime
            // itself where the program runs under Mono, so it can't point at that folder.
            var beldanixServiceFilepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BeldanixCliExe);
            string beldanixCliFilepath;
            try
            {
                // Example: with base directory C:\App\ the first path is C:\App\Beldanix.Cli.exe,
                // DirectoryName gives C:\App, and the result is C:\App\Beldanix.Cli.exe again.
                // FileInfo or Path.Combine can throw on a malformed path, and the catch below
                // handles that.
                beldanixCliFilepath = Path.Combine(new FileInfo(beldanixServiceFilepath).DirectoryName, BeldanixCliExe);
            }
            catch (System.Exception e)
            {
                // Any exception is logged to both loggers and turned into the generic install
                // error, so the caller never sees it thrown.
                logger.Error("GetBeldanixCliFilepath failed with: {errorMessage}", e.Message);
                eventLogger.Error("Could not find executable for BELDANIX Cli. Failed with: {errorMessage}", e.Message);
                return Result.Fail(new BeldanixError(ErrorCode.TaskSchedulerException,
                        "Could not install Scheduled Task"));
            }


            // File.Exists returns false instead of throwing when the path can't be checked, so
            // that case lands in the does-not-exist branch.
            if (File.Exists(beldanixCliFilepath))
            {
                return Result.Ok(beldanixCliFilepath);
            }

            logger.Error("File {beldanixCliFileName} does not exist.", beldanixCliFilepath);
            eventLogger.Error("File {beldanixCliFileName} does not exist.", beldanixCliFilepath);

            return Result.Fail(new BeldanixError(ErrorCode.TaskSchedulerException,
                "Could not install Scheduled Task"));
        }

        /// <summary>
        /// Picks the CLI arguments by task type. MonitorDynamicIp gets the DNS update arguments and
        /// any other TaskType gets the Let's Encrypt renewal arguments. Both start at today's date
        /// plus two hours, so local 02:00.
        /// </summary>
        private TaskAction CreateTaskAction(TaskType taskType, string cliExecutablePath)
        {
            // BELDANIX started daily at 2:00 am
            if (taskType == TaskType.MonitorDynamicIp)
            {
                return new TaskAction
                {
                    ExecutablePath = cliExecutablePath,
                    Arguments = "swyxondns update",
                    DailyTriggerStartTime = System.DateTime.Today + System.TimeSpan.FromHours(2)
                };
            }

            // LETSENCRYPT_MAINTENANCE
            return new TaskAction
            {
                ExecutablePath = cliExecutablePath,
                Arguments = "renew-letsencrypt",
                DailyTriggerStartTime = System.DateTime.Today + System.TimeSpan.FromHours(2)
            };
        }

        /// <summary>
        /// The task name must stay equal to taskType.FirstName(), because RemoveTaskAsync finds the
        /// task by that name.
        /// </summary>
        private TaskSchedulerInfo CreateTaskSchedulerInfo(TaskType taskType)
        {
            // Every task is set to run elevated under the same author value; only the description
            // differs by type.
            var taskSchedulerInfo = new TaskSchedulerInfo
            {
                TaskName = taskType.FirstName(),
                TaskAuthor = "IpPbx",
                RunElevated = true
            };

            // Any TaskType other than MonitorDynamicIp gets the certificate renewal description,
            // matching the fallback in CreateTaskAction.
            if (taskType == TaskType.MonitorDynamicIp)
            {
                taskSchedulerInfo.TaskDescription =
                    "This task detects the dynamic public IP address and updates the associated FQDN in the FenveDor DNS.";
            }
            else
            {
                taskSchedulerInfo.TaskDescription =
                    "This task triggers the Let's Encrypt client to check the validity of the certificate and to renew it before it expires.";
            }

            return taskSchedulerInfo;
        }
    }
}
