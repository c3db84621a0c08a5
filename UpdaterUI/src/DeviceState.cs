/*
 * Defines nine device states; Unknown comes first, so it is the default zero value.
 */
using System.Windows;
using System.Windows.Controls;

namespace UpdaterUI
{
    public enum DeviceState
    {
        Unknown,
        Upgraded,
        InUpgrade,
        UpgradeFailed,
        UpgradeCompleted,
        HidToDfu,
        DfuToHid,
        InitUpdate,
        InAbortedUpgrade
    }
}
