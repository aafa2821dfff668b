using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Velvodex.Core.PresenceSync.Common
{
    public static class Looper
    {
        /// <summary>
        /// Runs action after initialDelaySeconds and then every periodSeconds until the token is
        /// cancelled. A failed run is logged and the loop goes on; cancellation ends it quietly.
        /// </summary>
        public static async Task LoopAsync(Func<Task> action, string name, int periodSeconds, int initialDelaySeconds, ILogger logger, CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(initialDelaySeconds), stoppingToken).ConfigureAwait(false);
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        await action().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, $"Loop {name} failed");
                    }
                    await Task.Delay(TimeSpan.FromSeconds(periodSeconds), stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            logger.LogTrace($"Loop {name} stopped");
        }
    }
}
