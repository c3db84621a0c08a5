/*
 * Each time the main window becomes maximized, its OffscreenThickness is recomputed through
 * WindowHelper. Other state changes leave the last value in place.
 */
using System;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using UpdaterUI;
using ELLEVIOUtils;


namespace UpdaterUI.Behaviors;

/// <summary>
/// Applies the offscreen offset thickness to the window when it is maximized
/// </summary>
public class WindowMaximizedOffsetBehavior : Behavior<MainWindow>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        // StateChanged is raised after the change, so the handler reads the new WindowState.
        AssociatedObject.StateChanged += OnWindowStateChanged;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (AssociatedObject.WindowState == System.Windows.WindowState.Maximized)
        {
            AssociatedObject.OffscreenThickness = WindowHelper.GetWindowOffscreenThickness(AssociatedObject);
        }
    }

    protected override void OnDetaching()
    {
        AssociatedObject.StateChanged -= OnWindowStateChanged;
        base.OnDetaching();
    }
}
