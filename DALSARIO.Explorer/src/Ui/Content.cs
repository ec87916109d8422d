using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dalsario.Design;

namespace Dalsario.Ui;

/// <summary>
/// <c>ui:Content.Translate="True"</c>: ein Text als Inhalt eines Steuerelements ist ein Schlüssel,
/// dessen Text aus <see cref="DalsarioTexts"/> gezeigt wird und dem Sprachwechsel folgt.
/// </summary>
public static class Content
{
    public static readonly DependencyProperty TranslateProperty = DependencyProperty.RegisterAttached(
        "Translate", typeof(bool), typeof(Content), new PropertyMetadata(false, OnTranslateChanged));

    public static bool GetTranslate(DependencyObject element) => (bool)element.GetValue(TranslateProperty);

    public static void SetTranslate(DependencyObject element, bool value) => element.SetValue(TranslateProperty, value);

    private static void OnTranslateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && d is ContentControl { Content: string key } control)
        {
            control.SetBinding(ContentControl.ContentProperty,
                new Binding($"[{key}]") { Source = DalsarioTexts.Instance, Mode = BindingMode.OneWay });
        }
    }
}
