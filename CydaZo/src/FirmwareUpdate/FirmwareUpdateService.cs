/*
 * Finds the device that the command-line query matches and routes its upgrade to one of two
 * updaters. A busy matched device stops with DeviceBusy before any updater is created. A PanaCast
 * match goes to a PanaCast updater keyed by its serial number, and everything else, including no
 * match at all, goes to the other updater.
 */
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using CydaZo.Matching;
using System;
using System.Threading.Tasks;

namespace CydaZo.FirmwareUpdate
{
    public class FirmwareUpdateService
    {
        /// <summary>
        /// These are factories, so each PerformUpgradeAsync call creates a new updater instead of
        /// reusing one.
        /// </summary>
        private readonly Func<IPanaCastFirmwareUpdater> panaCastUpdaterFactory;
        private readonly Func<IFirmwareUpdaterProcess> fenlarioUpdaterFactory;
        private readonly ICommandLineQueryDeviceMatcher deviceMatcher;

        public FirmwareUpdateService(Func<IPanaCastFirmwareUpdater> panaCastUpdaterFactory,
                                     Func<IFirmwareUpdaterProcess> fenlarioUpdaterFactory,
                                     ICommandLineQueryDeviceMatcher deviceMatcher)
        {
            this.panaCastUpdaterFactory = panaCastUpdaterFactory;
            this.fenlarioUpdaterFactory = fenlarioUpdaterFactory;
            this.deviceMatcher = deviceMatcher;
        }

        public async Task<ExitCode> PerformUpgradeAsync()
        {
            var matchingDevice = await deviceMatcher.GetMatchingDeviceAsync();

            if (matchingDevice is not null && await matchingDevice.IsBusyAsync() is true)
            {
                return ExitCode.DeviceBusy;
            }

            if (matchingDevice is PanaCastMatchingDevice panaCastMatch)
            {
                var panaCastDevice = new PanaCastDevice(panaCastMatch.SerialNumber);

                // This path is synchronous; its ExitCode is returned directly.
                return this.panaCastUpdaterFactory().PerformUpgrade(panaCastDevice);
            }
            else
            {
                // Receives null when nothing matched, because a null device passes both checks
                // above.
                return await this.fenlarioUpdaterFactory().PerformUpgradeAsync(matchingDevice);
            }
        }
    }
}
