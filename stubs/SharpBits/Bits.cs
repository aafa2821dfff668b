// Stand-in for SharpBits.Base, the wrapper of the Windows Background Intelligent Transfer Service
// (a Windows host service, not served): the members 027 TraceTool calls. A job copies its local
// file to the remote name when resumed: a file URI or path is copied, an http(s) URL gets a PUT
// whose response is the reply file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SharpBits.Base
{
    public enum JobType { Download, Upload, UploadReply }

    public enum JobPriority { ForeGround, High, Normal, Low }

    public enum JobState { Queued, Connecting, Transferring, Suspended, Error, TransientError, Transferred, Acknowledged, Cancelled }

    [Flags]
    public enum NotificationFlags { JobTransferred = 1, JobErrorOccured = 2, NotificationDisabled = 4, JobModified = 8 }

    public class BitsFileInfo
    {
        public BitsFileInfo(string remoteName, string localName)
        {
            RemoteName = remoteName;
            LocalName = localName;
        }

        public string RemoteName { get; }
        public string LocalName { get; }
    }

    public class BitsError
    {
        public string ContextDescription { get; internal set; }
        public string Description { get; internal set; }
        public int ErrorCode { get; internal set; }
    }

    public class JobErrorNotificationEventArgs : EventArgs
    {
        public JobErrorNotificationEventArgs(BitsError error)
        {
            Error = error;
        }

        public BitsError Error { get; }
    }

    public class JobProgress
    {
        public ulong BytesTotal { get; internal set; }
        public ulong BytesTransferred { get; internal set; }
    }

    public class BitsManager
    {
        public BitsJob CreateJob(string displayName, JobType jobType)
        {
            return new BitsJob(displayName, jobType);
        }
    }

    public class BitsJob
    {
        private readonly List<BitsFileInfo> files = new List<BitsFileInfo>();
        private readonly JobType jobType;

        internal BitsJob(string displayName, JobType jobType)
        {
            DisplayName = displayName;
            this.jobType = jobType;
        }

        public event EventHandler<JobErrorNotificationEventArgs> OnJobError;

        public string DisplayName { get; }
        /// <summary>
        /// MinimumRetryDelay, Priority and the flags other than JobErrorOccured are kept but never
        /// read, where BITS uses them to schedule jobs, retry them and send notifications.
        /// </summary>
        public uint MinimumRetryDelay { get; set; }
        public NotificationFlags NotificationFlags { get; set; }
        public JobPriority Priority { get; set; }
        public JobState State { get; private set; } = JobState.Suspended;
        public BitsError Error { get; private set; }
        public JobProgress Progress { get; } = new JobProgress();
        public string ReplyFileName { get; private set; }

        public void AddFile(BitsFileInfo file)
        {
            files.Add(file);
            Progress.BytesTotal += (ulong)new FileInfo(file.LocalName).Length;
        }

        /// <summary>Transfers all files now; the state ends as Transferred or Error.</summary>
        public void Resume()
        {
            if (State != JobState.Suspended && State != JobState.TransientError)
            {
                return;
            }
            State = JobState.Transferring;
            try
            {
                foreach (var file in files)
                {
                    Transfer(file);
                    Progress.BytesTransferred += (ulong)new FileInfo(file.LocalName).Length;
                }
                State = JobState.Transferred;
            }
            catch (Exception ex)
            {
                // Any failure ends the job in Error with no retry, where BITS sets TransientError
                // for errors that may pass and tries again after MinimumRetryDelay.
                State = JobState.Error;
                Error = new BitsError { ContextDescription = "Transfer of the job's files", Description = ex.Message, ErrorCode = ex.HResult };
                if ((NotificationFlags & NotificationFlags.JobErrorOccured) != 0)
                {
                    OnJobError?.Invoke(this, new JobErrorNotificationEventArgs(Error));
                }
            }
        }

        public void Complete()
        {
            if (State == JobState.Transferred)
            {
                State = JobState.Acknowledged;
            }
        }

        public void Cancel()
        {
            if (State != JobState.Acknowledged)
            {
                State = JobState.Cancelled;
            }
        }

        private void Transfer(BitsFileInfo file)
        {
            if (Uri.TryCreate(file.RemoteName, UriKind.Absolute, out var uri) && !uri.IsFile)
            {
                using (var client = new WebClient())
                {
                    // An http(s) remote gets one plain PUT here, where a BITS upload needs a
                    // server with the BITS upload extension and goes in resumable fragments.
                    var reply = client.UploadFile(uri, "PUT", file.LocalName);
                    if (jobType == JobType.UploadReply)
                    {
                        ReplyFileName = Path.GetTempFileName();
                        File.WriteAllBytes(ReplyFileName, reply);
                    }
                }
                return;
            }
            var target = uri != null ? uri.LocalPath : file.RemoteName;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file.LocalName, target, true);
        }
    }
}
