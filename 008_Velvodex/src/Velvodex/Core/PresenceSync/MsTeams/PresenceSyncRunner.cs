using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velvodex.Core.PresenceSync.Cds;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Velvodex.Core.PresenceSync.MsTeams
{
  /// <summary>
  /// Hosted service that runs the telephony and Teams sync loops side by side until the host stops.
  /// </summary>
  public class PresenceSyncRunner : BackgroundService
  {
    private readonly CdsSubsystem cdsSubsystem;
    private readonly MsTeamsSubsystem msTeamsSubsystem;

    private readonly ILogger<PresenceSyncRunner> logger;

    public PresenceSyncRunner(
      ILogger<CdsSubsystem> cdsLogger,
      ILogger<MsTeamsSubsystem> msTeamsLogger,
      ILogger<PresenceSyncRunner> presenceSyncLogger,
      ILogger<EventLog> aEventLogger,
      IConfiguration configuration)
    {
      this.logger = presenceSyncLogger;
      this.cdsSubsystem = new CdsSubsystem(cdsLogger, configuration);
      // The Teams subsystem receives the telephony subsystem, so the telephony one must be built
      // first.
      this.msTeamsSubsystem = new MsTeamsSubsystem(msTeamsLogger, aEventLogger, configuration, this.cdsSubsystem);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
      logger.LogInformation("Service started");

      // StartNew with an async lambda returns the outer task, which completes at the lambda's
      // first await, so ExecuteAsync does not wait for either main task or observe its faults.
      await Task.Factory.StartNew(async () =>
      {
        Task cdsMainTask = this.cdsSubsystem.GetMainTask(stoppingToken);
        Task msTeamsMainTask = this.msTeamsSubsystem.GetMainTask(stoppingToken);
        // WhenAll waits for both loops and faults if either one throws.
        await Task.WhenAll(new Task[] { cdsMainTask, msTeamsMainTask });
      },
      stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
      await base.StopAsync(cancellationToken);

      logger.LogInformation("Service stopped");
    }
  }
}
