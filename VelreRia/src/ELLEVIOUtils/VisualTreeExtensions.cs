using System.Windows;
using System.Windows.Media;

namespace ELLEVIOUtils
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Depth-first search below the element for a child of type T with the given name; null
        /// when there is none.
        /// </summary>
        public static T FindChildByName<T>(this DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Name == name)
                    return element;
                T found = child.FindChildByName<T>(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The nearest visual ancestor of type T; null when there is none.
        /// </summary>
        public static T FindAncestor<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
