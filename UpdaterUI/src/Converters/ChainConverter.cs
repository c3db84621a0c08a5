/*
 * Runs a value through an ordered list of converters declared as XAML content, feeding each result
 * into the next. Convert goes first to last and ConvertBack goes last to first; an empty list
 * returns the value unchanged.
 */
namespace UpdaterUI.Converters {
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    [ContentProperty(nameof(Converters))]
    [ContentWrapper(typeof(ValueConverterCollection))]
    public class ChainConverter : IValueConverter {
        public ValueConverterCollection Converters { get; } = new ValueConverterCollection();

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) {
            // Each step's target type comes from that converter's ValueConversion attribute when
            // it has one, otherwise from the binding's target type; for example, an
            // IntToBoolConverter step receives typeof(bool). Every converter gets the same
            // parameter and culture.
            return this.Converters.Aggregate(value, (current, converter) => converter.Convert(current,
                ((ValueConversionAttribute)converter.GetType().GetCustomAttributes(typeof(ValueConversionAttribute), false).FirstOrDefault())?.TargetType ?? targetType, parameter, culture));
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) {
            // Running the chain backwards uses each converter's declared SourceType, with the same
            // fallback to the binding's type.
            return this.Converters.Reverse().Aggregate(value, (current, converter) => converter.ConvertBack(current,
                ((ValueConversionAttribute)converter.GetType().GetCustomAttributes(typeof(ValueConversionAttribute), false).FirstOrDefault())?.SourceType ?? targetType, parameter, culture));
        }
    }
}
