using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdaterUI.Behaviors;

/// <summary>
/// Allows any TextBlock to copy its text to the clipboard with mouse-click
/// </summary>
public class CopyTextBehavior : Behavior<TextBlock>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    /// <summary>
    /// Copies on release of the left button, so each click replaces the clipboard with the current
    /// text.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Clipboard.SetText(AssociatedObject.Text);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.MouseLeftButtonUp -= OnMouseLeftButtonUp;
        base.OnDetaching();
    }
}
