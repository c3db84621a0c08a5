/*
 * Appends the device's firmware version to its serial number through the PsKey interface.
 * AppendFirmwareVersionToSerialNumber first waits for the device to appear in normal mode and
 * reads its firmware version into a hex appendix. It then switches the device into DFU mode, waits
 * for it there and writes the appendix. The version is read from the normal-mode device handle, so
 * it has to be read before the mode switch.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

// For the PsKeyApi
using BluecorePsKeyApi;

namespace CydaZo.Helpers
{
    public class CsrSerialNumberModifier : ICsrSerialNumberModifier
    {
        /// <summary>
        /// Applies to each wait separately, so the whole sequence can wait up to two minutes in
        /// total.
        /// </summary>
        private static readonly TimeSpan MaxDeviceWaitTime = TimeSpan.FromMinutes(1);

        private readonly ILogger logger;
        private readonly IDeviceAwaiter deviceAwaiter;

        public CsrSerialNumberModifier(ILogger logger, IDeviceAwaiter deviceAwaiter)
        {
            this.logger = logger;
            this.deviceAwaiter = deviceAwaiter;
        }

        public async Task AppendFirmwareVersionToSerialNumber(SerialNumber serialNumber, ProductId dfuPid)
        {
            IDevice device = await WaitForDeviceInNormalMode(dfuPid, serialNumber);

            try
            {
                // Read before entering DFU mode, while the normal-mode device handle is still the
                // one in use.
                string serialNumberAppendix = await CreateSerialNumberAppendixAsync(device);

                await EnterDfuModeAsync(device);
                await WaitForDeviceInDfuMode(dfuPid);
                logger.LogDebug($"Appending bytes to serial number {serialNumber}");
                // Reports failure only through its return value and the error log; it does not
                // throw.
                ChangeSerialNumber(serialNumberAppendix);
                logger.LogDebug("Serial number update complete");
            }
            finally
            {
                // The normal-mode handle is disposed only after the serial number write, whether
                // or not any step threw.
                device?.Dispose();
            }
        }

        /// <summary>
        /// Accepts a device whose DFU product id equals dfuPid and, when serialNumber is given,
        /// whose serial number read from its primary address equals it. A null serialNumber accepts
        /// any device with that DFU product id.
        /// </summary>
        private async Task<IDevice> WaitForDeviceInNormalMode(ProductId dfuPid, SerialNumber? serialNumber)
        {
            logger.LogDebug("Waiting for device to return to normal mode");

            return await deviceAwaiter.WaitForDeviceInNormalModeAsync(async dev => dev.FirmwareUpdateModeProductId == dfuPid &&
                                                                                   (serialNumber == null || serialNumber == await dev.GetSerialNumberAsync(dev.PrimaryGnpAddress)),
                                                                      MaxDeviceWaitTime);
        }

        private async Task<string> CreateSerialNumberAppendixAsync(IDevice targetDevice)
        {
            var firmwareVersion = await targetDevice.GetFirmwareVersionAsync();
            // Each version part becomes two uppercase hex digits, zero-padded; for example,
            // version 1.10.3 gives "010A03". A part above 255 takes more than two digits.
            return $"{firmwareVersion.Version.Major:X02}{firmwareVersion.Version.Minor:X02}{firmwareVersion.Version.Build:X02}";
        }

        private async Task EnterDfuModeAsync(IDevice targetDevice)
        {
            logger.LogDebug("Entering DFU mode...");

            await targetDevice.EnterFwUpdateModeAsync();
        }

        private async Task WaitForDeviceInDfuMode(ProductId dfuPid)
        {
            logger.LogDebug("Waiting for device to enter DFU mode.");

            // Matches on the DFU product id alone; the serial number is not checked here.
            await deviceAwaiter.WaitForDeviceInDfuModeWithProductId(dfuPid, MaxDeviceWaitTime);
        }

        private bool ChangeSerialNumber(string serialNumberAppendix)
        {
            try
            {
                // Creates a new PsKeyApi for each write; any return code other than Success falls
                // through to false.
                var returnCode = new PsKeyApi().UpdateSerialNumber(serialNumberAppendix);
                if (returnCode == ReturnCode.Success)
                {
                    logger.LogDebug($"USB serial number updated");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed here, so they turn into a false result.
                logger.LogError(e, $"PsKeyApi exception: {e.Message}");
            }

            return false;
        }
    }
}
