/*
 * Holds the two commands that Program builds by hand. UpdateCommand hands the whole update to the
 * FirmwareUpdateService it was given and returns that service's exit code. ListCommand asks the
 * command-line matcher for every device that fits the query, reads each device's name and firmware
 * version, and prints them as one block of text through the formatter. Neither command reads its
 * parameters or args; the settings reach them through the objects passed to their constructors.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.CommandLineParser;
using CydaZo.Configuration;
using CydaZo.FirmwareUpdate;
using CydaZo.Helpers;
using CydaZo.Matching;
using CydaZo.Output;

namespace CydaZo.Commands
{
    /// <summary>
    /// The default command: updates the one matching device from the firmware file.
    /// </summary>
    public class UpdateCommand : AsyncCommand<ExitCode, FwuConfiguration>
    {
        private readonly FirmwareUpdateService firmwareUpdateService;

        public UpdateCommand(FirmwareUpdateService firmwareUpdateService)
        {
            this.firmwareUpdateService = firmwareUpdateService;
        }

        /// <summary>
        /// The exit code is the service's own. The configuration passed in here is ignored because
        /// the service was built with it.
        /// </summary>
        public override Task<ExitCode> InvokeAsync(FwuConfiguration parameters, string[] args) => firmwareUpdateService.PerformUpgradeAsync();
    }

    /// <summary>
    /// "list": prints the matching devices as a table.
    /// </summary>
    public class ListCommand : AsyncCommand<ExitCode, DeviceIdentificationSettings>
    {
        private readonly ICommandLineQueryDeviceMatcher deviceMatcher;
        private readonly IDeviceInfoFormatter formatter;

        public ListCommand(ICommandLineQueryDeviceMatcher deviceMatcher, IDeviceInfoFormatter formatter)
        {
            this.deviceMatcher = deviceMatcher;
            this.formatter = formatter;
        }

        public override async Task<ExitCode> InvokeAsync(DeviceIdentificationSettings parameters, string[] args)
        {
            var devices = await deviceMatcher.GetAllMatchingDevicesAsync();
            // Name and firmware version are awaited per device, while the serial number is read
            // directly. The protocol list holds only the device's primary firmware update protocol
            // id.
            var infos = await devices.SelectAsync(async d => new DeviceInfo(await d.GetNameAsync(), d.SerialNumber.ToString(),
                (await d.GetFirmwareVersionAsync()).ToString(), new[] { d.PrimaryFirmwareUpdateProtocolId }));
            // The formatter's string is written without an added newline. An empty match list
            // still ends in Success.
            Console.Write(formatter.Format(infos));
            return ExitCode.Success;
        }
    }
}
