/*
 * Builds the post-update action list for one target device. It creates four actions in a fixed
 * order, asks each whether it applies, and keeps those that answer true in that same order inside
 * a PostUpdateActionCollection. Because the collection stops at the first returned code, this
 * order decides which action sets the final exit code.
 */
using System.Threading.Tasks;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Devices;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using CydaZo.Helpers;
using Microsoft.Extensions.Logging;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

internal class PostUpdateActionFactory : IPostUpdateActionFactory
{
    private readonly ILogger logger;
    private readonly ICsrSerialNumberModifier serialNumberModifier;
    private readonly IDeviceAwaiter deviceAwaiter;
    private readonly IProgressMonitor progressMonitor;
    private readonly FwuConfiguration fwuConfiguration;

    public PostUpdateActionFactory(
        ILogger logger,
        ICsrSerialNumberModifier serialNumberModifier,
        IDeviceAwaiter deviceAwaiter,
        IProgressMonitor progressMonitor,
        FwuConfiguration fwuConfiguration)
    {
        this.logger = logger;
        this.serialNumberModifier = serialNumberModifier;
        this.deviceAwaiter = deviceAwaiter;
        this.progressMonitor = progressMonitor;
        this.fwuConfiguration = fwuConfiguration;
    }

    public async Task<PostUpdateActionCollection> GetPostUpdateActions(MatchingDevice targetDevice)
    {
        // MapUpdateErrorAction comes first so an error result is answered before any success
        // handling. UpdateStatusMapping comes last because it always returns a code and would stop
        // anything placed after it.
        var allActions = new IPostUpdateAction[]
        {
            new MapUpdateErrorAction(),
            GetSerialNumberUpdateAction(targetDevice),
            GetWaitForNormalModeAction(targetDevice),
            new UpdateStatusMapping(targetDevice, fwuConfiguration.TransferOnly),
        };

        var relevantActions = new System.Collections.Generic.List<IPostUpdateAction>();
        foreach (var action in allActions)
        {
            // Each check is awaited in turn. The serial number and normal-mode actions also record
            // the device serial number during this check, so it has to happen before the
            // collection's Run.
            if (await action.ShouldBeAppliedAfterUpdate())
            {
                relevantActions.Add(action);
            }
        }

        return new PostUpdateActionCollection(relevantActions);
    }

    private IPostUpdateAction GetSerialNumberUpdateAction(MatchingDevice targetDevice)
    {
        return new UpdateCsrSerialNumber(logger, serialNumberModifier, fwuConfiguration, targetDevice);
    }

    private IPostUpdateAction GetWaitForNormalModeAction(MatchingDevice targetDevice)
    {
        return new WaitForDeviceInNormalMode(logger, fwuConfiguration, deviceAwaiter, progressMonitor, targetDevice);
    }
}
