using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velvodex.Core.CdsRestClient;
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
      IConfiguration configuration,
      ILogger<CdsRestApiAccess> cdsRestApiLogger,
      ILogger<PresenceSyncConfiguration> presenceSyncConfigurationLogger)
    {
      this.logger = presenceSyncLogger;
      // Both subsystems share the CDS access; the telephony subsystem fills the cache that the
      // Teams subsystem matches against, so the cache must be built first.
      var cdsRestApiAccess = new CdsRestApiAccess(configuration, cdsRestApiLogger);
      var cdsCache = new CdsCache(cdsRestApiAccess, new ServiceConfiguration(cdsLogger, cdsRestApiAccess));
      this.cdsSubsystem = new CdsSubsystem(cdsLogger, configuration, cdsCache, cdsRestApiAccess,
        new PresenceSyncConfiguration(presenceSyncConfigurationLogger, cdsRestApiAccess));
      this.msTeamsSubsystem = new MsTeamsSubsystem(msTeamsLogger, aEventLogger, configuration, cdsCache);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
      logger.LogInformation("Service started");

      // StartNew with an async lambda returns the outer task, which completes at the lambda's
      // first await, so ExecuteAsync does not wait for the main task or observe its faults.
      await Task.Factory.StartNew(async () =>
      {
        // The telephony side runs its socket and its user-list loop on its own.
        this.cdsSubsystem.Connect(stoppingToken);
        this.cdsSubsystem.StartUserSync(stoppingToken);
        Task msTeamsMainTask = this.msTeamsSubsystem.GetMainTask(stoppingToken);
        await msTeamsMainTask;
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
