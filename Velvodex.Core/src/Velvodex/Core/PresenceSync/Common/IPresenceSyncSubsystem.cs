/*
 * Contract for a sync subsystem to supply its main task, given a cancellation token for stopping.
 */
using NLog;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Velvodex.Core.PresenceSync.Common
{
    [ComVisible(true)]
    public interface IPresenceSyncSubsystem
    {
        Task GetMainTask(CancellationToken stoppingToken);
    }
}
