/*
 * Binds the generic device matcher to the query built from command-line settings. Each call builds
 * a fresh query from the provider and forwards it, returning either all matching devices or the
 * single one the matcher selects.
 */
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using CydaZo.Devices.Matching;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CydaZo.Matching
{
    internal class CommandLineQueryDeviceMatcher : ICommandLineQueryDeviceMatcher
    {
        private readonly IDeviceMatcher deviceMatcher;
        private readonly IDeviceQueryProvider deviceQueryProvider;

        public CommandLineQueryDeviceMatcher(IDeviceMatcher deviceMatcher, IDeviceQueryProvider deviceQueryProvider)
        {
            this.deviceMatcher = deviceMatcher;
            this.deviceQueryProvider = deviceQueryProvider;
        }

        public Task<IReadOnlyList<MatchingDevice>> GetAllMatchingDevicesAsync()
        {
            var query = deviceQueryProvider.GetDeviceQuery();
            return deviceMatcher.GetAllMatchingDevicesAsync(query);
        }

        /// <summary>
        /// The result passes through unchanged; FirmwareUpdateService treats a null result as no
        /// match.
        /// </summary>
        public Task<MatchingDevice> GetMatchingDeviceAsync()
        {
            var query = deviceQueryProvider.GetDeviceQuery();
            return deviceMatcher.GetMatchingDeviceAsync(query);
        }
    }
}
