/*
 * Writes provisioning files to disk in the background through a singleton queue. Enqueue adds an
 * item under a lock and, when no open queue exists, creates a new BlockingCollection and starts a
 * task running WriteItemsToFile to consume it. After each file, the consumer restarts a 10-second
 * timer whenever the queue is empty. If the timer fires while the queue is still empty,
 * OnMarkAsComplete completes adding, which ends the consumer loop and its task. The next Enqueue
 * then starts a fresh queue and task.
 */
using System;
using System.IO;
using System.Timers;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using SWConfigDataSharedLib.Tracing;

namespace RenviLix.RestServices
{
    class ProvisioningFileLogger
    {
        BlockingCollection<LoggerItem> queue;
        readonly System.Timers.Timer markAsComplete;
        static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SWS_WS_SERVICES, typeof(ProvisioningFileLogger));

        static ProvisioningFileLogger instance = null;
        /// <summary>
        /// One lock guards both the lazy creation of the instance and every replacement or
        /// completion of the queue.
        /// </summary>
        static object mutex = new object();

        public static ProvisioningFileLogger Instance
        {
            get
            {
                lock (mutex)
                {
                    if (instance == null)
                        instance = new ProvisioningFileLogger();
                    return instance;
                }
            }
        }

        public ProvisioningFileLogger()
        {
            this.markAsComplete = new System.Timers.Timer(10000);
            this.markAsComplete.Elapsed += this.OnMarkAsComplete;
        }

        internal void Enqueue(LoggerItem loggerItem)
        {
            lock (mutex)
            {
                // IsCompleted becomes true only after CompleteAdding was called on an empty queue,
                // which in this class happens only in OnMarkAsComplete under the same lock.
                if (queue == null || queue.IsCompleted == true)
                {
                    queue = new BlockingCollection<LoggerItem>();

                    Task.Run(() =>
                    {
                        WriteItemsToFile();
                    });
                }

                // The add runs inside the lock, so the idle timer cannot complete the queue in
                // between.
                queue.TryAdd(loggerItem);
            }
        }

        public void WriteItemsToFile()
        {
            // Blocks while the queue is empty and ends once adding is completed and every item has
            // been taken.
            foreach (LoggerItem item in queue.GetConsumingEnumerable())
            {
                String fileName = item.m_fileName;
                String filePath = item.m_filePath;
                MemoryStream reader = item.m_memoryStream;

                ClassTrace.TraceVerbose("WriteItemsToFile", "Write provisioning file {0}{1}", filePath, fileName);

                try
                {
                    // wenn das Verzeichnis noch nicht exisitiert, dann wird es erstellt 
                    if (!System.IO.Directory.Exists(filePath))
                    {
                        System.IO.Directory.CreateDirectory(filePath);
                    }
                    // The path and name are joined by plain concatenation, so filePath has to end
                    // with a directory separator, e.g. "dir\" + "a.cfg". FileMode.Create replaces
                    // any existing file.
                    using (FileStream fs = new FileStream(filePath + fileName, FileMode.Create))
                    {
                        // Rewinds first so the whole stream is copied, even if the producer left
                        // its position at the end.
                        reader.Position = 0;
                        reader.CopyTo(fs);
                        reader.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is only traced, and the loop goes on with the next item.
                    ClassTrace.TraceError("WriteItemsToFile", "Writing provisioning file {0}{1} failed: {2}", filePath, fileName, ex.Message);
                }

                if (queue.Count == 0)
                {
                    this.markAsComplete.Stop();
                    // Stop followed by Start restarts the countdown, so completion comes only
                    // 10000 ms after the last item that left the queue empty.
                    this.markAsComplete.Start();
                }
            }
        }

        private void OnMarkAsComplete(Object source, ElapsedEventArgs e)
        {
            lock (mutex)
            {
                // Checked again under the lock because an Enqueue may have added an item since the
                // timer started; in that case the queue stays open.
                if (queue.Count == 0)
                {
                    queue.CompleteAdding();
                }
            }
            this.markAsComplete.Stop();
        }

    }

}
