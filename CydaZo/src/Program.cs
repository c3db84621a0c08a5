/*
 * Builds the tool's objects by hand and runs one command, chosen by the first argument. "list"
 * parses only the device identification options from the remaining arguments and prints the
 * matches. Any other input parses the full FwuConfiguration from all arguments, creates a logger,
 * assembles the update service from two updater factory delegates and the command-line matcher,
 * and runs it inside a logging wrapper. A single DeviceManager is shared by the matchers, the
 * device awaiter and the API factory. Main blocks on this work and turns any escaping exception
 * into a message on standard error and a mapped exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.CommandLineParser;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using GNAudio.DeviceApis.PanaCast;
using CydaZo.Commands;
using CydaZo.Configuration;
using CydaZo.Devices;
using CydaZo.Devices.Matching;
using CydaZo.FirmwareUpdate;
using CydaZo.FirmwareUpdate.PostUpdateActions;
using CydaZo.Helpers;
using CydaZo.Logging;
using CydaZo.Matching;
using CydaZo.Output;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace CydaZo
{
    /// <summary>
    /// The start: "list" lists the matching devices, anything else updates one. The process ends
    /// with the command's exit code, or with the code that ExitCodeExceptionMapping gives the
    /// exception that stopped it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the task's original exception rather than an
                // AggregateException, so the catch and the exit code mapping see the real
                // exception type.
                return (int)RunAsync(args).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                ConsoleProgressMonitor.Failed();
                return (int)ExitCodeExceptionMapping.GetExitCode(ex);
            }
        }

        private static async Task<ExitCode> RunAsync(string[] args)
        {
            var deviceManager = new DeviceManager();
            var parser = new CommandLineParser();
            // With no arguments FirstOrDefault gives null, which takes the update path. The match
            // is exact and case-sensitive, so "List" also updates.
            if (args.FirstOrDefault() == "list")
            {
                // Skip(1) drops the "list" word before parsing, while InvokeAsync still receives
                // the full args array.
                var identification = parser.Parse<DeviceIdentificationSettings>(args.Skip(1).ToArray());
                var matcher = new CommandLineQueryDeviceMatcher(new DeviceMatcher(deviceManager), new CommandLineDeviceQueryProvider(identification));
                return await new ListCommand(matcher, new TabularDeviceInfoFormatter()).InvokeAsync(identification, args);
            }

            // Unlike list, the update path parses every argument, including the first.
            var configuration = parser.Parse<FwuConfiguration>(args);
            var logger = CreateLogger(configuration.LogSettings);
            var environmentInfo = new EnvironmentInfo();
            var progressMonitor = ConsoleProgressMonitor.Instance;
            var deviceAwaiter = new DeviceAwaiter(deviceManager);
            var deviceMatcher = new CommandLineQueryDeviceMatcher(new DeviceMatcher(deviceManager), new CommandLineDeviceQueryProvider(configuration.DeviceIdentificationSettings));
            // Both updaters are created only when the service invokes a delegate, so building the
            // service constructs neither. Both share the logger, the configuration and the
            // progress monitor.
            var service = new FirmwareUpdateService(
                () => new PanaCastFirmwareUpdater(logger, new PanaCastApiFactory(deviceManager), configuration, progressMonitor),
                () => new FwuManager(logger, configuration, new BuildVectorValidator(), environmentInfo, progressMonitor,
                    new FirmwareUpdaterFactoryWrapper(logger, new FirmwareUpdaterFactory(), new HubService()),
                    new PostUpdateActionFactory(logger, new CsrSerialNumberModifier(logger, deviceAwaiter), deviceAwaiter, progressMonitor, configuration)),
                deviceMatcher);
            var command = new LoggingCommandWrapper<FwuConfiguration>(logger, new UpdateCommand(service), environmentInfo);
            return await command.InvokeAsync(configuration, args);
        }

        /// <summary>
        /// Without -l nothing is configured, so nothing is written.
        /// </summary>
        private static ILogger CreateLogger(LogSettings logSettings)
        {
            if (logSettings.CreateLogFile)
            {
                try
                {
                    // An empty or null LogLocation selects the default folder. CreateDirectory
                    // succeeds when the folder already exists, and any failure, such as a bad path
                    // or denied access, becomes LogFileCreationException without the original
                    // exception.
                    Directory.CreateDirectory(logSettings.DefaultLocation ? LogSettings.DefaultLogLocation : logSettings.LogLocation);
                }
                catch (Exception)
                {
                    throw new LogFileCreationException();
                }
                // The NLog configuration is set only after its folder exists.
                NLog.LogManager.Configuration = NLogSetup.CreateLoggingConfiguration(logSettings);
            }
            // Trace lets every message through to NLog, so which messages are written is decided
            // by the NLog configuration alone.
            var factory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Trace).AddNLog());
            return factory.CreateLogger("CydaZo");
        }
    }
}
