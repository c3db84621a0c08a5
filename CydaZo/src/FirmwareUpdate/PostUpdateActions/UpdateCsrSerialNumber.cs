/*
 * Post-update action that, for a GNP device matched over USB, appends the firmware version to the
 * device serial number through ICsrSerialNumberModifier. ShouldBeAppliedAfterUpdate both decides
 * whether the action applies and records the serial number, so it must be called before Run. Run
 * returns a code on success and on failure, so in a collection the actions after it do not run.
 */
using System;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb;
using GNAudio.DeviceApis.ModelBase;
using CydaZo.Helpers;
using Microsoft.Extensions.Logging;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

internal class UpdateCsrSerialNumber : IPostUpdateAction
{
    private readonly ILogger logger;
    private readonly ICsrSerialNumberModifier serialNumberModifier;
    private readonly FwuConfiguration fwuConfiguration;
    private readonly MatchingDevice targetDevice;
    /// <summary>
    /// Set only by ShouldBeAppliedAfterUpdate when it returns true; Run reads it, so calling Run
    /// before that check uses an unset value.
    /// </summary>
    private SerialNumber trackedDeviceSerialNumber;

    public UpdateCsrSerialNumber(
        ILogger logger,
        ICsrSerialNumberModifier serialNumberModifier,
        FwuConfiguration fwuConfiguration,
        MatchingDevice targetDevice)
    {
        this.logger = logger;
        this.serialNumberModifier = serialNumberModifier;
        this.fwuConfiguration = fwuConfiguration;
        this.targetDevice = targetDevice;
    }

    public string Name => "Update CSR device serial number";

    public Task<bool> ShouldBeAppliedAfterUpdate()
    {
        // Any one of these conditions skips the action: a configured skip, a transfer-only run, a
        // primary protocol other than Gnp, or a device not matched over USB. For example, a USB
        // device with primary protocol Gnp and both flags off is accepted.
        var cannotUpdateSerialNumber = fwuConfiguration.SkipSerialNumberUpdate
                                       || fwuConfiguration.TransferOnly
                                       || targetDevice.PrimaryFirmwareUpdateProtocolId !=
                                       FirmwareUpdateProtocolId.Gnp
                                       || !(targetDevice is UsbMatchingDevice);

        if (cannotUpdateSerialNumber)
        {
            return Task.FromResult(false);
        }

        trackedDeviceSerialNumber = targetDevice.SerialNumber;
        return Task.FromResult(true);
    }

    public async Task<Option<ExitCode>> Run(FirmwareUpdateResult result)
    {
        try
        {
            logger.LogDebug("Preparing update of serial number");
            // The serial number recorded during the applicability check is passed together with
            // the device's DFU product id.
            await serialNumberModifier.AppendFirmwareVersionToSerialNumber(trackedDeviceSerialNumber,
                targetDevice.DfuProductId);
            return Option.Some(ExitCode.SuccessButPowerCycleRequired);
        }
        catch (Exception e)
        {
            // A failure here does not fail the run; it is reported as a success with its own code,
            // SuccessButSerialNumberUpdateFailed.
            logger.LogError(e, "Serial number update failed.");
            return Option.Some(ExitCode.SuccessButSerialNumberUpdateFailed);
        }
    }
}
