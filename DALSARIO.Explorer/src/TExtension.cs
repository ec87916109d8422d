using System.Windows.Data;
using System.Windows.Markup;
using Dalsario.Design;

namespace DALSARIO.Explorer;

/// <summary>
/// Ein Text aus <see cref="DalsarioTexts"/> im XAML. Reagiert auf einen
/// Sprachwechsel - ein fest zugewiesener Text täte das nicht.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    /// <summary>
    /// The path "[Key]" binds to the shared texts indexer. Returning the binding instead of a
    /// string lets the text follow language changes.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]") { Source = DalsarioTexts.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider)!;
}
