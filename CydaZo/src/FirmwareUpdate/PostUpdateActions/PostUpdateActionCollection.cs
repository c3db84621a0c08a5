/*
 * Holds an ordered list of post-update actions and runs them one after another. It stops at the
 * first action that returns an exit code, and returns Success if none does.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.FirmwareUpdate;

namespace CydaZo.FirmwareUpdate.PostUpdateActions;

public class PostUpdateActionCollection : IEnumerable<IPostUpdateAction>
{
    private readonly IReadOnlyList<IPostUpdateAction> postUpdateActions;

    /// <summary>
    /// ToArray takes a snapshot of the sequence, so the actions run later are fixed at
    /// construction.
    /// </summary>
    public PostUpdateActionCollection(IEnumerable<IPostUpdateAction> postUpdateActions)
        : this(postUpdateActions.ToArray())
    {
    }

    public PostUpdateActionCollection(IReadOnlyList<IPostUpdateAction> postUpdateActions)
    {
        this.postUpdateActions = postUpdateActions;
    }

    internal async Task<ExitCode> Run(FirmwareUpdateResult result)
    {
        foreach (var action in postUpdateActions)
        {
            // Order is significant: an action later in the list runs only if every earlier one
            // returned None.
            if ((await action.Run(result)).TryGet(out var exitCode))
            {
                return exitCode;
            }
        }

        return ExitCode.Success;
    }

    public IEnumerator<IPostUpdateAction> GetEnumerator() => postUpdateActions.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
