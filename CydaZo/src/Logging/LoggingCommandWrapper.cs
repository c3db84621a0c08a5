/*
 * Wraps a command so that each invocation is logged. Before running, it records the command type,
 * arguments, tool version, OS, processor architecture and framework; afterwards it records the
 * exit code. A thrown exception is mapped to the exit code it stands for, logged as an error with
 * that code, and rethrown unchanged.
 */
using GNAudio.CommandLineParser;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using CydaZo.Helpers;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace CydaZo.Logging
{
    public class LoggingCommandWrapper<TSettings> : AsyncCommand<ExitCode, TSettings> where TSettings : class, new()
    {
        private readonly ILogger logger;
        private readonly AsyncCommand<ExitCode, TSettings> command;
        private readonly IEnvironmentInfo environmentInfo;

        public LoggingCommandWrapper(ILogger logger, AsyncCommand<ExitCode, TSettings> command, IEnvironmentInfo environmentInfo)
        {
            this.logger = logger;
            this.command = command;
            this.environmentInfo = environmentInfo;
        }

        public override async Task<ExitCode> InvokeAsync(TSettings parameters, string[] args)
        {
            try
            {
                logger.LogDebug("Invoking command " + command.GetType().Name);
                // Arguments are joined with single spaces, so quoting from the original command
                // line is not shown in the log.
                var commandLineArgs = string.Join(" ", args);
                logger.LogDebug("Command line arguments: " + commandLineArgs);
                logger.LogDebug("Version: " + FirmwareUpdaterInfo.Version);
                logger.LogDebug("OS: " + environmentInfo.OsDescription);
                logger.LogDebug("Processor Architecture: " + environmentInfo.ProcessorArchitecture);
                logger.LogDebug("Framework: " + environmentInfo.FrameworkDescription);

                var exitCode = await command.InvokeAsync(parameters, args);

                logger.LogDebug($"Exit code: {(int)exitCode} ({exitCode})");

                return exitCode;
            }
            catch (System.Exception ex)
            {
                // The mapped code only feeds the log line below; it is not returned from here.
                var exitCode = ExitCodeExceptionMapping.GetExitCode(ex);
                    
                // The bare rethrow that follows keeps the original stack trace and leaves the
                // final exit code to the caller.
                logger.LogError(ex, $"Update failed with exit code: {(int)exitCode} ({exitCode})");

                // Make sure the app terminates with a non-zero exit code

                throw;
            }
        }
    }
}
