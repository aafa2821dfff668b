// Stands in for the package Serilog.Settings.AppSettings (not served by NuGet): reads the Serilog
// keys of the application's <appSettings>, "serilog:minimum-level" and
// "serilog:write-to:File.path" (a file sink, through Serilog.Sinks.File), optionally under a
// prefix ("filelogger:serilog:..."). %BASEDIR% and environment variables in values are expanded.
using System;
using System.Configuration;
using Serilog.Configuration;
using Serilog.Events;

namespace Serilog
{
    public static class AppSettingsLoggerConfigurationExtensions
    {
        public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration, string settingPrefix = null)
        {
            if (settingConfiguration == null) throw new ArgumentNullException(nameof(settingConfiguration));
            return settingConfiguration.Settings(new AppSettingsSettings(settingPrefix));
        }

        private class AppSettingsSettings : ILoggerSettings
        {
            private readonly string prefix;

            public AppSettingsSettings(string settingPrefix)
            {
                prefix = string.IsNullOrEmpty(settingPrefix) ? "serilog:" : settingPrefix + ":serilog:";
            }

            /// <summary>
            /// Only minimum-level and the File sink's path are read here;
            /// Serilog.Settings.AppSettings also applies keys such as using, enrich,
            /// minimum-level:override and write-to for any sink with all its arguments.
            /// </summary>
            public void Configure(LoggerConfiguration loggerConfiguration)
            {
                var minimumLevel = Read("minimum-level");
                if (minimumLevel != null && Enum.TryParse(minimumLevel, true, out LogEventLevel level))
                {
                    loggerConfiguration.MinimumLevel.Is(level);
                }

                var path = Read("write-to:File.path");
                if (!string.IsNullOrWhiteSpace(path))
                {
                    loggerConfiguration.WriteTo.File(path);
                }
            }

            private string Read(string key)
            {
                var value = ConfigurationManager.AppSettings[prefix + key];
                if (value == null)
                {
                    return null;
                }

                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                return Environment.ExpandEnvironmentVariables(value.Replace("%BASEDIR%", baseDirectory));
            }
        }
    }
}
