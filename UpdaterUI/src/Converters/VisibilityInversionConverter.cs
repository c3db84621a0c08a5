/*
 * Inverts a Visibility value for bindings and throws ArgumentException for any other value type.
 */
namespace UpdaterUI.Converters {
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(Visibility), typeof(Visibility))]
    public class VisibilityInversionConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if(value is Visibility visibility) {
                // Hidden counts as not visible, so both Hidden and Collapsed become Visible.
                return visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }

            throw new ArgumentException(nameof(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if(value is Visibility visibility) {
                // Only Collapsed becomes Visible; Visible and Hidden both become Collapsed.
                return visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            }

            throw new ArgumentException(nameof(value));
        }
    }
}
