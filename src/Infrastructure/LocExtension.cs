/*
 * Resolves a XAML value by key through a one-way binding to the shared localization service's
 * indexer, so the shown text follows whatever that indexer reports later.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Infrastructure;

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = null!;
    public string? Fallback { get; set; }

    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Without a Fallback, the key itself is registered as the fallback text.
        LocalizationService.Current.RegisterFallback(Key, Fallback ?? Key);
        return new Binding($"[{Key}]")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
    }
}
