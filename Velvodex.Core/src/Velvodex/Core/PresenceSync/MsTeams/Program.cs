/*
 * Runs the service as a generic host whose configuration comes from a single JSON file next to the
 * executable. NLog is configured from that file and is the only logging provider. The host uses
 * the Windows service lifetime when started by the service controller, and runs PresenceSyncRunner
 * as its hosted service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;

namespace Velvodex.Core.PresenceSync.MsTeams
{
  public class Program
  {
    public static void Main(string[] args)
    {
      try
      {
        CreateHostBuilder(args)
          .Build()
          .Run();
      }
      catch (Exception e)
      {
        // Startup and run failures are logged rather than rethrown, so the process still exits
        // normally.
        LogManager.GetLogger("main").Error(e);
      }

      finally
      {
        // Flushes and closes NLog targets so buffered entries are written before exit.
        LogManager.Shutdown();
      }
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
      return Host.CreateDefaultBuilder(args)

        .ConfigureAppConfiguration((hostContext, configurationBuilder) =>
        {
          // For example, an assembly at C:\svc\Sync.exe gives the base path C:\svc and the
          // settings file Sync.json.
          var codeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
          var basePath = Path.GetDirectoryName(codeBase);
          var customSettingsFile = Path.GetFileNameWithoutExtension(codeBase) + ".json";

          // Clearing the sources drops the host defaults, such as appsettings files, environment
          // variables and command-line arguments, so only this file supplies settings.
          configurationBuilder.Sources.Clear();
          // The file is optional, and it is reloaded when it changes.
          configurationBuilder.SetBasePath(basePath).AddJsonFile(customSettingsFile, true, true);
        })

        .ConfigureLogging((hostContext, loggingBuilder) =>
        {
          LogManager.Configuration = new NLogLoggingConfiguration(hostContext.Configuration.GetSection("Logging:NLog"));

          // Removes the default console and debug providers, so all output goes through NLog.
          loggingBuilder.ClearProviders();
          loggingBuilder.AddNLog();

          var logger = NLog.LogManager.GetLogger("logfile");
          logger.Debug("\n\nStarting...");
        })

        .ConfigureServices((hostContext, services) =>
        {
          if (WindowsServiceHelpers.IsWindowsService())
          {
            services.AddSingleton<IHostLifetime, WindowsServiceLifetime>();
          }
          services.AddHostedService<PresenceSyncRunner>();
        });
    }
  }
}
