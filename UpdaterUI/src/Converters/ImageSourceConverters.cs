/*
 * Defines a collection type for ImageSourceContainer items and two converters used in bindings.
 * IntToBoolConverter compares an integer with the number in the binding parameter, and
 * NullToImageSourceConverter substitutes a default image for a null value. Both derive from
 * DependencyObject, which their dependency properties require.
 */
namespace UpdaterUI.Converters {
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Markup;
    using UpdaterUI.Resources.CustomControls;

    public sealed class ImageSourceContainerCollection : Collection<ImageSourceContainer> { }

    [ValueConversion(typeof(int), typeof(bool))]
    public class IntToBoolConverter : DependencyObject, IValueConverter {
        /// <summary>
        /// Registered without metadata, so FallbackValue defaults to 0.
        /// </summary>
        public static readonly DependencyProperty FallbackValueProperty =
            DependencyProperty.Register("FallbackValue", typeof(int), typeof(IntToBoolConverter));

        public int FallbackValue {
            get => (int)this.GetValue(FallbackValueProperty);
            set => this.SetValue(FallbackValueProperty, value);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if(parameter == null) {
                throw new ArgumentNullException(nameof(parameter));
            }

            if(value is int count) {
                // The parameter is parsed with int.Parse on its string form, so a non-numeric
                // parameter throws; for example, value 2 with parameter "2" gives true, and with
                // "3" gives false.
                return count == int.Parse(parameter.ToString()!);
            }

            throw new ArgumentException(nameof(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if(parameter == null) {
                throw new ArgumentNullException(nameof(parameter));
            }

            if(value is bool isDone) {
                // A true value returns the parameter object itself, unparsed, so a string
                // parameter "2" comes back as a string; false returns FallbackValue.
                return isDone ? parameter : this.FallbackValue;
            }

            throw new ArgumentException(nameof(value));
        }
    }

    [ContentProperty(nameof(DefaultImage))]
    [ValueConversion(typeof(ImageSource), typeof(ImageSource))]
    public class NullToImageSourceConverter : DependencyObject, IValueConverter {
        public ImageSource DefaultImage {
            get => (ImageSource)this.GetValue(DefaultImageProperty);
            set => this.SetValue(DefaultImageProperty, value);
        }

        public static readonly DependencyProperty DefaultImageProperty =
            DependencyProperty.Register("DefaultImage", typeof(ImageSource), typeof(NullToImageSourceConverter));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Any non-null value passes through unchanged; only null is replaced by DefaultImage,
            // which the ContentProperty attribute lets XAML set as element content.
            return value ?? this.DefaultImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
