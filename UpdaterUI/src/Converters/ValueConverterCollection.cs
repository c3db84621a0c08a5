/*
 * Holds the converters that a ChainConverter applies in order.
 */
namespace UpdaterUI.Converters {
    using System.Collections.ObjectModel;
    using System.Windows.Data;

    public sealed class ValueConverterCollection : Collection<IValueConverter> { }
}
