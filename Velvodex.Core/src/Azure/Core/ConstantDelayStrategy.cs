/*
 * Returns a one-second delay when no interval is suggested, otherwise the result of Max over that
 * default and the suggestion.
 */
using System;

namespace Azure.Core
{
    internal class ConstantDelayStrategy : DelayStrategy
    {
        internal static readonly TimeSpan DefaultPollingInterval = TimeSpan.FromSeconds(1);

        public override TimeSpan GetNextDelay(Response response, TimeSpan? suggestedInterval) =>
            suggestedInterval  == null ? DefaultPollingInterval : Max(DefaultPollingInterval, suggestedInterval.Value);
    }
}
