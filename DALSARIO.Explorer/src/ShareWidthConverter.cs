using System.Globalization;
using System.Windows.Data;

namespace DALSARIO.Explorer;

/// <summary>Die Breite eines Balkenstücks: sein Anteil (erster Wert) mal die Breite des Balkens (zweiter Wert).</summary>
public sealed class ShareWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values is [double share, double width] ? share * width : 0.0;

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
