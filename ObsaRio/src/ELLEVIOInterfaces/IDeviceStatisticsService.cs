/*
 * Internal contract that records a connected device by ids, firmware version and MAC address, and
 * lists the known devices.
 */
using System.Collections.Generic;
using ObsaRio.ELLEVIODeviceStatistics;

namespace ObsaRio.ELLEVIOInterfaces
{
    interface IDeviceStatisticsService
    {
        void RecordConnectedDevice(int vendorId, int productId, string fwVersion, string macAddress);

        IEnumerable<KnownDeviceRecord> GetKnownDevicesList();
    }
}
