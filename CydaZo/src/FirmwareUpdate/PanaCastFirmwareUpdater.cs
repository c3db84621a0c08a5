/*
 * Runs a PanaCast firmware update for one device synchronously and turns every outcome into an
 * ExitCode. It builds a reboot checker and a PanaCastFwUpdater from the injected API factory and
 * progress monitor. It then updates the device named by its serial number with the configured
 * firmware file. Each known exception type maps to its own code, and any other exception becomes
 * UnknownError.
 */
using System;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.PanaCast;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using GNAudio.DeviceApis.PanaCast;
using Microsoft.Extensions.Logging;
using PanaCastAPI;

namespace CydaZo.FirmwareUpdate;

public class PanaCastFirmwareUpdater : IPanaCastFirmwareUpdater
{
    private readonly ILogger logger;
    private readonly IPanaCastApiFactory panaCastApiFactory;
    private readonly FwuConfiguration configuration;
    private readonly IProgressMonitor progressMonitor;

    public PanaCastFirmwareUpdater(ILogger logger, IPanaCastApiFactory panaCastApiFactory,
        FwuConfiguration configuration, IProgressMonitor progressMonitor)
    {
        this.logger = logger;
        this.panaCastApiFactory = panaCastApiFactory;
        this.configuration = configuration;
        this.progressMonitor = progressMonitor;
    }

    public ExitCode PerformUpgrade(PanaCastDevice device)
    {
        try
        {
            // The two time spans go to the reboot checker the updater uses; a
            // RebootTimeoutException coming out of the update maps to ReturnToNormalModeTimeout
            // below.
            var rebootChecker =
                new PanaCastRebootChecker(panaCastApiFactory, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60));
            // The using declaration disposes the updater when the try block exits, whether the
            // update returned or threw.
            using var deviceFwUpdater =
                new PanaCastFwUpdater(logger, panaCastApiFactory, rebootChecker, progressMonitor);
            deviceFwUpdater.UpdateFirmware(device.SerialNumber, configuration.FirmwareFile);
            logger.LogDebug("Update successful.");
            return ExitCode.Success;
        }
        catch (ImageFileNotFoundManagedException e)
        {
            logger.LogDebug("Failed to start update. " + e.Message);
            return ExitCode.CannotOpenFirmwareFile;
        }
        catch (InvalidImageFileManagedException e)
        {
            logger.LogDebug("Failed to start update. " + e.Message);
            return ExitCode.InvalidFirmwareFile;
        }
        catch (DeviceBusyManagedException e)
        {
            logger.LogDebug("Failed to start update. " + e.Message);
            return ExitCode.FailedToStartFwUpdate;
        }
        catch (DeviceBusyException e)
        {
            logger.LogDebug("The device is currently busy in a call or streaming. Firmware update aborted. " + e.Message);
            return ExitCode.DeviceBusy;
        }
        catch (DeviceNotFoundManagedException e)
        {
            logger.LogDebug("Failed to start update. " + e.Message);
            return ExitCode.NoMatchingDeviceAttached;
        }
        catch (System.Runtime.InteropServices.SEHException e)
        {
            // Native faults surfacing as SEHException are reported as a failed update rather than
            // as UnknownError.
            logger.LogDebug("Update failed. " + e.Message);
            return ExitCode.FirmwareUpdateFailed;
        }
        catch (RebootTimeoutException e)
        {
            logger.LogDebug("Return to normal mode failed. " + e.Message);
            return ExitCode.ReturnToNormalModeTimeout;
        }
        catch (Exception e)
        {
            // This is the last catch, so only exceptions not matched above land here; it alone
            // logs at error level with the exception attached.
            logger.LogError(e, "Update failed. " + e.Message);
            return ExitCode.UnknownError;
        }
    }
}
