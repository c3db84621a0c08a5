/*
 * STAND-IN for the vendor's PanaCast updater and its native API, and for the PS key API of the
 * chip (not served by any registry; devices). Written from the members that CydaZo calls; the
 * devices are the simulated headsets of stubs/DeviceSim, found by serial number.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceSim;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.PanaCast;
using Microsoft.Extensions.Logging;
using PanaCastAPI;

namespace PanaCastAPI
{
    public class ImageFileNotFoundManagedException : Exception { public ImageFileNotFoundManagedException(string message) : base(message) { } }
    public class InvalidImageFileManagedException : Exception { public InvalidImageFileManagedException(string message) : base(message) { } }
    public class DeviceBusyManagedException : Exception { }
    public class DeviceNotFoundManagedException : Exception { public DeviceNotFoundManagedException(string message) : base(message) { } }
}

namespace GNAudio.DeviceApis.PanaCast
{
    public interface IPanaCastApiFactory
    {
        /// <summary>The device with this serial number, or null.</summary>
        SimulatedDevice Open(SerialNumber serialNumber);
    }

    public class PanaCastApiFactory : IPanaCastApiFactory
    {
        private readonly DeviceManager deviceManager;

        public PanaCastApiFactory(DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        public SimulatedDevice Open(SerialNumber serialNumber) => deviceManager.Devices.FirstOrDefault(d => d.SerialNumber == serialNumber);
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.PanaCast
{
    public class DeviceBusyException : Exception { public DeviceBusyException() : base("The device is busy") { } }
    public class RebootTimeoutException : Exception { public RebootTimeoutException() : base("The device did not come back") { } }

    public class PanaCastRebootChecker
    {
        private readonly IPanaCastApiFactory apiFactory;
        private readonly TimeSpan pollInterval;
        private readonly TimeSpan timeout;

        public PanaCastRebootChecker(IPanaCastApiFactory apiFactory, TimeSpan pollInterval, TimeSpan timeout)
        {
            this.apiFactory = apiFactory;
            this.pollInterval = pollInterval;
            this.timeout = timeout;
        }

        public void WaitForReboot(SerialNumber serialNumber)
        {
            for (var end = DateTime.UtcNow + timeout; apiFactory.Open(serialNumber) == null; Thread.Sleep(pollInterval))
            {
                if (DateTime.UtcNow > end)
                    throw new RebootTimeoutException();
            }
        }
    }

    public sealed class PanaCastFwUpdater : IDisposable
    {
        private readonly ILogger logger;
        private readonly IPanaCastApiFactory apiFactory;
        private readonly PanaCastRebootChecker rebootChecker;
        private readonly IProgressMonitor progressMonitor;

        public PanaCastFwUpdater(ILogger logger, IPanaCastApiFactory apiFactory, PanaCastRebootChecker rebootChecker, IProgressMonitor progressMonitor)
        {
            this.logger = logger;
            this.apiFactory = apiFactory;
            this.rebootChecker = rebootChecker;
            this.progressMonitor = progressMonitor;
        }

        public void UpdateFirmware(SerialNumber serialNumber, string firmwareFile)
        {
            if (!File.Exists(firmwareFile))
                throw new ImageFileNotFoundManagedException($"Image file '{firmwareFile}' not found");
            var device = apiFactory.Open(serialNumber) ?? throw new DeviceNotFoundManagedException($"No device with serial number {serialNumber}");
            if (device.Headset.Busy)
                throw new DeviceBusyException();
            logger.LogDebug($"Updating {device.Name} from {firmwareFile}");
            if (!device.Headset.WriteFirmware(firmwareFile, percent => progressMonitor.ProgressChanged(percent, ProgressState.InProgress)))
                throw new InvalidImageFileManagedException(device.Headset.LastError);
            rebootChecker.WaitForReboot(serialNumber);
            progressMonitor.ProgressChanged(100, ProgressState.Done);
        }

        public void Dispose()
        {
        }
    }
}

namespace BluecorePsKeyApi
{
    public enum ReturnCode { Success, DeviceNotFound }

    /// <summary>Writes the USB serial number of the headset that is in update mode.</summary>
    public class PsKeyApi
    {
        public ReturnCode UpdateSerialNumber(string appendix)
        {
            var headset = SimulatedUsb.Devices.FirstOrDefault(h => h.Mode == "DFU");
            if (headset == null)
                return ReturnCode.DeviceNotFound;
            var device = new SimulatedDevice(headset);
            headset.SetConfiguration("SerialNumber", device.SerialNumber + appendix);
            headset.Mode = "HID";
            return ReturnCode.Success;
        }
    }
}
