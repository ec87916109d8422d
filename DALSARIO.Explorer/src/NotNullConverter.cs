/*
 * A one-way WPF converter that maps a bound value to true when it is present, otherwise false.
 */
using System.Globalization;
using System.Windows.Data;

namespace DALSARIO.Explorer;

/// <summary>True, wenn der Wert nicht null ist.</summary>
public sealed class NotNullConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;

    /// <summary>
    /// Only one-way bindings can use it.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
