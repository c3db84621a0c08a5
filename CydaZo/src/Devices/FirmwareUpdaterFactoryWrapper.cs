/*
 * Picks a firmware updater for a matched device by dispatching on its runtime type to the matching
 * call on the wrapped IFirmwareUpdaterFactory. USB and recoverable devices pass their underlying
 * device straight through. Child and direct OTA devices use the over-the-air factory calls. Hubs
 * are first switched into DFU mode through the hub service. A device group is reduced to its
 * preferred member and dispatched again. The only shared state is the injected logger, factory and
 * hub service, so calls need no particular order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb;
using Microsoft.Extensions.Logging;

namespace CydaZo.Devices;

using ChildMatchingDevice = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.ChildMatchingDevice;
using DeviceGroup = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.DeviceGroup;
using OtaMatchingDevice = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.OtaMatchingDevice;

using HubMatchingDevice = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb.HubMatchingDevice;
using UsbMatchingDevice = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb.UsbMatchingDevice;

using RecoverableMatchingDevice = GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb.RecoverableMatchingDevice;

public class FirmwareUpdaterFactoryWrapper : IFirmwareUpdaterFactoryWrapper
{
    private readonly ILogger logger;
    private readonly IFirmwareUpdaterFactory firmwareUpdaterFactory;
    private readonly IHubService hubService;

    public FirmwareUpdaterFactoryWrapper(ILogger logger, IFirmwareUpdaterFactory firmwareUpdaterFactory,
        IHubService hubService)
    {
        this.logger = logger;
        this.firmwareUpdaterFactory = firmwareUpdaterFactory;
        this.hubService = hubService;
    }

    public Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(
        MatchingDevice device,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        // Arms are tested top to bottom, so the first pattern the runtime type satisfies decides
        // the path. The method is not async, so an unknown type throws InvalidOperationException
        // at the call itself rather than returning a faulted task.
        return device switch
        {
            UsbMatchingDevice usb => GetUsbDeviceUpdaterAsync(usb, firmwareFile, protocolId),
            ChildMatchingDevice ota => GetOtaDeviceUpdaterAsync(ota, firmwareFile, protocolId),
            OtaMatchingDevice directOta => GetOtaDeviceUpdaterAsync(directOta, firmwareFile, protocolId),
            RecoverableMatchingDevice recover => GetRecoverDeviceUpdaterAsync(recover, firmwareFile, protocolId),
            HubMatchingDevice hub => GetHubUpdaterAsync(hub, firmwareFile, protocolId),
            DeviceGroup group => GetUpdaterForDeviceWithMultipleConnections(group, firmwareFile, protocolId),
            _ => throw new InvalidOperationException($"Unknown device type: {device.GetType()}")
        };
    }

    public Task<FirmwareUpdaterCreationResult> GetUpdaterForDeviceWithMultipleConnections(
        DeviceGroup group,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        // Used only for the log line: for a group of two members whose connection type names are A
        // and B, this yields "A, B".
        var connectionTypes = string.Join(", ", group.Select(d => d.ConnectionType.Name));
        MatchingDevice preferredDevice = group.GetPreferredDevice();

        logger.LogDebug(
            $"Device is connected through: {connectionTypes}. Performing update using {preferredDevice.ConnectionType}");
        // Re-enters the type dispatch with the chosen member, so a preferred member that is itself
        // a group is resolved the same way.
        return GetFirmwareUpdaterAsync(preferredDevice, firmwareFile, protocolId);
    }

    private async Task<FirmwareUpdaterCreationResult> GetHubUpdaterAsync(
        HubMatchingDevice hub,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        // The hub must be in DFU mode before the factory is asked, and the updater is built from
        // the recoverable device returned by that switch, not from the hub matching device.
        IRecoverableDevice recoverableDevice = await hubService.SetHubInDfuModeAsync(hub.AttachedDevice);
        return await firmwareUpdaterFactory.GetFirmwareUpdaterAsync(
            recoverableDevice,
            firmwareFile,
            protocolId);
    }

    /// <summary>
    /// Fills in the device's primary protocol, so callers that do not choose a protocol go through
    /// the same dispatch.
    /// </summary>
    public Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(MatchingDevice device, string firmwareFile) =>
        GetFirmwareUpdaterAsync(device, firmwareFile, device.PrimaryFirmwareUpdateProtocolId);

    private Task<FirmwareUpdaterCreationResult> GetUsbDeviceUpdaterAsync(UsbMatchingDevice usb, string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        return firmwareUpdaterFactory.GetFirmwareUpdaterAsync(usb.UsbDevice, firmwareFile, protocolId);
    }

    private Task<FirmwareUpdaterCreationResult> GetOtaDeviceUpdaterAsync(
        ChildMatchingDevice device,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        // A child device is updated through its parent: the parent device is passed for the
        // transfer and the child is named as the target.
        return firmwareUpdaterFactory.GetOverTheAirFirmwareUpdaterAsync(
            device.ParentDevice,
            firmwareFile,
            device.ChildDevice,
            protocolId);
    }

    private Task<FirmwareUpdaterCreationResult> GetOtaDeviceUpdaterAsync(
        OtaMatchingDevice directOta,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        // A direct OTA device has no parent, so the overload taking only the OTA device is used.
        return firmwareUpdaterFactory.GetOverTheAirFirmwareUpdaterAsync(
            firmwareFile,
            directOta.OtaDevice,
            protocolId);
    }

    private Task<FirmwareUpdaterCreationResult> GetRecoverDeviceUpdaterAsync(
        RecoverableMatchingDevice recover,
        string firmwareFile,
        FirmwareUpdateProtocolId protocolId)
    {
        return firmwareUpdaterFactory.GetFirmwareUpdaterAsync(recover.RecoverableDevice, firmwareFile, protocolId);
    }
}
