/*
 * Post-update action that turns a failed update result into an exit code and lets any other result
 * pass on to later actions.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.ModelBase;
using Microsoft.Extensions.Logging;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

internal class MapUpdateErrorAction : IPostUpdateAction
{
    public string Name => "Handle Firmware Update Errors";

    public Task<bool> ShouldBeAppliedAfterUpdate() => Task.FromResult(true);
    
    public Task<Option<ExitCode>> Run(FirmwareUpdateResult result)
    {
        // Only FirmwareUpdateError results produce a code; any other result yields None, so the
        // collection moves on to the next action.
        if (result is FirmwareUpdateError error)
        {
            return Task.FromResult(Option.Some(MapErrorStatusToExitCode(error.Status)));
        }

        return Task.FromResult(Option.None<ExitCode>());
    }
    
    private ExitCode MapErrorStatusToExitCode(FirmwareUpdateProgressStatus status)
    {
        switch (status)
        {
            case FirmwareUpdateProgressStatus.HeadsetNotDocked:
                return ExitCode.HeadsetNotDocked;
            case FirmwareUpdateProgressStatus.VerificationPreconditionsNotValidated:
                return ExitCode.PreconditionsNotSatisfied;
            case FirmwareUpdateProgressStatus.DeviceDidNotReturnToNormalModeAfterUpdate:
                return ExitCode.ReturnToNormalModeTimeout;
            case FirmwareUpdateProgressStatus.UsbMassStorageDeviceNotDetected:
                return ExitCode.FailedToDetectUsbMassStorageDevice;
        }

        // Any error status other than the four listed cases falls through to the generic
        // FirmwareUpdateFailed code.
        return ExitCode.FirmwareUpdateFailed;
    }
}
