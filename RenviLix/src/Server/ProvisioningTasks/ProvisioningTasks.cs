/*
 * Runs a single background worker that moves locally stored provisioning tasks through their
 * states by talking to a central backend API. A timer calls ProcessTasks, which starts
 * InternalProcessTasks on the thread pool, and a write lock lets only one run proceed at a time.
 * Each run works in a fixed order: it cancels tasks marked ReadyToCancel, sends NotSent tasks to
 * the backend, and polls Sent tasks until the backend reports them finished. Finished tasks are
 * written back with their result, and other components are notified. The timer is then re-armed at
 * the two-minute default while unfinished tasks remain, stopped when none remain, or delayed by a
 * growing backoff after an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.ProvisioningTasks.Model;

namespace RenviLix.Server.ProvisioningTasks
{
    public class ProvisioningTasks
    {
        #region Fields

        /// <summary>
        /// Shared trace source used by every method here, both static and instance ones.
        /// </summary>
        internal static STraceInfo ClassTrace =
            new STraceInfo(TraceModules.SConfigFileUpdatesClass, typeof(ProvisioningTasks));

        /// <summary>
        /// Created lazily by Instance and then reused for the lifetime of the process.
        /// </summary>
        private static ProvisioningTasks _instance = null;

        /// <summary>
        /// Guards only the first creation of the singleton in Instance.
        /// </summary>
        private static readonly object StaticLock = new object();

        /// <summary>
        /// Normal polling interval of two minutes (120000 ms), used by Start whenever no delay is
        /// passed.
        /// </summary>
        private readonly TimeSpan _defaultTimeSpan;
        /// <summary>
        /// A System.Timers.Timer repeats by default, so once started it keeps raising Elapsed every
        /// Interval until Stop is called.
        /// </summary>
        private readonly System.Timers.Timer _circleTimer;
        /// <summary>
        /// Used only as a mutual-exclusion gate: InternalProcessTasks takes the write lock, and no
        /// read lock is taken in this class.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();



        /// <summary>
        /// Created on first use by the increase and decrease helpers and then shared by both, so
        /// the counter object is built once.
        /// </summary>
        private PerformanceCounter _performanceCounterMsTeamsUsersConfigured = null;
        /// <summary>
        /// Number of consecutive failed runs. It sets the backoff in StartTimerAfterException and
        /// is reset to zero after any run that completes without an exception.
        /// </summary>
        private int _errorCount=0;

        #endregion


        #region Construction

        /// <summary>
        /// The constructor only sets up the timer and does not start it, so nothing runs until
        /// Start or ProcessTasks is called.
        /// </summary>
        private ProvisioningTasks()
        {


            _defaultTimeSpan = TimeSpan.FromMinutes(2);
            _circleTimer = new System.Timers.Timer();
            _circleTimer.Interval = _defaultTimeSpan.TotalMilliseconds;
            _circleTimer.Elapsed += _circleTimerOnElapsed;
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Raised on a thread-pool thread. ProcessTasks hands the work off again, so the handler
        /// returns at once.
        /// </summary>
        private void _circleTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            ProcessTasks();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Uses double-checked locking: after the first creation the instance is returned without
        /// taking StaticLock, and the second null check inside the lock stops two racing threads
        /// from each creating one.
        /// </summary>
        public static ProvisioningTasks Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (StaticLock)
                {
                    if (_instance == null)
                    {
                        _instance = new ProvisioningTasks();
                    }

                    return _instance;
                }
            }
        }

        #endregion

        #region Methods, Functions, Subs


        /// <summary>
        /// Start the service
        /// </summary>
        /// <param name="delay"></param>
        public void Start(TimeSpan? delay = null)
        {
            // With no delay this is 120000 ms. A delay of ten minutes gives 600000 ms.
            _circleTimer.Interval = delay?.TotalMilliseconds ?? _defaultTimeSpan.TotalMilliseconds;
            _circleTimer.Start();

            // In the code shown, only StartTimerAfterException passes a delay, so this branch
            // reports the failure count that caused the longer wait.
            if (delay.HasValue)
            {
                ClassTrace.Trace(
                    "Start",
                    $"ProvisioningTasks Next Run at {DateTime.Now.AddMilliseconds(_circleTimer.Interval)} ms after {_errorCount} times of failed attempts.");
            }
            else
            {
                ClassTrace.TraceInfo("Start",
                    $"ProvisioningTasks Next Run at {DateTime.Now.AddMilliseconds(_circleTimer.Interval)} ms.");
            }
        }

        /// <summary>
        /// Stops the control timer.
        /// </summary>
        public void Stop()
        {
            // Only stops future ticks. A run that is already executing finishes normally and may
            // start the timer again itself.
            _circleTimer.Stop();

            ClassTrace.TraceInfo("Stop", "ProvisioningTasks stopped.");
        }


        /// <summary>
        /// Processes the provisioning tasks in the background.
        /// </summary>
        public void ProcessTasks()
        {
            // Fire-and-forget, so the caller is never blocked. InternalProcessTasks catches its
            // own exceptions, so the returned task is not observed here.
            Task.Run(
                InternalProcessTasks
            );

        }

        /// <summary>
        /// Holds the write lock for the whole run, so cancelling, sending and polling never overlap
        /// with another run.
        /// </summary>
        private void InternalProcessTasks()
        {
            ClassTrace.TraceInfo("ProcessTasks", "Starting.");

            // If cannot enter write lock, another thread is already processing tasks.
            if (!_lock.TryEnterWriteLock(TimeSpan.FromMilliseconds(1000)))
            {
                // A skipped run returns before the try block, so it neither releases a lock it
                // never took nor touches the timer; the run that holds the lock reschedules on its
                // own.
                ClassTrace.TraceWarning("ProcessTasks", "Another thread is already processing provisioning tasks. Skipping this run.");
                return;
            }

            try
            {
                // Get new provisioning tasks from backend.
                var provisioningTasksDataAdapter = new ProvisioningTasksDataAdapter();
                // First cancel tasks that have been cancelled.
                var provisioningTasks = provisioningTasksDataAdapter.GetProvisioningTasks(ProvTaskState.ReadyToCancel);
                // The three state queries are separate calls to the adapter, so a task that the
                // send step moves to Sent is picked up again by the Sent query later in the same
                // run.
                if (provisioningTasks.Count > 0)
                {
                    ProcessCancellingProvisioningTasks(
                        provisioningTasks, provisioningTasksDataAdapter);
                }
                // Then process new tasks.
                provisioningTasks = provisioningTasksDataAdapter.GetProvisioningTasks(ProvTaskState.NotSent);
                if (provisioningTasks.Count > 0)
                {
                    ProcessNotSentProvisioningTasks(
                        provisioningTasks, provisioningTasksDataAdapter
                    );
                }

                // Check if there are still sent tasks that need to be processed.
                provisioningTasks = provisioningTasksDataAdapter.GetProvisioningTasks(ProvTaskState.Sent);
                if (provisioningTasks.Count > 0)
                {
                    // Tasks that the backend has not yet finished are left in Sent and counted as
                    // unfinished below, which keeps the timer running.
                    ProcessSentProvisioningTasks(provisioningTasks);
                }

                // Check if there are still not finished tasks in backend. If there are then wait for the next run.
                if (provisioningTasksDataAdapter.GetProvisioningTaskNotFinishedCount() > 0)
                {
                    ClassTrace.TraceInfo(
                        "ProcessTasks",
                        $"There are still {provisioningTasks.Count} provisioning tasks in Sent state after processing. They will be processed in the next run."
                    );
                    // Calling Start without a delay also returns the interval to two minutes, so a
                    // backoff interval ends after one clean run.
                    Start();
                }
                else
                {
                    // No more provisioning tasks in Sent state. We can stop the timer. It will be started again when new tasks come in.
                    ClassTrace.TraceInfo(
                        "ProcessTasks",
                        "All provisioning tasks in Sent state are processed. No more provisioning task in Sent state."
                    );
                    // The timer stays stopped until something calls Start or ProcessTasks again.
                    Stop();
                }

                // Reached only when no exception was thrown, so the next failure backs off from
                // ten minutes again.
                _errorCount = 0;

            }
            catch (AggregateException ex)
            {
                // The blocking .Result and .Wait calls used in the helpers wrap task failures in
                // AggregateException, which lands here.
                ClassTrace.TraceError("ProcessProvisioningTasks",
                    "Failed: " + ex.Message);
                // Traces every nested inner exception, not just the outer message.
                TraceAggregateException(ex);
                StartTimerAfterException();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ProcessProvisioningTasks",
                    "Failed: " + ex.Message);
                ClassTrace.TraceException(ex);
                StartTimerAfterException();
            }
            finally
            {
                // Runs for every path that passed TryEnterWriteLock, including both catch blocks,
                // so the next run is not blocked after a failure.
                _lock.ExitWriteLock();
                ClassTrace.TraceInfo("ProcessTasks", "Done");
            }
            
        }

        /// <summary>
        /// The count is increased before the delay is computed. The first failure waits 10 minutes,
        /// the second 20 and the third 30, growing by ten minutes for each consecutive failure.
        /// </summary>
        private void StartTimerAfterException()
        {
            _errorCount++;

            // After an error, make a longer delay.
            Start(
                TimeSpan.FromMinutes(10*_errorCount)
            );
        }

        /// <summary>
        /// Recurses into nested AggregateExceptions, so only the leaf exceptions are traced, each
        /// once.
        /// </summary>
        private static void TraceAggregateException(AggregateException aggregateException)
        {
            foreach (var ex in aggregateException.InnerExceptions)
            {
                if (ex is AggregateException aggException)
                {
                    TraceAggregateException(aggException);
                    continue;
                }

                ClassTrace.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns the ErrorText member of a JSON response, or an empty string when the member is
        /// absent or null. Any exception thrown while parsing or reading the document is traced and
        /// also yields an empty string, so callers never see it.
        /// </summary>
        private static string GetErrorTextFromResponseDocument(string responseDocument)
        {
            try
            {
                dynamic responseObject = JsonConvert.DeserializeObject(responseDocument);
                return responseObject?.ErrorText != null ? responseObject.ErrorText.ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetErrorTextFromResponseDocument",
                    "Failed to deserialize response document: " + ex.Message);
                ClassTrace.TraceException(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the backend task, attaches the request and the response document, and then
        /// schedules it. Each step runs only if the previous one succeeded, and the local task is
        /// marked Sent only if all of them succeeded.
        /// </summary>
        private static void SendSingleTaskToBackend(
            CentralizedServicesApi api,
            ProvisioningTask provisioningTask,
            ProvisioningTasksDataAdapter provisioningTasksDataAdapter

        )
        {
            // Taks title.
            var title = "";
            // Provision has no case and keeps an empty title; it is told apart through the boolean
            // argument of PostTask instead.
            switch (provisioningTask.TaskType)
            {
                case ProvTaskType.Activate:
                    title = "Assign Public Number";
                    break;
                case ProvTaskType.Deactivate:
                    title = "Remove Public Number";
                    break;
                case ProvTaskType.Deprovision:
                    title = "Remove Service";
                    break;
            }

            // The second argument is true only for Provision tasks.
            var backEndTaskId = 
                api.PostTask(
                    LicenseManager.InstanceId,
                    provisioningTask.TaskType == ProvTaskType.Provision,
                    title

                ).Result; // Wait for the task to complete.

            // If this call fails then backEndTaskId is 0 and we can skip the rest of the code.
            if (backEndTaskId == 0)
            {
                return;
            }

            // Starts as false, so if any call in the try block throws, the finally block deletes
            // the half-built backend task before the exception reaches InternalProcessTasks.
            var carryOn = false;
 
            try
            {
                carryOn =
                    api.PostTaskAttachment(
                        LicenseManager.InstanceId,
                        backEndTaskId,
                        CentralizedServicesApi.TenantTaskAttachmentType
                           .ThirdPartyRequest,
                        provisioningTask.RequestDocument
                    ).Result; // Wait for the task to complete.
          

                // A failed request upload skips the response upload and the scheduling, and leaves
                // carryOn false for the cleanup below.
                if (carryOn == false)
                {
                    ClassTrace.TraceError(nameof(ProcessTasks),
                        $"Cannot post request document for task {provisioningTask.Id}!");
                }
                else
                {
                    // The local ResponseDocment is posted as the ThirdPartyRequestResult
                    // attachment, which ProcessFinishedTask later reads back.
                    carryOn =
                        api.PostTaskAttachment(
                            LicenseManager.InstanceId,
                            backEndTaskId,
                            CentralizedServicesApi.TenantTaskAttachmentType
                               .ThirdPartyRequestResult,
                            provisioningTask.ResponseDocment
                        ).Result; // Wait for the task to complete.
                

                    if (carryOn == false)
                    {
                        ClassTrace.TraceError(nameof(ProcessTasks),
                            $"Cannot post response document for task {provisioningTask.Id}!");
                    }
                    else
                    {
                        // Scheduling is the last step. Only its success leaves carryOn true.
                        carryOn = api.ScheduleTask(LicenseManager.InstanceId, backEndTaskId).Result; // Wait for the task to complete.

                        if (carryOn == false)
                        {
                            ClassTrace.TraceError(nameof(ProcessTasks),
                                $"Cannot schedule task {provisioningTask.Id}!");
                        }
                    }
                }
            }
            finally
            {
                // On any failure the backend task is deleted and the local task keeps its NotSent
                // state, so the next run sends it again from scratch.
                if (carryOn == false)
                {
                    api.DeleteTask(LicenseManager.InstanceId, backEndTaskId).Wait();
                }
                else
                {
                    // Stores the backend task id, which ProcessSentProvisioningTasks needs later
                    // to poll this task.
                    provisioningTasksDataAdapter.SetProvisioningTaskState(
                        provisioningTask.Id,
                        ProvTaskState.Sent,
                        null,
                        backEndTaskId,
                        null
                    );
                }
            }

        }

        /// <summary>
        /// Polls the backend for each task in state Sent and closes the local record once the
        /// backend reports it finished, or marks it cancelled if the backend no longer knows it.
        /// </summary>
        private void ProcessSentProvisioningTasks(
            List<ProvisioningTask> provisioningTasks)
        {
            if (provisioningTasks.Count == 0)
            {
                return;
            }

            using (var api = new CentralizedServicesApi())
            {
                // The return value is not used; the call is made once before any task request on
                // this api instance.
                api.GetApiVersion();

                foreach (var provisioningTask in provisioningTasks)
                {
                    ClassTrace.TraceInfo(
                        nameof(ProcessTasks),
                        $"Processing provisioning task with id {provisioningTask.Id} and type {provisioningTask.TaskType}"
                    );

                    // Such a task cannot be polled and stays in Sent, so it is skipped again on
                    // every run.
                    if (!provisioningTask.BackEndTaskId.HasValue)
                    {
                        ClassTrace.TraceError(
                            nameof(ProcessTasks),
                            $"Processing provisioning task with id {provisioningTask.Id} and type {provisioningTask.TaskType}. BackEndTaskId is null."
                        );
                        continue;
                    }

                    // Item2 reports that the backend task was not found, and Item1 holds the task
                    // object otherwise.
                    var task = api.GetTask(
                        LicenseManager.InstanceId,
                        provisioningTask.BackEndTaskId.Value
                    ).Result;


                    if (task.Item2)
                    {
                        // 404 Not Found
                        HandleTaskNotFoundInBackend(provisioningTask);
                    }
                    else
                    {
                        // Still exists in backend, check if it is finished or finished and confirmed.
                        if (task.Item1 == null) // Should never happen.
                        {
                            // The local task stays in Sent and is polled again in the next run.
                            continue;
                        }

                        var generictask = (GenericTenantTask)task.Item1;

                        // Tasks in any other backend state are left alone and polled again in
                        // later runs.
                        if (generictask.TaskState is TaskState.Finished or TaskState.FinishedAndConfirmed)
                        {
                            ProcessFinishedTask(api, provisioningTask, generictask);
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Closes a task whose backend counterpart is gone as Finished with result Cancelled. Only
        /// public-number listeners are told; no port handler or performance counter is involved.
        /// </summary>
        private void HandleTaskNotFoundInBackend(ProvisioningTask provisioningTask)
        {
            var provisioningTasksDataAdapter =
                new ProvisioningTasksDataAdapter();

            provisioningTasksDataAdapter.SetProvisioningTaskState(
                provisioningTask.Id, ProvTaskState.Finished, "Task in backend not found", null, ProvTaskResult.Cancelled);

            if (provisioningTask.TaskType is ProvTaskType.Activate or ProvTaskType.Deactivate)
            {
                PublicNumberProvisioningTasks.OnPublicNumberProvisioningTaskChanged(
                    provisioningTask.Id);
            }
        }

        /// <summary>
        /// genericTask is dynamic, so its TaskState and TaskResult members are resolved at run
        /// time.
        /// </summary>
        private void ProcessFinishedTask(
            CentralizedServicesApi api,
            ProvisioningTask provisioningTask,
            dynamic genericTask
        )
        {
            var provisioningTasksDataAdapter =
                        new ProvisioningTasksDataAdapter();

            // The backend id was checked in ProcessSentProvisioningTasks before this call, so the
            // null-forgiving Value is reached only with an id.
            var responseDocument =
                api.GetTaskAttachment(
                    LicenseManager.InstanceId,
                    provisioningTask.BackEndTaskId!.Value,
                    CentralizedServicesApi.TenantTaskAttachmentType.ThirdPartyRequestResult
                ).Result;


            var errorText =
                        GetErrorTextFromResponseDocument(
                            responseDocument
                        );

            // With no ErrorText in the response, the stored text records which finished state the
            // backend reported.
            if (string.IsNullOrEmpty(errorText))
            {
                errorText =
                    genericTask.TaskState == TaskState.FinishedAndConfirmed
                            ? "Finished and Confirmed in backend"
                            : "Finished in backend";
            }

            // A null document is not stored, but the error text is still written with the state
            // below.
            if (responseDocument != null)
            {
                provisioningTasksDataAdapter.SetProvisioningResponse(
                    provisioningTask.Id, responseDocument, errorText);
            }

            // Backend Succeeded and Failed map straight across, and any other backend result
            // becomes Cancelled.
            var taskResult = MapTaskResult(genericTask.TaskResult);
            // Set the task to finished in the local database.
            provisioningTasksDataAdapter
                .SetProvisioningTaskState(
                    provisioningTask.Id,
                    ProvTaskState.Finished,
                    errorText,
                    null,
                    taskResult
                );

            // The local state is already Finished when listeners run. If they or the confirmation
            // throw, the task is not polled again, and the run backs off.
            NotifyTaskCompletion(provisioningTask, taskResult);
            // Confirm tasks that are finished and confirmed in the backend.
            if (genericTask.TaskState == TaskState.FinishedAndConfirmed)
            {
                // Only tasks the backend already reports as FinishedAndConfirmed are confirmed.
                // Plain Finished tasks are closed locally without this call.
                api.ConfirmTask(
                    LicenseManager.InstanceId,
                    provisioningTask.BackEndTaskId.Value
                ).Wait(); // Wait for the task to complete.
            }
        }

        /// <summary>
        /// Example: TaskResult.Failed gives ProvTaskResult.Failed. Any value other than Succeeded
        /// or Failed falls through to Cancelled.
        /// </summary>
        private ProvTaskResult MapTaskResult(TaskResult taskResult)
        {
            if (taskResult == TaskResult.Succeeded)
            {
                return ProvTaskResult.Succeeded;
            }

            if (taskResult == TaskResult.Failed)
            {
                return ProvTaskResult.Failed;
            }

            return ProvTaskResult.Cancelled;
        }

        /// <summary>
        /// Activate and Deactivate tell public-number listeners and adjust the usage counter on
        /// success. Provision and Deprovision go to the port handlers with the mapped result. Any
        /// other type throws, which aborts the current run and triggers the backoff.
        /// </summary>
        private void NotifyTaskCompletion(ProvisioningTask provisioningTask, ProvTaskResult taskResult)
        {
            if (provisioningTask.TaskType is ProvTaskType.Activate or ProvTaskType.Deactivate)
            {
                PublicNumberProvisioningTasks.OnPublicNumberProvisioningTaskChanged(
                    provisioningTask.Id);
            }

            switch (provisioningTask.TaskType)
            {
                case ProvTaskType.Provision:
                    PortProvisioningTasks.OnProvisioningTaskCompleted(provisioningTask.Id, taskResult);
                    break;
                case ProvTaskType.Activate:
                {
                    if (taskResult == ProvTaskResult.Succeeded)
                    {
                        IncreasePerformanceCounterValue();
                    }
                    break;
                }
                case ProvTaskType.Deactivate:
                {
                    if (taskResult == ProvTaskResult.Succeeded)
                    {
                        DecreasePerformanceCounterValue();
                    }
                    break;
                }

                case ProvTaskType.Deprovision:
                    PortProvisioningTasks.OnDeprovisioningTaskCompleted(provisioningTask.Id, taskResult);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }


        }

        /// <summary>
        /// Called only for successful Activate tasks. The counter is created lazily on first use.
        /// </summary>
        private void IncreasePerformanceCounterValue()
        {
            if (_performanceCounterMsTeamsUsersConfigured == null)
            {
                _performanceCounterMsTeamsUsersConfigured = SPerformanceCounterManager
                    .CreatePerformanceCounter(SPerformanceCounterManager.CounterName
                        .IpDialPlanElnedexConnectLicenseConsumption, false);
            }

            _performanceCounterMsTeamsUsersConfigured.Increment();
        }

        /// <summary>
        /// Called only for successful Deactivate tasks, and shares the same lazily created counter
        /// as the increase helper.
        /// </summary>
        private void DecreasePerformanceCounterValue()
        {
            if (_performanceCounterMsTeamsUsersConfigured == null)
            {
                _performanceCounterMsTeamsUsersConfigured = SPerformanceCounterManager
                    .CreatePerformanceCounter(SPerformanceCounterManager.CounterName
                        .IpDialPlanElnedexConnectLicenseConsumption, false);
            }

            _performanceCounterMsTeamsUsersConfigured.Decrement();
        }

        /// <summary>
        /// Sends each NotSent task through SendSingleTaskToBackend on one shared api instance,
        /// which is disposed when the loop ends.
        /// </summary>
        private void ProcessNotSentProvisioningTasks(List<ProvisioningTask> provisioningTasks,
            ProvisioningTasksDataAdapter provisioningTasksDataAdapter)
        {
            if (provisioningTasks.Count == 0)
            {
                return;
            }

            using (var api = new CentralizedServicesApi())
            {
                api.GetApiVersion();

                foreach (var provisioningTask in provisioningTasks)
                {
                    ClassTrace.TraceInfo(
                        nameof(ProcessTasks),
                        $"Processing provisioning task with id {provisioningTask.Id} and type {provisioningTask.TaskType}"
                    );

                    // Send the task to the backend and, on success, set it to state Sent in the local database.
                    // Failed tasks are removed from the backend again and stay unsent.
                    SendSingleTaskToBackend(
                        api, provisioningTask, provisioningTasksDataAdapter
                    );

                    // Listeners are told after every send attempt, whether or not the task reached
                    // state Sent.
                    if (provisioningTask.TaskType is ProvTaskType.Activate or ProvTaskType.Deactivate)
                    {
                        PublicNumberProvisioningTasks.OnPublicNumberProvisioningTaskChanged(
                            provisioningTask.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Tasks without a backend id are closed locally at once. Others are cancelled in the
        /// backend first, and are closed locally only when that succeeds.
        /// </summary>
        private void ProcessCancellingProvisioningTasks(List<ProvisioningTask> provisioningTasks,
            ProvisioningTasksDataAdapter provisioningTasksDataAdapter)
        {
            if (provisioningTasks.Count == 0)
            {
                return;
            }

            using (var api = new CentralizedServicesApi())
            {
                api.GetApiVersion();

                foreach (var provisioningTask in provisioningTasks)
                {
                    // A task that was never sent has no backend task, so it is closed locally.
                    if (!provisioningTask.BackEndTaskId.HasValue)
                    {
                        // The cancelled result is written with the text "Cancelled" and no backend
                        // id.
                        provisioningTasksDataAdapter
                            .SetProvisioningTaskState(
                                provisioningTask.Id,
                                ProvTaskState.Finished,
                                "Cancelled",
                                null,
                                ProvTaskResult.Cancelled
                            );

                        if (provisioningTask.TaskType is ProvTaskType.Activate or ProvTaskType.Deactivate)
                        {
                            PublicNumberProvisioningTasks.OnPublicNumberProvisioningTaskChanged(
                                provisioningTask.Id);
                        }

                        continue;
                    }

                    // A task is cancelled by cancelling it in the backend. If that fails, it is tried again in the next run.
                    if (provisioningTask.BackEndTaskId.HasValue)
                    {
                        // The task is closed locally only when the backend confirms the
                        // cancellation.
                        if (api.CancelTask(
                                LicenseManager.InstanceId,
                                provisioningTask.BackEndTaskId.Value
                            ).Result) // Wait for the task to complete.
                        {

                            ClassTrace.TraceInfo(
                                nameof(ProcessTasks),
                                $"Cancelling provisioning task with id {provisioningTask.Id} and type {provisioningTask.TaskType} in backend done!"
                            );

                            provisioningTasksDataAdapter
                                .SetProvisioningTaskState(
                                    provisioningTask.Id,
                                    ProvTaskState.Finished,
                                    "Cancelled",
                                    null,
                                    ProvTaskResult.Cancelled
                                );

                            if (provisioningTask.TaskType is ProvTaskType.Activate or ProvTaskType.Deactivate)
                            {
                                PublicNumberProvisioningTasks.OnPublicNumberProvisioningTaskChanged(
                                    provisioningTask.Id);
                            }

                            continue;
                        }
                    }

                    // Reached only when CancelTask returned false. The task keeps its
                    // ReadyToCancel state and is fetched again in the next run.
                    ClassTrace.TraceWarning(
                        nameof(ProcessTasks),
                        $"Cancelling provisioning task with id {provisioningTask.Id} and type {provisioningTask.TaskType} in backend failed"
                    );
                }
            }
        }

        #endregion
    }
}
