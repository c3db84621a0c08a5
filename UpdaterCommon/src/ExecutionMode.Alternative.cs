/*
 * Bit-flag execution modes: None is 0 and Silent is 1, combinable bitwise.
 */
using System;

namespace Updater.Common
{
    [Flags]
    public enum ExecutionMode
    {
        None = 0x00,
        Silent = 0x01
    }
}
