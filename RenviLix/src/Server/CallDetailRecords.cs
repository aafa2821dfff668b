/*
 * Buffers call detail records in a synchronized queue, writes them to the database on one worker
 * thread, and runs a daily timer that deletes records older than the configured retention. All
 * state lives in one static instance that Start, Stop and AddCallDetailRecord forward to, and
 * records added before Start stay queued until the worker runs. The worker writes batches of up to
 * twenty and updates two performance counters. Each deletion run stores its time, so after a
 * restart the schedule can tell whether today's deletion is still due.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RenviLix.Server
{
    public class CallDetailRecords
    {
        /// <summary>
        /// Written by Stop and read by the worker loop. Stop also sets WaitEvent, so a waiting
        /// worker sees the flag without running into its timeout.
        /// </summary>
        private bool _stop;
        private Queue _queue;
        private readonly CdrDataAdapter _cdrDataAdapter;
        protected AutoResetEvent WaitEvent;
        private Thread _workerThread;
        private readonly PerformanceCounter _pendingActionCount;
        private readonly PerformanceCounter _actionPerSecondCount;
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(CallDetailRecords));
        private static readonly CallDetailRecords m_sSingleton = new CallDetailRecords();
        private Timer _deleteTimer;
        private DateTime _lastCdrDeletionDate;

        public static void Start()
        {
            m_sSingleton._Start();
        }

        public static void Stop()
        {
            ClassTrace.TraceInfo("Stop", "()");
            if (m_sSingleton != null)
            {
                m_sSingleton._stop = true;
                m_sSingleton.WaitEvent.Set();
            }
        }

        /// <summary>
        /// Null records are ignored. The pending counter rises by one per record here and falls by
        /// the batch size in the worker, so it tracks records queued but not yet handed to the
        /// adapter.
        /// </summary>
        internal static void AddCallDetailRecord(CallDetailRecord record)
        {
            if (null != record)
            {
                m_sSingleton._queue.Enqueue(record);
                if (m_sSingleton._pendingActionCount != null)
                {
                    m_sSingleton._pendingActionCount.Increment();
                }

                m_sSingleton.WaitEvent.Set();
            }
        }

        public CallDetailRecords()
        {
            InitializeQueue();
            _stop = false;
            _cdrDataAdapter = new CdrDataAdapter();
            WaitEvent = new AutoResetEvent(false);
            _workerThread = null;
            _pendingActionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.CounterCountOfActionsInQueue);
            _actionPerSecondCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.CounterActionPerSecond);
        }

        private void InitializeQueue()
        {
            if (_queue != null)
            {
                ClassTrace.TraceInfo("InitializeQueue", "Queue reinitialized");
                _queue = null;
            }

            // The synchronized wrapper serializes each Enqueue, Dequeue and Count call between
            // producer threads and the worker. 100 is only the initial capacity, and the queue
            // grows beyond it.
            _queue = Queue.Synchronized(new Queue(100));
            if (_pendingActionCount != null) { _pendingActionCount.RawValue = 0; }
        }

        private void _Start()
        {
            ClassTrace.TraceInfo("_Start", "()");
            _stop = false;

            _workerThread = new Thread(worker);
            _workerThread.Name = "CallDetailRecords.Worker";
            _workerThread.Start();

            _lastCdrDeletionDate = GetLastCallDetailRecordsDeletion();
            ScheduleNextCallDetailRecordDeletion();
        }

        private void worker()
        {
            ClassTrace.TraceInfo("loop", "starting");
            do
            {
                try
                {
                    // With an empty queue the thread sleeps until a producer or Stop sets
                    // WaitEvent, or for at most 100000 ms, so _stop is rechecked at least every
                    // 100 seconds.
                    if (_queue.Count == 0 && !_stop)
                    {
                        ClassTrace.TraceVerbose("loop", "Start Waiting");
                        // Reset drops a Set from a producer between the check and this call, so
                        // the queue is checked again before waiting.
                        WaitEvent.Reset();
                        if (_queue.Count == 0 && !_stop)
                            WaitEvent.WaitOne(100000, false);
                        ClassTrace.TraceVerbose("loop", "Stop Waiting");
                    }

                    // The queue is drained completely before the loop condition is checked, so
                    // after Stop any records already queued are still written before the thread
                    // ends.
                    while (_queue.Count > 0)
                    {
                        ClassTrace.TraceVerbose("loop", "Queue size {0}", _queue.Count);
                        int numberOfActions = WriteRecordsToDatabase(20);
                        m_sSingleton._pendingActionCount?.IncrementBy(-1 * numberOfActions);
                        m_sSingleton._actionPerSecondCount?.IncrementBy(numberOfActions);
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the adapter call are logged here and the loop goes on, so the
                    // worker thread only ends through _stop.
                    ClassTrace.TraceError("loop", "Error in Queue management: {0}", ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(ex, true);
                    }
                }
            } while (!_stop);
            ClassTrace.TraceInfo("worker", "stopped");
        }

        /// <summary>
        /// Dequeues at most count records into one list and hands them to the adapter in a single
        /// call; with 45 queued and count 20, the worker calls it with 20, 20 and then 5. A failed
        /// write is only traced: the dequeued records are dropped and their number is still
        /// returned, so the counters treat them as processed.
        /// </summary>
        private int WriteRecordsToDatabase(int count)
        {
            var records = new List<CallDetailRecord>();
            while (_queue.Count > 0 && records.Count < count )
            {
                records.Add(_queue.Dequeue() as CallDetailRecord);
            }
            
            try
            {
                _cdrDataAdapter.AddCallDetailRecord(records);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("loop", "writing cdr failed: {0}", e.Message);
            }

            return records.Count;
        }

        private void ScheduleNextCallDetailRecordDeletion()
        {
            TimeSpan dueTime;
            // Before today covers both a restart after a missed night and DateTime.MinValue when
            // the stored date could not be read; in either case deletion runs in five minutes.
            if (_lastCdrDeletionDate < DateTime.Today)
            {
                dueTime = TimeSpan.FromMinutes(5);
                ClassTrace.TraceInfo("ScheduleNextCallDetailRecordDeletion", string.Format("Scheduling add hoc cdr deletion, {0:HH:mm:ss zz dd-MM-yyyy}", DateTime.Now + dueTime));
            }
            else
            {
                // Otherwise the next run is tomorrow at 02:00 local time; at 14:30 this gives a
                // due time of 11 h 30 min.
                dueTime = (DateTime.Today + TimeSpan.FromDays(1) + TimeSpan.FromHours(2)) - DateTime.Now;
                ClassTrace.TraceInfo("ScheduleNextCallDetailRecordDeletion", string.Format("Scheduling normal cdr deletion, dueTime {0:HH:mm:ss zz dd-MM-yyyy}", DateTime.Now + dueTime));
            }

            if (_deleteTimer == null)
            {
                ClassTrace.TraceInfo("ScheduleNextCallDetailRecordDeletion", "CDR deletion timer created");
                _deleteTimer = new Timer(DeleteCallDetailRecords, null, dueTime, TimeSpan.FromDays(1));
            }
            else
            {
                ClassTrace.TraceInfo("ScheduleNextCallDetailRecordDeletion", "CDR deletion timer changed");
                _deleteTimer.Change(dueTime, TimeSpan.FromDays(1));
            }
        }

        /// <summary>
        /// Timer callback, run on a thread pool thread. It passes today minus the retention days to
        /// the adapter as the cutoff; with 7 days and today being day 10 of a month, the cutoff is
        /// midnight of day 3. The last-deletion date is stored before rescheduling, so
        /// ScheduleNextCallDetailRecordDeletion takes the nightly branch rather than scheduling
        /// another five-minute run.
        /// </summary>
        private void DeleteCallDetailRecords(object state)
        {
            try
            {
                int days = GetCdrRetentionDays();

                int deletedRecords = _cdrDataAdapter.DeleteCallDetailRecords(DateTime.Today - TimeSpan.FromDays(days));

                ClassTrace.TraceInfo("DeleteCallDetailRecords", string.Format("Deleted {0} records", deletedRecords));
                SEventLog.Log(SEventLog.IpPbxService.Cds, EventLogEntryType.Information,
                    EventCategoryConfigDataStore.MessageIDs.MsgIdDeletingCallDetailRecordsSucceeded, deletedRecords.ToString());

                // Update last updated time
                SetLastCallDetailRecordsDeletion(DateTime.Now);
                
                // Schedule next deletion
                ScheduleNextCallDetailRecordDeletion();

                var logEntry = new ChangeLog("System") { CurrentName = "System", CurrentOwnerName = string.Empty };
                logEntry.Add(IpPbx.Configuration.Model.Info.KindOfChange.CallDetailsDeleted, deletedRecords, string.Format("Before: {0}", DateTime.Today - TimeSpan.FromDays(days)));
                logEntry.WriteChangeLog();
            }
            catch (Exception ex)
            {
                // On failure the stored date stays unchanged and the timer keeps its one-day
                // period, so the next attempt comes a day after the previous due time.
                ClassTrace.TraceError("DeleteCallDetailRecords", "DeleteCallDetailRecords failed: {0}", ex.Message);
                SEventLog.Log(SEventLog.IpPbxService.Cds, EventLogEntryType.Error,
                    EventCategoryConfigDataStore.MessageIDs.MsgIdDeletingCallDetailRecordsFailed, ex.Message);

                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }
            }
        }

        /// <summary>
        /// Reads the global configuration rows and returns CDRRetentionDays of the single row; if
        /// there is not exactly one row, 7 days are used.
        /// </summary>
        private int GetCdrRetentionDays()
        {
            var readGlobalConfigManager = new DMGlobalConfig();
            var dataSetGlobalConfig = new DataSetGlobalConfig();

            readGlobalConfigManager.fillDataSet(ref dataSetGlobalConfig);
            if (dataSetGlobalConfig.GlobalConfig.Count != 1)
            {
                return 7;
            }

            var globalConfig = dataSetGlobalConfig.GlobalConfig;
            int days = globalConfig[0].CDRRetentionDays;
            return days;
        }

        private DateTime GetLastCallDetailRecordsDeletion()
        {
            try
            {
                var readGlobalConfigManager = new DMGlobalConfig();
                return (DateTime)readGlobalConfigManager.ReadGlobalConfigItem("CDS", "GlobalConfig", "LastCDRDeletion", DateTime.MinValue);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceExceptionVerbose(ex, true);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// The store is written before the field, so the in-memory date only changes once the store
        /// write has returned without an exception.
        /// </summary>
        private void SetLastCallDetailRecordsDeletion(DateTime lastCdrDeletionDate)
        {
            var writeCg = new DMGlobalConfig();
            writeCg.WriteGlobalConfigItem("CDS", "GlobalConfig", "LastCDRDeletion", lastCdrDeletionDate);
            _lastCdrDeletionDate = lastCdrDeletionDate;
        }
    }
}
