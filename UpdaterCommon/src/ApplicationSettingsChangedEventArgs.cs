/*
 * Carries one settings change: the property, its old value and its new value. It is built either
 * in the coerce step, where BeforePropertyChanged handlers may call Cancel, or copied from WPF
 * change data for PropertyChanged. Cancellation is one-way; nothing resets it.
 */
using System.Windows;

namespace Updater.Common
{
    public class ApplicationSettingsChangedEventArgs
    {
        private bool _cancelled = false;

        public DependencyProperty Property { get; }
        public object? OldValue { get; }
        public object? NewValue { get; }

        public bool Cancelled => _cancelled;
        public void Cancel() => _cancelled = true;

        public ApplicationSettingsChangedEventArgs(DependencyProperty property, object? oldValue, object? newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public ApplicationSettingsChangedEventArgs(DependencyPropertyChangedEventArgs dpcea)
        {
            Property = dpcea.Property;
            OldValue = dpcea.OldValue;
            NewValue = dpcea.NewValue;
        }
    }
}
