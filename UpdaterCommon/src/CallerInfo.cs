namespace Updater.Common;

/// <summary>
/// Describes who started the current operation, so code running further down can change its
/// behavior, such as staying silent.
/// </summary>
public class CallerInfo
{
    public string? Name { get; set; } // e.g. "ReconfigureDeviceConfiguration"

    public ExecutionMode RequestedModes { get; set; } // e.g. for preventing infinite loop
    public object? Data { get; set; } // Optional for extra info
}
