/*
 * Replaces the Checked and Unchecked storyboards of a CheckBox template's CheckStates visual-state
 * group with animations built in code, so the bullet slides and changes colour while a container
 * widens or shrinks. Work starts on the CheckBox's Loaded event: the handler finds the state group
 * on the first visual child and asks two builder methods for storyboards. Both builders look up
 * the same two named template parts and share AnimationDurationMillis, so the three animations in
 * each storyboard start together and finish together.
 */
namespace UpdaterUI.Behaviors {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using Microsoft.Xaml.Behaviors;
    using ELLEVIOUtils;

    public class AnimatedCheckBoxBehavior : Behavior<CheckBox> {
        /// <summary>
        /// Length in milliseconds of every animation in both storyboards; it is read only when the
        /// storyboards are built, so a change after Loaded takes effect at the next Loaded.
        /// </summary>
        public int AnimationDurationMillis {
            get => (int)this.GetValue(AnimationDurationMillisProperty);
            set => this.SetValue(AnimationDurationMillisProperty, value);
        }

        /// <summary>
        /// Defaults to 1000, so with no setting each transition lasts one second.
        /// </summary>
        public static readonly DependencyProperty AnimationDurationMillisProperty =
            DependencyProperty.Register("AnimationDurationMillis", typeof(int), typeof(AnimatedCheckBoxBehavior), new PropertyMetadata(1000));

        protected override void OnAttached() {
            base.OnAttached();
            // The template's children are looked up in the Loaded handler, not here, because they
            // may not exist yet when the behavior attaches.
            this.AssociatedObject.Loaded += this.LoadedHandler;
        }

        private void LoadedHandler(object sender, RoutedEventArgs e) {
            // The first visual child of the CheckBox is treated as the template root and its
            // visual state groups are read from it; a missing group or state leaves that state's
            // storyboard as it was.
            FrameworkElement? bulletDecorator = VisualTreeHelper.GetChild(this.AssociatedObject, 0) as FrameworkElement;
            VisualStateGroup? activeStateGroup = ((IEnumerable<VisualStateGroup>?)VisualStateManager.GetVisualStateGroups(bulletDecorator))?.FirstOrDefault(g => g.Name == "CheckStates");
            VisualState? checkedState = ((IEnumerable<VisualState>?)activeStateGroup?.States)?.FirstOrDefault(s => s.Name == "Checked");
            VisualState? uncheckedState = ((IEnumerable<VisualState>?)activeStateGroup?.States)?.FirstOrDefault(s => s.Name == "Unchecked");
            // Each Loaded assigns freshly built storyboards; a null result from a builder clears
            // that state's storyboard.
            if(checkedState != null) {
                checkedState.Storyboard = this.GetCheckedStoryboard(bulletDecorator!);
            }
            if(uncheckedState != null) {
                uncheckedState.Storyboard = this.GetUncheckedStoryboard(bulletDecorator!);
            }
        }

        private Storyboard? GetCheckedStoryboard(FrameworkElement bulletDecorator) {
            Storyboard storyboard = new();

            ColorAnimation colorTransition = new();
            DoubleAnimation leftTransition = new();
            DoubleAnimation widthTransition = new();

            // If either named part is not found, the method returns null rather than a partial
            // storyboard.
            Canvas? container = bulletDecorator.FindChildByName<Canvas>("ActiveBorderBounds");
            Ellipse? bullet = bulletDecorator.FindChildByName<Ellipse>("Bullet");

            if(container == null || bullet == null) {
                return null;
            }

            // Only To is set, so the bullet's fill colour animates from its current value to the
            // active foreground resource.
            colorTransition.To = ((SolidColorBrush)this.AssociatedObject.FindResource("CustomCheckBoxActiveForeground"))?.Color;
            colorTransition.BeginTime = TimeSpan.Zero;
            colorTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(colorTransition, bullet);
            Storyboard.SetTargetProperty(colorTransition, new PropertyPath("(Fill).(SolidColorBrush.Color)"));

            // With the default 1000 ms, the bullet moves from Canvas.Left 0 to 16 while the
            // container widens from 0 to 38 over the same second.
            leftTransition.From = 0;
            leftTransition.To = 16;
            leftTransition.BeginTime = TimeSpan.Zero;
            leftTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(leftTransition, bullet);
            Storyboard.SetTargetProperty(leftTransition, new PropertyPath("(Canvas.Left)"));

            widthTransition.From = 0;
            widthTransition.To = 38;
            widthTransition.BeginTime = TimeSpan.Zero;
            widthTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(widthTransition, container);
            Storyboard.SetTargetProperty(widthTransition, new PropertyPath(FrameworkElement.WidthProperty));

            storyboard.Children.Add(colorTransition);
            storyboard.Children.Add(leftTransition);
            storyboard.Children.Add(widthTransition);

            return storyboard;
        }

        private Storyboard? GetUncheckedStoryboard(FrameworkElement bulletDecorator) {
            Storyboard storyboard = new();

            ColorAnimation colorTransition = new();
            DoubleAnimation leftTransition = new();
            DoubleAnimation widthTransition = new();

            Canvas? container = bulletDecorator.FindChildByName<Canvas>("ActiveBorderBounds");
            Ellipse? bullet = bulletDecorator.FindChildByName<Ellipse>("Bullet");

            if(container == null || bullet == null) {
                return null;
            }

            // Only From is set, so the colour runs from the active foreground back to the fill's
            // base value, reversing the checked colour change.
            colorTransition.From = ((SolidColorBrush)this.AssociatedObject.FindResource("CustomCheckBoxActiveForeground"))?.Color;
            colorTransition.BeginTime = TimeSpan.Zero;
            colorTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(colorTransition, bullet);
            Storyboard.SetTargetProperty(colorTransition, new PropertyPath("(Fill).(SolidColorBrush.Color)"));

            // Mirrors the checked storyboard: left goes from 16 to 0 and width from 38 to 0,
            // undoing the checked geometry.
            leftTransition.From = 16;
            leftTransition.To = 0;
            leftTransition.BeginTime = TimeSpan.Zero;
            leftTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(leftTransition, bullet);
            Storyboard.SetTargetProperty(leftTransition, new PropertyPath("(Canvas.Left)"));

            widthTransition.From = 38;
            widthTransition.To = 0;
            widthTransition.BeginTime = TimeSpan.Zero;
            widthTransition.Duration = TimeSpan.FromMilliseconds(this.AnimationDurationMillis);
            Storyboard.SetTarget(widthTransition, container);
            Storyboard.SetTargetProperty(widthTransition, new PropertyPath(FrameworkElement.WidthProperty));

            storyboard.Children.Add(colorTransition);
            storyboard.Children.Add(leftTransition);
            storyboard.Children.Add(widthTransition);

            return storyboard;
        }

        protected override void OnDetaching() {
            // Removes the handler added in OnAttached, so a detached behavior no longer rewrites
            // the states on later loads.
            this.AssociatedObject.Loaded -= this.LoadedHandler;
            base.OnDetaching();
        }
    }
}
