/*
 * Declares, across several namespaces, the contracts that the update and list flows are built
 * from: updater processes, post-update actions, the firmware updater factory wrapper, device
 * matchers, environment and serial-number helpers, and output formatting. Alongside them sit
 * DeviceMatcher, which answers device queries through a shared DeviceManager, a static version
 * reader for the log, and DeviceInfo, the row that the list command hands to its formatter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.ModelBase;
using CydaZo.FirmwareUpdate;
using CydaZo.FirmwareUpdate.PostUpdateActions;

namespace CydaZo.FirmwareUpdate
{
    public interface IFirmwareUpdaterProcess
    {
        Task<ExitCode> PerformUpgradeAsync(MatchingDevice device);
    }

    public interface IPanaCastFirmwareUpdater
    {
        ExitCode PerformUpgrade(PanaCastDevice device);
    }
}

namespace CydaZo.FirmwareUpdate.PostUpdateActions
{
    public interface IPostUpdateAction
    {
        string Name { get; }
        Task<bool> ShouldBeAppliedAfterUpdate();
        Task<Option<ExitCode>> Run(FirmwareUpdateResult result);
    }

    public interface IPostUpdateActionFactory
    {
        Task<PostUpdateActionCollection> GetPostUpdateActions(MatchingDevice targetDevice);
    }
}

namespace CydaZo.Devices
{
    public interface IFirmwareUpdaterFactoryWrapper
    {
        Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(MatchingDevice device, string firmwareFile);
        Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(MatchingDevice device, string firmwareFile, FirmwareUpdateProtocolId protocolId);
    }
}

namespace CydaZo.Devices.Matching
{
    public interface IDeviceMatcher
    {
        Task<IReadOnlyList<MatchingDevice>> GetAllMatchingDevicesAsync(DeviceQuery query);
        Task<MatchingDevice> GetMatchingDeviceAsync(DeviceQuery query);
    }

    /// <summary>
    /// Finds the attached devices that a query names. A single match is null when nothing
    /// matches, and more than one match is refused.
    /// </summary>
    public class DeviceMatcher : IDeviceMatcher
    {
        private readonly DeviceManager deviceManager;

        public DeviceMatcher(DeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        /// <summary>
        /// The query goes to DeviceManager unchanged, so the list's contents and order are whatever
        /// the manager returns.
        /// </summary>
        public Task<IReadOnlyList<MatchingDevice>> GetAllMatchingDevicesAsync(DeviceQuery query) => deviceManager.GetMatchingDevicesAsync(query);

        public async Task<MatchingDevice> GetMatchingDeviceAsync(DeviceQuery query)
        {
            var devices = await GetAllMatchingDevicesAsync(query);
            // The explicit count check is needed because SingleOrDefault would throw its own
            // InvalidOperationException on several items. With it, the ambiguous case surfaces as
            // AmbiguousDeviceIdentificationException. For example, three matches throw, zero
            // matches give null and one match gives that device.
            if (devices.Count > 1)
            {
                throw new AmbiguousDeviceIdentificationException();
            }
            return devices.SingleOrDefault();
        }
    }
}

namespace CydaZo.Matching
{
    public interface ICommandLineQueryDeviceMatcher
    {
        Task<IReadOnlyList<MatchingDevice>> GetAllMatchingDevicesAsync();
        Task<MatchingDevice> GetMatchingDeviceAsync();
    }
}

namespace CydaZo.Helpers
{
    public interface IEnvironmentInfo
    {
        bool IsArmProcessor { get; }
        string ProcessorArchitecture { get; }
        string OsDescription { get; }
        string FrameworkDescription { get; }
    }

    public interface ICsrSerialNumberModifier
    {
        Task AppendFirmwareVersionToSerialNumber(SerialNumber serialNumber, ProductId dfuPid);
    }

    /// <summary>The version of this tool, as written in its log.</summary>
    public static class FirmwareUpdaterInfo
    {
        public static string Version => typeof(FirmwareUpdaterInfo).Assembly.GetName().Version.ToString();
    }
}

namespace CydaZo.Output
{
    public interface IDeviceInfoFormatter
    {
        /// <summary>
        /// Receives all rows at once and returns the complete text; ListCommand writes it as is.
        /// </summary>
        string Format(IEnumerable<DeviceInfo> devices);
    }

    public class DeviceInfo
    {
        /// <summary>
        /// The protocol-id sequence is stored as the given object, so a lazily built sequence is
        /// enumerated again each time it is read.
        /// </summary>
        public DeviceInfo(string name, string serialNumber, string firmwareVersion, IEnumerable<FirmwareUpdateProtocolId> firmwareUpdateProtocolIds)
        {
            Name = name;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            FirmwareUpdateProtocolIds = firmwareUpdateProtocolIds;
        }

        public string Name { get; }
        public string SerialNumber { get; }
        public string FirmwareVersion { get; }
        public IEnumerable<FirmwareUpdateProtocolId> FirmwareUpdateProtocolIds { get; }
    }
}
