/*
 * Icon, button and result choices for a custom message box. Buttons are flags, so Default and
 * Alternative can combine.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using ELLEVIOUtils;
using System.Media;

namespace UpdaterUI.Resources.CustomControls;
public enum CustomMessageBoxIcon
{
    None,
    Information,
    Warning,
    Error
}

[Flags]
public enum CustomMessageBoxButtons
{
    None = 0,
    Default = 1 << 0,
    Alternative = 1 << 1
}

public enum CustomMessageBoxResult
{
    None,
    Default,
    Alternative
}
