/*
 * STAND-IN for the vendor device API's devices, matching, firmware updaters and helpers (not
 * served by any registry; the devices are a host boundary). Written from the members that
 * CydaZo calls. The attached devices are the simulated headsets of stubs/DeviceSim: they are
 * matched by instance id, product id or serial number, and updated from a firmware file with
 * progress events. A headset's serial number is its "SerialNumber" setting, else its MAC address
 * without colons. An update's precondition is NoUpdatesNeeded when the file's version equals the
 * headset's (a headset in update mode is always updated); what an update writes is stored in the
 * simulated headsets' state file, so a later run sees it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceSim;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using GNAudio.DeviceApis.FwBuildVectorReader;
using GNAudio.DeviceApis.ModelBase;

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    public interface IGnpDevice
    {
        GnpAddress PrimaryGnpAddress { get; }
    }

    public interface IDevice : IDisposable
    {
        ProductId FirmwareUpdateModeProductId { get; }
        GnpAddress PrimaryGnpAddress { get; }
        Task<SerialNumber> GetSerialNumberAsync(GnpAddress address);
        Task<FirmwareVersion> GetFirmwareVersionAsync();
        Task EnterFwUpdateModeAsync();
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate
{
    public interface ITargetDevice
    {
        bool MustBePowerCycledAfterFirmwareUpdate { get; }
    }

    public interface IOtaDevice : ITargetDevice
    {
        bool MustBeDockedInCradleAfterFwUpdate { get; }
    }

    public delegate void FirmwareUpdateProgressHandler(int percentCompleted, FirmwareUpdateProgressStatus status, bool updateEnded, string message);

    public interface IFirmwareUpdater : IDisposable
    {
        event FirmwareUpdateProgressHandler ProgressChanged;
        string FirmwareFileVersion { get; }
        bool SkipSubtargetUpdateIfUpToDate { get; set; }
        bool CreateLogFile { get; set; }
        RegionId LanguagePackRegion { get; set; }
        LanguageId LanguageCode { get; set; }
        RegionId TunePackRegion { get; set; }
        Task<PreconditionStatusCode> GetPreconditionStatusAsync();
        TimeSpan GetMaxUpdateTimeout();
        Task StartUpdateAsync();
    }

    public interface IFirmwareTransferer
    {
        Task TransferFirmwareAsync();
    }

    public interface IFirmwareUpdaterFactory
    {
        Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(ITargetDevice device, string firmwareFile, FirmwareUpdateProtocolId protocolId);
        Task<FirmwareUpdaterCreationResult> GetOverTheAirFirmwareUpdaterAsync(ITargetDevice parentDevice, string firmwareFile, IOtaDevice childDevice, FirmwareUpdateProtocolId protocolId);
        Task<FirmwareUpdaterCreationResult> GetOverTheAirFirmwareUpdaterAsync(string firmwareFile, IOtaDevice otaDevice, FirmwareUpdateProtocolId protocolId);
    }

    /// <summary>Updaters for the simulated headsets; they have no over-the-air link.</summary>
    public class FirmwareUpdaterFactory : IFirmwareUpdaterFactory
    {
        public Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(ITargetDevice device, string firmwareFile, FirmwareUpdateProtocolId protocolId)
        {
            var simulated = (SimulatedDevice)device;
            if (protocolId != simulated.Protocol)
                throw new FirmwareUpdateProtocolException($"The device does not support the {protocolId} protocol");
            var missing = File.Exists(firmwareFile) ? new PreconditionStatusCode[0] : new[] { PreconditionStatusCode.CannotOpenFirmwareFile };
            var updater = missing.Any() ? Option.None<IFirmwareUpdater>() : Option.Some<IFirmwareUpdater>(new SimulatedFirmwareUpdater(simulated, firmwareFile));
            return Task.FromResult(new FirmwareUpdaterCreationResult(updater, new ProtocolPreconditionStatus(missing)));
        }

        public Task<FirmwareUpdaterCreationResult> GetOverTheAirFirmwareUpdaterAsync(ITargetDevice parentDevice, string firmwareFile, IOtaDevice childDevice, FirmwareUpdateProtocolId protocolId) =>
            throw new OtaNotSupportedException();

        public Task<FirmwareUpdaterCreationResult> GetOverTheAirFirmwareUpdaterAsync(string firmwareFile, IOtaDevice otaDevice, FirmwareUpdateProtocolId protocolId) =>
            throw new OtaNotSupportedException();
    }

    /// <summary>Writes the firmware file to the headset on a worker, reporting progress as it goes.</summary>
    internal class SimulatedFirmwareUpdater : IFirmwareUpdater, IFirmwareTransferer
    {
        private readonly SimulatedDevice device;
        private readonly string firmwareFile;

        public SimulatedFirmwareUpdater(SimulatedDevice device, string firmwareFile)
        {
            this.device = device;
            this.firmwareFile = firmwareFile;
            FirmwareFileVersion = SimulatedHeadset.VersionOf(File.ReadAllBytes(firmwareFile));
        }

        public event FirmwareUpdateProgressHandler ProgressChanged;
        public string FirmwareFileVersion { get; }
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }
        public bool CreateLogFile { get; set; }
        public RegionId LanguagePackRegion { get; set; }
        public LanguageId LanguageCode { get; set; }
        public RegionId TunePackRegion { get; set; }

        public Task<PreconditionStatusCode> GetPreconditionStatusAsync() =>
            Task.FromResult(!device.InUpdateMode && FirmwareFileVersion == device.Headset.FirmwareVersion
                ? PreconditionStatusCode.NoUpdatesNeeded
                : PreconditionStatusCode.Success);

        public TimeSpan GetMaxUpdateTimeout() => TimeSpan.FromMinutes(5);

        public Task StartUpdateAsync()
        {
            Task.Run(() =>
            {
                bool written = device.Headset.WriteFirmware(firmwareFile, percent => ProgressChanged?.Invoke(percent, FirmwareUpdateProgressStatus.InProgress, false, null));
                ProgressChanged?.Invoke(100, written ? FirmwareUpdateProgressStatus.Completed : FirmwareUpdateProgressStatus.Failed, true, device.Headset.LastError);
            });
            return Task.CompletedTask;
        }

        /// <summary>Stores the image on the headset without switching to it.</summary>
        public Task TransferFirmwareAsync()
        {
            Task.Run(() =>
            {
                device.Headset.FirmwareImage = File.ReadAllBytes(firmwareFile);
                SimulatedUsb.Save(device.Headset);
                ProgressChanged?.Invoke(100, FirmwareUpdateProgressStatus.Completed, true, null);
            });
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices
{
    public interface IRecoverableDevice : ITargetDevice
    {
    }

    /// <summary>One simulated headset as the vendor API sees it.</summary>
    public class SimulatedDevice : IRecoverableDevice, IDevice
    {
        public SimulatedDevice(SimulatedHeadset headset)
        {
            Headset = headset;
        }

        public SimulatedHeadset Headset { get; }
        public string Name => Headset.Name;
        public SerialNumber SerialNumber => new SerialNumber(Headset.GetConfiguration("SerialNumber") ?? Headset.MacAddress.Replace(":", ""));
        public ProductId ProductId => new ProductId(Headset.ProductId);
        /// <summary>The simulated headset keeps its product id in update mode.</summary>
        public ProductId FirmwareUpdateModeProductId => ProductId;
        public bool InUpdateMode => Headset.Mode == "DFU";
        public FirmwareUpdateProtocolId Protocol => FirmwareUpdateProtocolId.Dfu;
        public GnpAddress PrimaryGnpAddress => new GnpAddress(Headset.InstanceId);
        public bool MustBePowerCycledAfterFirmwareUpdate => false;

        public Task<SerialNumber> GetSerialNumberAsync(GnpAddress address) => Task.FromResult(SerialNumber);
        public Task<FirmwareVersion> GetFirmwareVersionAsync() => Task.FromResult(new FirmwareVersion(Version.Parse(Headset.FirmwareVersion)));

        public Task EnterFwUpdateModeAsync()
        {
            Headset.Mode = "DFU";
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }

    public class DeviceManager
    {
        public IReadOnlyList<SimulatedDevice> Devices => SimulatedUsb.Devices.Select(h => new SimulatedDevice(h)).ToList();

        /// <summary>The attached devices that the query matches; one in update mode can only be recovered.</summary>
        public Task<IReadOnlyList<MatchingDevice>> GetMatchingDevicesAsync(DeviceQuery query) =>
            Task.FromResult<IReadOnlyList<MatchingDevice>>(Devices.Where(query.Matches)
                .Select(d => d.InUpdateMode ? (MatchingDevice)new RecoverableMatchingDevice(d) : new UsbMatchingDevice(d)).ToList());
    }

    public interface IDeviceAwaiter
    {
        Task<IDevice> WaitForDeviceInNormalModeAsync(Func<IDevice, Task<bool>> predicate, TimeSpan timeout);
        Task<IDevice> WaitForDeviceInDfuModeWithProductId(ProductId productId, TimeSpan timeout);
    }

    public class DeviceAwaiter : IDeviceAwaiter
    {
        private readonly DeviceManager deviceManager;

        public DeviceAwaiter(DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        public Task<IDevice> WaitForDeviceInNormalModeAsync(Func<IDevice, Task<bool>> predicate, TimeSpan timeout) =>
            WaitAsync(async d => !d.InUpdateMode && await predicate(d), timeout);

        public Task<IDevice> WaitForDeviceInDfuModeWithProductId(ProductId productId, TimeSpan timeout) =>
            WaitAsync(d => Task.FromResult(d.InUpdateMode && d.FirmwareUpdateModeProductId == productId), timeout);

        private async Task<IDevice> WaitAsync(Func<SimulatedDevice, Task<bool>> predicate, TimeSpan timeout)
        {
            for (var end = DateTime.UtcNow + timeout; DateTime.UtcNow < end; await Task.Delay(200))
            {
                foreach (var device in deviceManager.Devices)
                {
                    if (await predicate(device))
                        return device;
                }
            }
            throw new TimeoutException("The device did not appear in time");
        }
    }

    public interface IHubService
    {
        Task<IRecoverableDevice> SetHubInDfuModeAsync(ITargetDevice hub);
    }

    public class HubService : IHubService
    {
        public async Task<IRecoverableDevice> SetHubInDfuModeAsync(ITargetDevice hub)
        {
            var device = (SimulatedDevice)hub;
            await device.EnterFwUpdateModeAsync();
            return device;
        }
    }

    public class PanaCastDevice
    {
        public PanaCastDevice(SerialNumber serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public SerialNumber SerialNumber { get; }
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching
{
    public class ConnectionType
    {
        public static readonly ConnectionType Usb = new ConnectionType("USB");
        private ConnectionType(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    /// <summary>A device that a query matched, with what the update reads from it.</summary>
    public abstract class MatchingDevice
    {
        protected MatchingDevice(SimulatedDevice device)
        {
            Device = device;
        }

        internal SimulatedDevice Device { get; }
        public ITargetDevice TargetDevice => Device;
        public SerialNumber SerialNumber => Device.SerialNumber;
        public ProductId DfuProductId => Device.FirmwareUpdateModeProductId;
        public FirmwareUpdateProtocolId PrimaryFirmwareUpdateProtocolId => Device.Protocol;
        public ConnectionType ConnectionType => ConnectionType.Usb;
        public Task<string> GetNameAsync() => Task.FromResult(Device.Name);
        public Task<FirmwareVersion> GetFirmwareVersionAsync() => Device.GetFirmwareVersionAsync();
        public Task<bool> IsBusyAsync() => Task.FromResult(Device.Headset.Busy);
    }

    public class ChildMatchingDevice : MatchingDevice
    {
        public ChildMatchingDevice(SimulatedDevice parent, IOtaDevice child) : base(parent) { ChildDevice = child; }
        public ITargetDevice ParentDevice => Device;
        public IOtaDevice ChildDevice { get; }
    }

    public class OtaMatchingDevice : MatchingDevice
    {
        public OtaMatchingDevice(SimulatedDevice device, IOtaDevice otaDevice) : base(device) { OtaDevice = otaDevice; }
        public IOtaDevice OtaDevice { get; }
    }

    public class PanaCastMatchingDevice : MatchingDevice
    {
        public PanaCastMatchingDevice(SimulatedDevice device) : base(device) { }
    }

    /// <summary>One device reached over several connections; the first is preferred.</summary>
    public class DeviceGroup : MatchingDevice, IEnumerable<MatchingDevice>
    {
        private readonly IReadOnlyList<MatchingDevice> connections;

        public DeviceGroup(IReadOnlyList<MatchingDevice> connections) : base(connections[0].Device) { this.connections = connections; }
        public MatchingDevice GetPreferredDevice() => connections[0];
        public IEnumerator<MatchingDevice> GetEnumerator() => connections.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DeviceQuery
    {
        private readonly List<ProductId> productIds = new List<ProductId>();
        private readonly List<ProductId> dfuProductIds = new List<ProductId>();

        public SerialNumber SerialNumber { get; private set; }
        public DeviceInstanceId DeviceInstanceId { get; private set; }

        public DeviceQuery WithProductIds(IEnumerable<ProductId> ids) { productIds.AddRange(ids); return this; }
        public DeviceQuery WithDfuProductIds(IEnumerable<ProductId> ids) { dfuProductIds.AddRange(ids); return this; }
        public DeviceQuery WithSerialNumber(SerialNumber serialNumber) { SerialNumber = serialNumber; return this; }
        public DeviceQuery WithInstanceId(DeviceInstanceId instanceId) { DeviceInstanceId = instanceId; return this; }

        /// <summary>Every given filter must hold; product ids match in normal or update mode.</summary>
        internal bool Matches(SimulatedDevice device)
        {
            var pids = device.InUpdateMode ? dfuProductIds : productIds;
            return (!pids.Any() || pids.Contains(device.ProductId))
                && (SerialNumber is null || SerialNumber == device.SerialNumber)
                && (DeviceInstanceId is null || string.Equals(DeviceInstanceId.Value, device.Headset.InstanceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface IDeviceQueryProvider
    {
        DeviceQuery GetDeviceQuery();
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb
{
    public class UsbMatchingDevice : MatchingDevice
    {
        public UsbMatchingDevice(SimulatedDevice device) : base(device) { }
        public ITargetDevice UsbDevice => Device;
    }

    public class RecoverableMatchingDevice : MatchingDevice
    {
        public RecoverableMatchingDevice(SimulatedDevice device) : base(device) { }
        public IRecoverableDevice RecoverableDevice => Device;
    }

    public class HubMatchingDevice : MatchingDevice
    {
        public HubMatchingDevice(SimulatedDevice device) : base(device) { }
        public ITargetDevice AttachedDevice => Device;
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation
{
    public interface IBuildVectorValidator
    {
        Task ValidateBuildVectorFileAsync(string firmwareFile, ITargetDevice device, BuildVectorConfiguration configuration);
    }

    /// <summary>The firmware file must exist and carry a version.</summary>
    public class BuildVectorValidator : IBuildVectorValidator
    {
        public Task ValidateBuildVectorFileAsync(string firmwareFile, ITargetDevice device, BuildVectorConfiguration configuration)
        {
            if (!File.Exists(firmwareFile))
                throw new CannotOpenFirmwareFileException($"Cannot open firmware file '{firmwareFile}'");
            if (SimulatedHeadset.VersionOf(File.ReadAllBytes(firmwareFile)) == null)
                throw new InvalidBuildVectorException();
            return Task.CompletedTask;
        }
    }
}
