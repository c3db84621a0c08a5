/*
 * Post-update action that waits for a GNP device to come back in normal mode with the serial
 * number it had before. ShouldBeAppliedAfterUpdate skips it for transfer-only runs, devices that
 * must be docked, recoverable devices and the IsCphAdvance product check; otherwise it records the
 * serial number that Run later matches against. Run pauses five seconds, then asks IDeviceAwaiter
 * for a matching device within 100 seconds, and returns a code only on timeout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb;
using GNAudio.DeviceApis.ModelBase;
using Microsoft.Extensions.Logging;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

internal class WaitForDeviceInNormalMode : IPostUpdateAction
{
    private readonly ILogger logger;
    private readonly FwuConfiguration fwuConfiguration;
    private readonly IDeviceAwaiter deviceAwaiter;
    private readonly IProgressMonitor progressMonitor;
    private readonly MatchingDevice targetDevice;
    private SerialNumber trackedDeviceSerialNumber;

    public WaitForDeviceInNormalMode(
        ILogger logger,
        FwuConfiguration fwuConfiguration,
        IDeviceAwaiter deviceAwaiter,
        IProgressMonitor progressMonitor,
        MatchingDevice targetDevice)
    {
        this.logger = logger;
        this.fwuConfiguration = fwuConfiguration;
        this.deviceAwaiter = deviceAwaiter;
        this.progressMonitor = progressMonitor;
        this.targetDevice = targetDevice;
    }

    public string Name => "Wait for return to normal mode";

    public Task<bool> ShouldBeAppliedAfterUpdate()
    {
        if (fwuConfiguration.TransferOnly || MustBeDockedInCradleAfterFwUpdate ||
            targetDevice is RecoverableMatchingDevice || IsCphAdvance)
        {
            // skip when transfer only, when devices must be placed in a cradle, or when device is in recovery mode.
            return Task.FromResult(false);
        }

        try
        {
            // Reading the serial number can throw; the catch below then skips the action instead
            // of failing the building of the action list.
            trackedDeviceSerialNumber = targetDevice.SerialNumber;
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Could not read device serial number");
            return Task.FromResult(false);
        }
    }

    private bool MustBeDockedInCradleAfterFwUpdate
    {
        get
        {
            return targetDevice.TargetDevice is IOtaDevice otaDevice && otaDevice.MustBeDockedInCradleAfterFwUpdate;
        }
    }


    /// <summary>
    /// True when either the DFU product id list or the product id list from the configuration
    /// contains 4192.
    /// </summary>
    private bool IsCphAdvance => fwuConfiguration.DfuProductIds.Contains(4192) ||
                                 fwuConfiguration.ProductIds.Contains(4192);

    public async Task<Option<ExitCode>> Run(FirmwareUpdateResult result)
    {
        var device = targetDevice.TargetDevice;
        // Returning None leaves the exit code to later actions instead of failing the update.
        if (device is not IGnpDevice gnpDevice)
        {
            logger.LogWarning("Device does not support the GN protocol. The post update action should not be applied.");
            return Option.None<ExitCode>();
        }

        // Always pauses a fixed five seconds before the search starts.
        await WaitForDeviceToDisconnect();
        logger.LogDebug($"Waiting for device (SN: {trackedDeviceSerialNumber}) to return to normal mode...");
        try
        {
            await deviceAwaiter.WaitForDeviceInNormalModeAsync(
                async d =>
                {
                    // Each candidate d is read at the target's primary GNP address and is accepted
                    // only if its serial number equals the one recorded before the update.
                    var expectedSerialNumber = trackedDeviceSerialNumber;
                    var serialNumber = await d.GetSerialNumberAsync(gnpDevice.PrimaryGnpAddress);
                    return expectedSerialNumber == serialNumber;
                }, TimeSpan.FromSeconds(100));
        }
        catch (TimeoutException)
        {
            // On timeout the progress monitor is set to 100 with state Failed, and
            // ReturnToNormalModeTimeout then stops the collection.
            progressMonitor.ProgressChanged(100, ProgressState.Failed);
            logger.LogDebug("Return to normal mode timeout");
            return Option.Some(ExitCode.ReturnToNormalModeTimeout);
        }

        // On success None is returned, so the following UpdateStatusMapping decides the final
        // code.
        return Option.None<ExitCode>();
    }

    private async Task WaitForDeviceToDisconnect()
    {
        // A plain five-second delay; no device state is queried.
        await Task.Delay(TimeSpan.FromSeconds(5));
    }
}
