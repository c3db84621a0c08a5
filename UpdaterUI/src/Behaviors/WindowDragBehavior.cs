/*
 * Makes the attached element a drag handle for its window. A left press arms a flag, and the first
 * mouse move with the button still down starts DragMove. A maximized window is first restored and
 * placed so that the pointer stays over the element.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdaterUI.Behaviors;

/// <summary>
/// Allows a window to drag itself by clicking this element
/// </summary>
public class WindowDragBehavior : Behavior<FrameworkElement>
{
    private Window? window;
    /// <summary>
    /// Set only by a press on this element, so a move that began elsewhere never starts a drag.
    /// </summary>
    private bool itemClicked = false;

    protected override void OnAttached()
    {
        base.OnAttached();

        window = Window.GetWindow(AssociatedObject);
        AssociatedObject.MouseLeftButtonDown += MouseLeftButtonDown;
        AssociatedObject.MouseLeftButtonUp += MouseLeftButtonUp;
        AssociatedObject.MouseMove += MouseMove;
    }

    private void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        itemClicked = true;
        e.Handled = true;
    }

    private void MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        itemClicked = false;
        e.Handled = true;
    }

    private void MouseMove(object sender, MouseEventArgs e)
    {
        if (itemClicked && e.LeftButton == MouseButtonState.Pressed)
        {
            if (window!.WindowState == WindowState.Maximized)
            {
                // Calculate the relative X and Y positions of the mouse on the screen
                var position = window.PointToScreen(e.MouseDevice.GetPosition(window));
                // Keeps the restored window on screen around the cursor. With a restored width of
                // 800 and a cursor at X 1000 on a 1920-wide window, the window centers on the
                // cursor: Left = 1000 - 400 = 600.
                if (position.X <= window.RestoreBounds.Width / 2)
                {
                    window.Left = 0;
                }
                else if (position.X >= window.ActualWidth - (window.RestoreBounds.Width / 2))
                {
                    // At cursor X 1800, Left = 1800 - (800 - 120) = 1120, so the window's right
                    // edge lands at 1920.
                    window.Left = position.X - (window.RestoreBounds.Width - (window.ActualWidth - position.X));
                }
                else
                {
                    window.Left = position.X - (window.RestoreBounds.Width / 2);
                }

                window.Top = position.Y - (((FrameworkElement)sender).ActualHeight / 2);
                window.WindowState = WindowState.Normal;
            }
            window!.DragMove();
            // Cleared after DragMove returns, so the next drag needs a fresh press.
            itemClicked = false;
        }
    }

    protected override void OnDetaching()
    {
        AssociatedObject.MouseLeftButtonDown -= MouseLeftButtonDown;
        AssociatedObject.MouseLeftButtonUp -= MouseLeftButtonUp;
        AssociatedObject.MouseMove -= MouseMove;
        base.OnDetaching();
    }
}
