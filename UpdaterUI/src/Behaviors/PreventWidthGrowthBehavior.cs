using Microsoft.Xaml.Behaviors;
using ELLEVIOUtils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UpdaterUI.Behaviors;

/// <summary>
/// Keeps the element from growing wider while its button is hovered by scaling it back to its previous width
/// </summary>
public class PreventWidthGrowthBehavior : Behavior<FrameworkElement>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Scales the element back to its earlier width while its button is hovered, e.g. 80 to 100
    /// gives ScaleX 0.8. A zero previous width is skipped to avoid scaling to nothing.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool isMouseOver = false;
        if (AssociatedObject is Button)
        {
            isMouseOver = AssociatedObject.IsMouseOver;
        }
        else
        {
            // A non-button element takes its hover state from the nearest enclosing Button, and
            // counts as not hovered when there is none.
            isMouseOver = AssociatedObject.FindAncestor<Button>()?.IsMouseOver ?? false;
        }
        // Check if the size has increased
        if (isMouseOver && e.PreviousSize.Width > 0 && e.PreviousSize.Width < e.NewSize.Width)
        {
            var scaleTransform = new ScaleTransform()
            {
                ScaleX = e.PreviousSize.Width / e.NewSize.Width,
            };
            AssociatedObject.LayoutTransform = scaleTransform;
        }
        else
        {
            // Any other size change, or one while not hovered, clears the scale so the element
            // lays out at its natural width.
            AssociatedObject.LayoutTransform = null;
        }
    }

    protected override void OnDetaching()
    {
        AssociatedObject.SizeChanged -= OnSizeChanged;
        base.OnDetaching();
    }
}
