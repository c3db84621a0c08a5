/*
 * Stores caller info per async flow. Tasks started after a set see the value, but a set inside a
 * task does not flow back to its caller.
 */
using System.Threading;

namespace Updater.Common;

public static class InvokeContext
{
    private static readonly AsyncLocal<CallerInfo?> _current = new();

    public static CallerInfo? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }
}
