/*
 * Lets a double-click on the attached control switch its window between maximized and normal size.
 * The window is looked up once, when the behavior attaches.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdaterUI.Behaviors;

/// <summary>
/// Allows window to swap between maximized and restore sizes with double left mouse-click
/// </summary>
public class MaximizeRestoreBehavior : Behavior<Control>
{
    private Window? window;

    protected override void OnAttached()
    {
        base.OnAttached();

        window = Window.GetWindow(AssociatedObject);
        AssociatedObject.PreviewMouseDoubleClick += MouseDoubleClick;
    }

    private void MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ELLEVIOUtils.WindowHelper.ToggleMaximizeRestore(window!);
        // Marking the tunneling preview event as handled keeps the double-click from being handled
        // again further down the element tree.
        e.Handled = true;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseDoubleClick -= MouseDoubleClick;
        base.OnDetaching();
    }
}
