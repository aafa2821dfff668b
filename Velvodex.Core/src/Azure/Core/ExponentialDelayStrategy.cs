/*
 * Yields polling delays from a per-instance position: 1, 1, 1, 2, 4, 8, 16 and 32 seconds, then 32
 * seconds on every later call. The response and suggested interval are ignored, and _index never
 * resets, so reusing an instance continues the sequence rather than restarting it.
 */
using System;

namespace Azure.Core
{
    internal class ExponentialDelayStrategy : DelayStrategy
    {
        private static readonly TimeSpan[] _pollingSequence =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16),
            TimeSpan.FromSeconds(32)
        };

        private static readonly TimeSpan _maxDelay = _pollingSequence[_pollingSequence.Length - 1];

        private int _index;

        public override TimeSpan GetNextDelay(Response response, TimeSpan? suggestedInterval)
        {
            if (_index >= _pollingSequence.Length)
            {
                return _maxDelay;
            }

            return _pollingSequence[_index++];
        }
    }
}
