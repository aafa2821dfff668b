/*
 * Keeps, per mobile id, a destination number that stays valid for one minute, in a concurrent
 * dictionary held by one static instance. SetDestinationNumber stores or removes an entry,
 * GetDestinationNumber returns the number while it is unexpired, and Verbose dumps the current
 * entries to a trace.
 */
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;


namespace RenviLix.Server
{
    internal class FastDialDestinationNumbers
    {
        static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE, typeof(FastDialDestinationNumbers));

        static readonly FastDialDestinationNumbers _singleton = new FastDialDestinationNumbers();

        /// <summary>
        /// MobileCallCommandArgs.LegId -> FastDialDestination {Number, ExpirationUtc}
        /// </summary>
        private ConcurrentDictionary<String, FastDialDestination> _map = new ConcurrentDictionary<String, FastDialDestination>();

        internal static void SetDestinationNumber(string mobileId, string destinationNumber)
        {
            // A null or empty number removes the entry instead of storing it; when no entry
            // existed, this is only traced as a warning.
            if (string.IsNullOrEmpty(destinationNumber))
            {
                if (_singleton._map.TryRemove(mobileId, out var value))
                {
                    ClassTrace.TraceInfo("SetDestinationNumber", "({0}) Removed by empty destination number", mobileId);
                }
                else
                {
                    ClassTrace.TraceWarning("SetDestinationNumber", "({0}) destination number is empty", mobileId);
                }
            }
            else
            {
                // The indexer overwrites any existing entry and restarts its one-minute lifetime;
                // an entry set at 12:00:00 UTC is returned until just before 12:01:00.
                _singleton._map[mobileId] = new FastDialDestination() { Number = destinationNumber, ExpirationTimeUtc = DateTime.UtcNow.AddMinutes(1) };
            }
        }

        internal static String GetDestinationNumber(string mobileId)
        {
            if(_singleton._map.TryGetValue(mobileId, out FastDialDestination destination))
            {
                // Expired entries are not removed here and stay in the map until overwritten or
                // cleared by an empty number. Expired and missing ids both yield an empty string.
                if(destination.ExpirationTimeUtc > DateTime.UtcNow)
                {
                    ClassTrace.TraceInfo("GetDestinationNumber", "({0}) = {1}", mobileId, destination.Number);
                    return destination.Number;
                }
                ClassTrace.TraceWarning("GetDestinationNumber", "({0}) = {1} but number is expired since {2}", mobileId, destination.Number, destination.ExpirationTimeUtc);
                return string.Empty;
            }

            ClassTrace.TraceWarning("GetDestinationNumber", "({0}) not found", mobileId);
            return string.Empty;
        }

        internal static void Verbose(STraceInfo trace)
        {
            // ToList takes a snapshot, so the loop is unaffected by concurrent updates.
            List<KeyValuePair<string, FastDialDestination>> dict = _singleton._map.ToList();
            StringBuilder sb = new StringBuilder();
            foreach(var f in dict)
            {
                sb.AppendLine($"MobileId: '{f.Key}', Destination: '{f.Value.Number}', ExpriationUtc: '{f.Value.ExpirationTimeUtc}'");
            }
            ClassTrace.TraceVerbose(nameof(Verbose), "Current Fast Dial Destinations:");       
            // The header line goes to this class's trace, while the block goes to the trace passed
            // in.
            SWConfigDataSharedLib.Tracing.STrace.WriteBlock(trace, TraceLevel.Verbose, sb.ToString());            
        }
    }

    internal class FastDialDestination
    {
        internal string Number { get; set; }
        internal DateTime ExpirationTimeUtc { get; set; }
    }
}
