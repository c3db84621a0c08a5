/*
 * Builds an NLog configuration with a single file target that receives every level from Trace to
 * Fatal. It registers this assembly's NLog extensions so that the gnaudio-exception renderer in
 * the layout resolves. With the default location, old logs are archived at startup; with a custom
 * location, the old file is deleted at startup instead.
 */
using CydaZo.Configuration;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;
using System.Reflection;

namespace CydaZo.Logging
{
    internal class NLogSetup
    {
        public static LoggingConfiguration CreateLoggingConfiguration(LogSettings logSettings)
        {
            // A null or empty value falls back to its default, independently for the folder and
            // for the file name.
            string logLocation = string.IsNullOrEmpty(logSettings.LogLocation) ? LogSettings.DefaultLogLocation : logSettings.LogLocation;
            string logFileName = string.IsNullOrEmpty(logSettings.LogFilename) ? LogSettings.DefaultLogName : logSettings.LogFilename;

            // Runs before the target is built, because the layout below refers to a renderer
            // defined in this assembly.
            LogManager.Setup()
                .SetupExtensions(s => s.RegisterAssembly(Assembly.GetExecutingAssembly()));

            var target = new FileTarget("logfile")
            {
                FileName = Path.Combine(logLocation, logFileName),
                Layout = "${longdate:universalTime=true} UTC ${level}: ${message}${gnaudio-exception}${exception}",
                DeleteOldFileOnStartup = !logSettings.DefaultLocation
            };

            if (logSettings.DefaultLocation)
            {
                ConfigureArchiving(target);
            }

            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, target);

            return config;
        }

        private static void ConfigureArchiving(FileTarget target)
        {
            target.ArchiveOldFileOnStartup = true;
            // Archives always go under the default location, which is the only case this method is
            // called for.
            target.ArchiveFileName = Path.Combine(LogSettings.DefaultLogLocation, "archive", "logfile_{#}.txt");
            target.ArchiveSuffixFormat = ".{1:yyyy-MM-dd HH-mm}.{0:0}";
            // Once there are more than 100 archive files, NLog removes the oldest ones.
            target.MaxArchiveFiles = 100;
        }
    }
}
