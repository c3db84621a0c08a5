// Stand-in for Behavior<T> of Microsoft.Xaml.Behaviors.Wpf (not served here), over the same class
// of System.Windows.Interactivity, which MvvmLightLibs brings.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior<T> : System.Windows.Interactivity.Behavior<T> where T : DependencyObject
    {
    }
}
