/*
 * Writes the application's log messages to a size-archived file through NLog, tagging each message
 * with the namespace, class and method that called the logging wrapper. The LoggerConfiguration
 * overloads all funnel into the four-argument version, which builds a file target and a rule both
 * named after the shared Instance logger, and replaces any earlier copies in the current
 * configuration. The result is not active until it is passed to SetLoggerConfiguration. The level
 * wrappers build the message prefix through GetCallingMethodName and PrepareMessage, then swallow
 * every exception so that logging never throws into the caller.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.Linq;

namespace RenriVel
{
    public static class LogWriter
    {
          /// <summary>
          /// Named by GetCurrentClassLogger after this class's full name; that name is reused as
          /// the target name, the rule's logger pattern and the rule name.
          /// </summary>
          public static NLog.Logger Instance = LogManager.GetCurrentClassLogger();

    public const string ELLEVIO_DEFAULT_LAYOUT = "${date:format=MM-dd-yyyy HH\\:mm\\:ss.ffff} | ${level:uppercase=true} | ${message}";
        public const LogLevels ELLEVIO_DEFAULT_LOG_LEVEL = LogLevels.Info;
      

        /// <summary>
        /// Size in bytes at which the file is archived: 50 * 1000 * 1000 = 50,000,000.
        /// </summary>
        public const long ELLEVIO_DEFAULT_ARCHIVE_ABOVE_SIZE = 50 * 1000 * 1000;

        public static LoggingConfiguration LoggerConfiguration(string loggingDir)
        {
            return LoggerConfiguration(loggingDir, LogLevels.Info, ELLEVIO_DEFAULT_LAYOUT, ELLEVIO_DEFAULT_ARCHIVE_ABOVE_SIZE);
        }

        public static LoggingConfiguration LoggerConfiguration(string loggingDir, LogLevels loglevel)
        {
            return LoggerConfiguration(loggingDir, loglevel, ELLEVIO_DEFAULT_LAYOUT, ELLEVIO_DEFAULT_ARCHIVE_ABOVE_SIZE);
        }

        public static LoggingConfiguration LoggerConfiguration(string loggingDir, LogLevels loglevel,
            long archiveAboveSize)
        {
            return LoggerConfiguration(loggingDir, loglevel, ELLEVIO_DEFAULT_LAYOUT, archiveAboveSize);
        }

        /// <summary>
        /// The target's name and the rule's name match Instance.Name, so calling this again
        /// replaces the earlier target and rule instead of adding a second copy. loggingDir is used
        /// as the full file name.
        /// </summary>
        public static LoggingConfiguration LoggerConfiguration(string loggingDir, LogLevels loglevel, string layout,
            long archiveAboveSize)
        {
            var logfile = new FileTarget(Instance.Name)
            {
                FileName = loggingDir,
                Layout = layout,
                ArchiveAboveSize = archiveAboveSize,
                ArchiveSuffixFormat = "_{1:yyyyMMdd}_{0:00}"
            };

            var loglvl = getLoggerLevel(loglevel);
            var rule = new LoggingRule(Instance.Name, loglvl, logfile) { RuleName = Instance.Name };
            // Starts from the active configuration when there is one, so targets and rules from
            // other sources are kept.
            var config = LogManager.Configuration ?? new LoggingConfiguration();

            // delete current target & rule before adding (to avoid duplicate target/rule)
            if (config.AllTargets.Any(t => t.Name.Equals(Instance.Name)))
            {
                config.RemoveTarget(Instance.Name);
            }

            config.AddTarget(Instance.Name, logfile);
            // ToList takes a copy first, because removing items from LoggingRules while
            // enumerating it would throw.
            foreach (var loggingRule in config.LoggingRules.Where(r => Instance.Name.Equals(r.RuleName)).ToList())
            {
                config.LoggingRules.Remove(loggingRule);
            }

            config.LoggingRules.Add(rule);

            return config;
        }

        public static void SetLoggerConfiguration(LoggingConfiguration configuration)
        {
            LogManager.Configuration = configuration;
            // Makes loggers created earlier, including Instance, pick up the new rules.
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Any value that is not Fatal, Error, Info, Warn or Debug falls through to Trace.
        /// </summary>
        private static LogLevel getLoggerLevel(LogLevels loglevel)
        {
            if (loglevel == LogLevels.Fatal)
            {
                return LogLevel.Fatal;
            }

            if (loglevel == LogLevels.Error)
            {
                return LogLevel.Error;
            }

            if (loglevel == LogLevels.Info)
            {
                return LogLevel.Info;
            }

            if (loglevel == LogLevels.Warn)
            {
                return LogLevel.Warn;
            }

            if (loglevel == LogLevels.Debug)
            {
                return LogLevel.Debug;
            }

            return LogLevel.Trace;
        }


        /// <summary>
        /// A null ex throws inside the try and yields an empty string.
        /// </summary>
        public static string GetExceptionString(Exception ex)
        {
            try
            {
                return "Exception = " + ex.Message + ", StackTrace = " + ex.StackTrace;
            }
            catch (Exception)
            {
                //Consume
            }

            return string.Empty;
        }

        /// <summary>
        /// Each level wrapper calls GetCallingMethodName directly, which keeps the stack depth it
        /// expects. Any failure in formatting or logging is discarded.
        /// </summary>
        public static void Fatal(string message)
        {
            try
            {
                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Fatal(msg);
            }
            catch (Exception)
            {
                //Consume
            }
        }

        public static void Error(string message)
        {
            try
            {

                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Error(msg);
            }
            catch (Exception)
            {
                //Consume
            }
        }

        public static void Warn(string message)
        {
            try
            {

                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Warn(msg);
            }
            catch (Exception)
            {
                //Consume
            }
        }

        public static void Info(string message)
        {
            try
            {
                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Info(msg);

            }
            catch (Exception)
            {
                //Consume
            }
        }

        public static void Debug(string message)
        {
            try
            {
                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Debug(msg);
            }
            catch (Exception)
            {
                //Consume
            }
        }

        public static void Trace(string message)
        {
            try
            {
                var msg = PrepareMessage(message, GetCallingMethodName());
                Instance.Trace(msg);
            }
            catch (Exception)
            {
                //Consume
            }
        }

        /// <summary>
        /// Frame 0 is this method, frame 1 is the level wrapper, and frame 2 is the code that
        /// called the wrapper. A missing frame or a null ReflectedType throws, and the result falls
        /// back to "Unknown(): ".
        /// </summary>
        private static string GetCallingMethodName()
        {
            try
            {
                var st = new StackTrace();
                return st.GetFrame(2).GetMethod().ReflectedType.Namespace + "." + st.GetFrame(2).GetMethod().ReflectedType.Name +
                             " " + st.GetFrame(2).GetMethod().Name + "(): ";
            }
            catch (Exception)
            {
                //Consume
            }

            return "Unknown(): ";
        }

        /// <summary>
        /// Example: Info("started") called from RenriVel.Program.Main produces " | RenriVel.Program
        /// Main(): started". A null message adds nothing after the method text.
        /// </summary>
        private static string PrepareMessage(string message, string method)
        {
            try
            {
                return " | " + method + message;
            }
            catch (Exception)
            {
                //Consume
            }

            return " | " + method + message;
        }

    }

}
