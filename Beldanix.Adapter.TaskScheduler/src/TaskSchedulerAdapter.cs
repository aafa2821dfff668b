/*
 * Implements the scheduler contract on top of the Task Scheduler managed library and the account
 * helpers. Each operation runs on the thread pool and reports failure as a Result. The UserInfo
 * returned by GetTaskUserAccountAsync carries the username and password that InstallTaskAsync
 * registers the task under, and the directory path that AddUserToWindowsGroupAsync adds to a
 * group. Membership goes either to the local Administrators group or to a group whose SID is read
 * from the registry. TaskSchedulerAdapterMock satisfies the same contract with fixed successes and
 * no system changes.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Microsoft.Win32.TaskScheduler;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;
using Task = System.Threading.Tasks.Task;
using TaskAction = Beldanix.Contracts.Models.TaskAction;

namespace Beldanix.Adapter.TaskScheduler
{
    /// <summary>
    /// Each method hands its cancellation token only to Task.Run. The token can therefore prevent
    /// an operation from starting, but it does not stop one that is already running.
    /// </summary>
    public class TaskSchedulerAdapter : IBeldanixTaskScheduler
    {
        private readonly ILogger logger;
        private readonly UserCreationHelper userCreationHelper;
        private readonly IWindowsApi windowsApi;

        public TaskSchedulerAdapter(ILogger logger, IWindowsApi windowsAPi)
        {
            this.logger = logger;
            // The helper is built here rather than injected, and it uses the same logger.
            userCreationHelper = new UserCreationHelper(logger);
            windowsApi = windowsAPi;
        }

        public Task<Result> InstallTaskAsync(TaskSchedulerInfo taskSchedulerInfo, UserInfo userInfo, TaskAction taskAction,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("InstallTaskAsync");
                // A TaskService created without arguments connects to the local machine. The using
                // block releases that connection once registration ends.
                using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    var task = taskService.NewTask();

                    task.RegistrationInfo.Author = taskSchedulerInfo.TaskAuthor;
                    task.RegistrationInfo.Description = taskSchedulerInfo.TaskDescription;
                    task.Principal.LogonType = TaskLogonType.InteractiveToken;

                    // Without RunElevated the definition keeps the library's default run level.
                    if (taskSchedulerInfo.RunElevated)
                    {
                        task.Principal.RunLevel = TaskRunLevel.Highest;
                    }

                    var triggers = task.Triggers;
                    // Both the constructor argument and DaysInterval set a one-day interval. The
                    // start boundary sets both the first run and the time of day of every run.
                    var dailyTrigger = new DailyTrigger(1) { DaysInterval = 1 };
                    dailyTrigger.StartBoundary = taskAction.DailyTriggerStartTime;
                    triggers.Add(dailyTrigger);

                    // The null third argument leaves the working directory unset.
                    task.Actions.Add(new ExecAction(taskAction.ExecutablePath,
                        taskAction.Arguments, null));

                    // Only the registration is guarded. An exception while building the definition
                    // above faults the returned task instead of producing a failed Result.
                    try
                    {
                        logger.Information(
                            "Add task {taskName} for user {username}",
                            taskSchedulerInfo.TaskName,
                            userInfo.Username);
                        // CreateOrUpdate replaces a task of the same name, so reinstalling is
                        // repeatable. The account name and password are passed with the S4U logon
                        // type, under which the task runs without that user being logged on.
                        taskService.RootFolder.RegisterTaskDefinition(
                            taskSchedulerInfo.TaskName, task,
                            TaskCreation.CreateOrUpdate,
                            userInfo.Username, userInfo.Password, TaskLogonType.S4U,
                            null);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(
                            "Installing scheduled task {taskName} for user {username} failed with: {errorMessage}",
                            taskSchedulerInfo.TaskName,
                            userInfo.Username,
                            ex.Message);

                        return Result.Fail($"Installing scheduled task {taskSchedulerInfo.TaskName} for user {userInfo.Username} failed with: " +
                                           ex.Message);
                    }
                }

                return Result.Ok();
            }, cancellationToken);
        }

        public Task<Result> RemoveTaskAsync(string taskName, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    // Passing false asks the library not to throw when no task of that name
                    // exists, so removing twice still returns Ok. Other errors are not caught and
                    // fault the returned task.
                    taskService.RootFolder.DeleteTask(taskName, false);

                    logger.Verbose("Task {taskName} removed", taskName);
                }

                return Result.Ok();
            }, cancellationToken);
        }

        public Task<Result<UserInfo>> GetTaskUserAccountAsync(TaskType taskType, string securePassword, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("GetTaskUserAccountAsync");
                // The account name is derived from the enum value's first name: a task type named X gives user
                // "XAcc" and full name "X Account". Renaming an enum member therefore creates a
                // new account instead of reusing the old one.
                var user = $"{taskType.FirstName()}Acc";
                var accountFullname = $"{taskType.FirstName()} Account";
                var accountDescription = $"Account handling the {taskType.FirstName()} scheduled task.";

                // Finds or creates the local account and sets its password to securePassword on
                // every call. A successful result therefore holds a password that matches the
                // account.
                var createUserResult = userCreationHelper.CreateUser(user,
                    securePassword,
                    accountFullname,
                    accountDescription);
                if (createUserResult.IsFailed)
                {
                    return createUserResult;
                }

                return Result.Ok(createUserResult.Value);
            }, cancellationToken);
        }

        public Task<Result> GrantUserRightsAsync(string username, string privilegeName, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("Configure policy {privilegeName} for user {username}", privilegeName, username);
                // The privilege name goes to the LSA unchanged, for example "SeBatchLogonRight".
                // The helper logs its own failures; only Win32Exception is turned into a failed
                // Result there.
                var grantLogonRightResult = UserRightHelper.AddAccountRights(username, privilegeName, logger);
                if (grantLogonRightResult.IsFailed)
                {
                    return grantLogonRightResult;
                }

                return Result.Ok();
            }, cancellationToken);
        }

        public Task<Result<AddToGroupResult>> AddUserToWindowsGroupAsync(WindowsGroupType groupType, UserInfo userInfo,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("AddUserToWindowsGroupAsync");

                // LocalAdmin uses the built-in Administrators group. Every other group type uses
                // the group configured by SID in the registry.
                if (groupType == WindowsGroupType.LocalAdmin)
                {
                    // The name comes back without a domain prefix, so AddUserToGroup looks it up
                    // on this machine.
                    var adminGroupName = userCreationHelper.GetAdministratorsGroupName();
                    if (string.IsNullOrWhiteSpace(adminGroupName))
                    {
                        return Result.Fail<AddToGroupResult>("Could not find Administrators group.");
                    }

                    return userCreationHelper.AddUserToGroup(userInfo, adminGroupName);
                }

                var adminGroupSidResult = windowsApi.ReadStringFromRegistry(
                    "General\\CurrentVersion\\Options",
                    "AdminGroupSID");

                // A missing or unreadable value stops here, and the reader's errors are carried
                // over into the AddToGroupResult result type.
                if (adminGroupSidResult.IsFailed)
                {
                    return adminGroupSidResult.ToResult<AddToGroupResult>();
                }
                
                // An empty value gives an empty name and the failure below. An invalid or
                // unmappable SID throws inside the helper and faults the returned task.
                var ipPbxServiceGroup = userCreationHelper.GetIpPbxServiceGroup(adminGroupSidResult.Value);
                logger.Verbose("IpPbxService group is: {servicesGroup}", ipPbxServiceGroup);
                if (string.IsNullOrWhiteSpace(ipPbxServiceGroup))
                {
                    return Result.Fail<AddToGroupResult>("Could not find IpPbx services group.");
                }

                // The translated name normally has the form DOMAIN\Group, so the helper binds that
                // domain's directory to find the group.
                return userCreationHelper.AddUserToGroup(userInfo, ipPbxServiceGroup);
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Logs each call and returns fixed successes without creating tasks, accounts, memberships or
    /// rights, so the surrounding flow can run without changing the machine.
    /// </summary>
    public class TaskSchedulerAdapterMock : IBeldanixTaskScheduler
    {
        private readonly ILogger logger;

        public TaskSchedulerAdapterMock(ILogger logger)
        {
            this.logger = logger;
        }

        public Task<Result> InstallTaskAsync(TaskSchedulerInfo taskSchedulerInfo, UserInfo userInfo, TaskAction taskAction,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("InstallTaskAsync");
                return Result.Ok();
            }, cancellationToken);
        }

        public Task<Result> RemoveTaskAsync(string taskName, IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("RemoveTaskAsync: {taskName}", taskName);
                return Result.Ok();
            }, cancellationToken);
        }

        public Task<Result<UserInfo>> GetTaskUserAccountAsync(TaskType taskType, string securePassword, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("GetTaskUserAccountAsync: taskType: {taskType}", taskType.FirstName()); 
                // Every identity field is the bare task type name, without the "Acc" suffix or
                // machine prefix the real adapter produces. The password is echoed back.
                return Result.Ok(new UserInfo
                {
                    WindowsIdentity = taskType.FirstName(),
                    Password = securePassword,
                    Path = taskType.FirstName(),
                    Username = taskType.FirstName()
                });
            }, cancellationToken);
        }

        public Task<Result<AddToGroupResult>> AddUserToWindowsGroupAsync(WindowsGroupType groupType,
            UserInfo userInfo,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("AddUserToIpPbxServiceGroupAsync");
                // Reports a fresh addition to a fixed group name whatever groupType is requested.
                return Result.Ok(new AddToGroupResult
                {
                    GroupName = "IpPbxServiceGroup",
                    WindowsGroupEvent = WindowsGroupEvent.Added
                });
            }, cancellationToken);
        }

        public Task<Result> GrantUserRightsAsync(string username, string privilegeName, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                logger.Verbose("GrantUserRights, username: {username}, privilegeName: {privilegeName}", username, privilegeName);
                return Result.Ok();
            }, cancellationToken);
        }
    }
}
