/*
 * Records, per client address, the times of recent successful and failed authentications and turns
 * their counts into a sleep that slows the current request. Callers report outcomes through
 * OnAuthenticationSucceeded and OnAuthenticationFailed. Limitate asks GetDelay, which checks
 * failures in a five-minute window first. It looks at successes in a one-minute window only when
 * the failures give no delay. Each queue drops expired times both when a new time is added and
 * when it is counted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices.WCFUtils
{
  /// <summary>
  /// Per-address login throttling. The two history maps are static, so every instance shares them,
  /// and every instance uses one shared lock, so instances exclude one another.
  /// </summary>
  internal class AttackDetection
  {
    private STraceInfo trace;
    private static readonly ReaderWriterLockSlim sharedLock = new ReaderWriterLockSlim();
    /// <summary>
    /// Instance alias of the static lock. Each method takes the write lock, even the counting ones,
    /// because counting also dequeues expired entries.
    /// </summary>
    private ReaderWriterLockSlim lockObj = AttackDetection.sharedLock;

    internal AttackDetection(STraceInfo trace)
    {
      this.trace = trace;
    }

    internal void OnAuthenticationSucceeded(string ipAddress, bool reset = true)
    {
      this.lockObj.EnterWriteLock();
      try
      {
        // A success removes the address's whole failure history, so the next GetDelay for that
        // address sees zero failures.
        AttackDetection.loginFailed.Remove(ipAddress);
        if (!AttackDetection.loginSucceded.ContainsKey(ipAddress))
          AttackDetection.loginSucceded[ipAddress] = new Queue<DateTime>();
        Queue<DateTime> dateTimeQueue = AttackDetection.loginSucceded[ipAddress];
        // Times older than one minute are dropped before the new one is added, so the queue keeps
        // the last minute's successes oldest first and Peek sees the oldest.
        DateTime dateTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(1.0));
        while (dateTimeQueue.Count > 0 && dateTimeQueue.Peek() < dateTime)
          dateTimeQueue.Dequeue();
        dateTimeQueue.Enqueue(DateTime.Now);
      }
      finally
      {
        this.lockObj.ExitWriteLock();
      }
    }

    internal void OnAuthenticationFailed(string ipAddress)
    {
      this.lockObj.EnterWriteLock();
      try
      {
        if (!AttackDetection.loginFailed.ContainsKey(ipAddress))
          AttackDetection.loginFailed[ipAddress] = new Queue<DateTime>();
        Queue<DateTime> dateTimeQueue = AttackDetection.loginFailed[ipAddress];
        // Failures stay counted for five minutes, against one minute for successes.
        DateTime dateTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(5.0));
        while (dateTimeQueue.Count > 0 && dateTimeQueue.Peek() < dateTime)
          dateTimeQueue.Dequeue();
        dateTimeQueue.Enqueue(DateTime.Now);
      }
      finally
      {
        this.lockObj.ExitWriteLock();
      }
    }

    internal int GetAccessCount(string ipAddress)
    {
      this.lockObj.EnterWriteLock();
      try
      {
        // An address never seen returns 0 without creating an entry; a null ipAddress throws
        // ArgumentNullException from the dictionary.
        if (!AttackDetection.loginSucceded.ContainsKey(ipAddress))
          return 0;
        Queue<DateTime> dateTimeQueue = AttackDetection.loginSucceded[ipAddress];
        DateTime dateTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(1.0));
        while (dateTimeQueue.Count > 0 && dateTimeQueue.Peek() < dateTime)
          dateTimeQueue.Dequeue();
        this.trace.TraceVerbose(nameof (GetAccessCount), "{0} requests in the last minute from {1}", new object[2]
        {
          (object) dateTimeQueue.Count,
          (object) ipAddress
        });
        return dateTimeQueue.Count;
      }
      finally
      {
        this.lockObj.ExitWriteLock();
      }
    }

    internal int GetFailureCount(string ipAddress)
    {
      this.lockObj.EnterWriteLock();
      try
      {
        if (!AttackDetection.loginFailed.ContainsKey(ipAddress))
          return 0;
        Queue<DateTime> dateTimeQueue = AttackDetection.loginFailed[ipAddress];
        DateTime dateTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(5.0));
        while (dateTimeQueue.Count > 0 && dateTimeQueue.Peek() < dateTime)
          dateTimeQueue.Dequeue();
        this.trace.TraceVerbose(nameof (GetFailureCount), "{0} login failures in the last five minute from {1}", new object[2]
        {
          (object) dateTimeQueue.Count,
          (object) ipAddress
        });
        return dateTimeQueue.Count;
      }
      finally
      {
        this.lockObj.ExitWriteLock();
      }
    }

    internal TimeSpan GetDelay(string method, string ipAddress)
    {
      TimeSpan timeSpan = TimeSpan.Zero;
      int failureCount = this.GetFailureCount(ipAddress);
      // Failure tiers: 4 to 10 failures give 5 s, 11 to 30 give 20 s, 31 or more give 50 s. For
      // example, 12 failures pass the >3 and >10 tests and stop at 20 s.
      if (failureCount > 3)
        timeSpan = TimeSpan.FromSeconds(5.0);
      if (failureCount > 10)
        timeSpan = TimeSpan.FromSeconds(20.0);
      if (failureCount > 30)
        timeSpan = TimeSpan.FromSeconds(50.0);
      if (timeSpan != TimeSpan.Zero)
      {
        this.trace.TraceWarning(method, "After {0} failed authentication with in the last 5 minutes this request will be slowed down by {1} seconds", new object[2]
        {
          (object) failureCount,
          (object) timeSpan.TotalSeconds
        });
        // Any failure delay is returned at once, so the access count is not read.
        return timeSpan;
      }
      int accessCount = this.GetAccessCount(ipAddress);
      // Success tiers: 11 to 30 logins in the last minute give 5 s, 31 or more give 10 s, and 10
      // or fewer give no delay.
      if (accessCount > 10)
        timeSpan = TimeSpan.FromSeconds(5.0);
      if (accessCount > 30)
        timeSpan = TimeSpan.FromSeconds(10.0);
      if (timeSpan != TimeSpan.Zero)
        this.trace.TraceWarning(method, "After {0} requests with in the last minute this request will be slowed down by {1} seconds", new object[2]
        {
          (object) accessCount,
          (object) timeSpan.TotalSeconds
        });
      return timeSpan;
    }

    internal void Limitate(string method, string ipAddress)
    {
      TimeSpan delay = this.GetDelay(method, ipAddress);
      if (!(delay != TimeSpan.Zero))
        return;
      // The sleep runs after both counts have released the lock, so it blocks only the calling
      // thread and not other addresses' bookkeeping.
      Thread.Sleep(delay);
    }

    /// <summary>
    /// Keyed by the ipAddress string exactly as passed. Failure entries are removed only by a
    /// success, and success entries are not removed, so queues for quiet addresses stay in the
    /// maps, possibly empty.
    /// </summary>
    private static Dictionary<string, Queue<DateTime>> loginFailed = new Dictionary<string, Queue<DateTime>>();
    private static Dictionary<string, Queue<DateTime>> loginSucceded = new Dictionary<string, Queue<DateTime>>();
  }
}
