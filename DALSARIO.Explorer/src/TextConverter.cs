using System.Globalization;
using System.Windows.Data;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>Der Text zum Schlüssel aus <see cref="Prefix"/> und dem Wert, etwa „Umzug.Art.“ + Photo.</summary>
public sealed class TextConverter : IValueConverter
{
    public string Prefix { get; set; } = "";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        DalsarioTexts.Instance[Prefix + value];

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
