/*
 * Fades a FrameworkElement to transparent and then hides it when it becomes disabled while
 * visible. The IsEnabledChanged subscription is made only in the Loaded handler, and only if the
 * element is enabled at that moment.
 */
namespace UpdaterUI.Behaviors {
    using System;
    using System.Windows;
    using System.Windows.Media.Animation;
    using Microsoft.Xaml.Behaviors;

    public class FadeOutOnDisabledBehavior : Behavior<FrameworkElement> {
        protected override void OnAttached() {
            base.OnAttached();
            this.AssociatedObject.Loaded += this.OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            if(!this.AssociatedObject.IsEnabled) {
                return;
            }

            this.AssociatedObject.Visibility = Visibility.Visible;
            // Removing before adding keeps repeated Loaded events from attaching the handler
            // twice.
            this.AssociatedObject.IsEnabledChanged -= this.OnEnabledChanged;
            this.AssociatedObject.IsEnabledChanged += this.OnEnabledChanged;
        }

        private void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Only a change from enabled to disabled on a visible element starts the fade;
            // becoming enabled does nothing here.
            if(!this.AssociatedObject.IsVisible || (bool)e.NewValue) {
                return;
            }

            DoubleAnimation animation = new(0, TimeSpan.FromSeconds(0.5));
            animation.Completed += (s, a) => {
                // Hidden, not Collapsed, keeps the element's layout space after the half-second
                // fade from its current opacity to 0.
                this.AssociatedObject.Visibility = Visibility.Hidden;
            };

            this.AssociatedObject.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        protected override void OnDetaching() {
            this.AssociatedObject.Loaded -= this.OnLoaded;
            this.AssociatedObject.IsEnabledChanged -= this.OnEnabledChanged;
            base.OnDetaching();
        }
    }
}
