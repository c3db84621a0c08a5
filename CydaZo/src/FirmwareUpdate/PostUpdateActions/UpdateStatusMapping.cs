/*
 * Final post-update action that always returns an exit code derived from the target device's
 * post-update requirements, which also makes it the end of any collection it is in.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.ModelBase;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

internal class UpdateStatusMapping : IPostUpdateAction
{
    private readonly MatchingDevice matchingDevice;
    private readonly bool transferOnly;

    public UpdateStatusMapping(MatchingDevice matchingDevice, bool transferOnly)
    {
        this.matchingDevice = matchingDevice;
        this.transferOnly = transferOnly;
    }

    public string Name => "Map firmware update status";

    public Task<bool> ShouldBeAppliedAfterUpdate() => Task.FromResult(true);

    public Task<Option<ExitCode>> Run(FirmwareUpdateResult result)
    {
        return Task.FromResult(Option.Some(GetExitCode(result)));
    }

    private ExitCode GetExitCode(FirmwareUpdateResult result)
    {
        // The cradle requirement is checked first and wins over a power-cycle requirement. In
        // transfer-only mode the cradle check is skipped, so an OTA device needing both then
        // yields SuccessButPowerCycleRequired.
        if (matchingDevice.TargetDevice is IOtaDevice otaDevice && otaDevice.MustBeDockedInCradleAfterFwUpdate &&
            !transferOnly)
        {
            return ExitCode.SuccessButEarbudsMustBePlacedInCradle;
        }

        if (matchingDevice.TargetDevice.MustBePowerCycledAfterFirmwareUpdate)
        {
            return ExitCode.SuccessButPowerCycleRequired;
        }

        return ExitCode.Success;
    }
}
