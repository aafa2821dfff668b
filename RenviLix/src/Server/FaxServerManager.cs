/*
 * Keeps a registry of fax server callback channels keyed by host, ignoring case, and a set of
 * locked fax job ids, both guarded by one lock. Job control, channel control and setting changes
 * are sent to a snapshot of all registered callbacks, and a server whose call throws is
 * unregistered. LastRegistredFaxServerHost follows each registration and is recomputed when that
 * host is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Model.Info;
using RenviLix.WebServices.Interfaces;
using RenviLix.Transport.FaxServer;

namespace RenviLix.Server
{
    /// <summary>
    /// The fax servers registered with the data store and their callback channels: job and channel control
    /// and setting changes are sent to every registered fax server; a server whose channel fails is dropped.
    /// Fax jobs locked by an administrator are kept here while the service runs.
    /// </summary>
    public static class FaxServerManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(FaxServerManager));
        /// <summary>
        /// Guards Servers, LockedJobs and LastRegistredFaxServerHost; callbacks are never run while
        /// it is held.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, IFaxFacadeCallback> Servers = new Dictionary<string, IFaxFacadeCallback>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<int> LockedJobs = new HashSet<int>();

        /// <summary>The host of the fax server that registered last, or empty when none is registered.</summary>
        public static string LastRegistredFaxServerHost { get; private set; } = string.Empty;

        public static void RegisterFaxServer(string host, TFaxServerInfo faxServerInfo, IFaxFacadeCallback callback)
        {
            lock (Lock)
            {
                // Registering a known host again replaces its callback, so the count does not
                // grow.
                Servers[host] = callback;
                LastRegistredFaxServerHost = host;
            }
            ClassTrace.TraceInfo("RegisterFaxServer", "({0}) {1} registered", host, Servers.Count);
        }

        public static bool UnregisterFaxServer(string host)
        {
            lock (Lock)
            {
                bool removed = Servers.Remove(host);
                if (string.Equals(LastRegistredFaxServerHost, host, StringComparison.OrdinalIgnoreCase))
                {
                    // When the most recently registered host is removed, one of the remaining
                    // hosts takes its place, or empty when none is left.
                    LastRegistredFaxServerHost = Servers.Keys.LastOrDefault() ?? string.Empty;
                }
                // Returns false when the host was not registered, for example because Send already
                // dropped it.
                return removed;
            }
        }

        public static void ControlFaxJob(int jobId, EFaxJobControlAction action, string reason)
        {
            // The action is sent as its numeric value.
            Send("ControlFaxJob", callback => callback.ControlFaxJob(jobId, Convert.ToUInt32(action), reason));
        }

        public static void ControlFaxChannel(int channelId, uint action, string reason)
        {
            Send("ControlFaxChannel", callback => callback.ControlFaxChannel(channelId, action, reason));
        }

        public static void AddFaxServerNotify(DMFaxServer.FaxServerNotify notify)
        {
            Send("AddFaxServerNotify", callback => callback.SettingChangeNotification(notify.ID, (uint)notify.Action));
        }

        public static void AddFaxServerNotify(IEnumerable<DMFaxServer.FaxServerNotify> notifies)
        {
            // Each notification is sent on its own, so a server that fails on one is already gone
            // for the rest.
            foreach (DMFaxServer.FaxServerNotify notify in notifies)
            {
                AddFaxServerNotify(notify);
            }
        }

        /// <summary>
        /// Locking a job that is already locked, or unlocking one that is not, changes nothing.
        /// </summary>
        public static void SetLockFaxJob(int jobId, bool locked)
        {
            lock (Lock)
            {
                if (locked)
                {
                    LockedJobs.Add(jobId);
                }
                else
                {
                    LockedJobs.Remove(jobId);
                }
            }
        }

        /// <summary>Unlocks every locked job and returns how many were locked.</summary>
        public static int UnlockAllFaxJobs()
        {
            lock (Lock)
            {
                int count = LockedJobs.Count;
                LockedJobs.Clear();
                return count;
            }
        }

        private static void Send(string method, Action<IFaxFacadeCallback> send)
        {
            KeyValuePair<string, IFaxFacadeCallback>[] servers;
            lock (Lock)
            {
                // The copy is taken under the lock, so the callbacks run without it and
                // UnregisterFaxServer can take the lock again from inside the loop.
                servers = Servers.ToArray();
            }
            foreach (KeyValuePair<string, IFaxFacadeCallback> server in servers)
            {
                try
                {
                    send(server.Value);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning(method, "Fax server {0} not reachable, unregistered: {1}", server.Key, ex.Message);
                    // Any exception from one callback unregisters only that server; the remaining
                    // servers still get the call.
                    UnregisterFaxServer(server.Key);
                }
            }
        }
    }
}
