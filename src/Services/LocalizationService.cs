using System.Globalization;
using SolleRia.Windows.Models;

namespace SolleRia.Windows.Services;

/// <summary>
/// Holds the texts of the hub's regional context. Free of WPF types so the tests can compile it;
/// LocExtension binds to the indexer.
/// </summary>
public sealed class LocalizationService : Infrastructure.ObservableObject
{
    public static LocalizationService Current { get; } = new();

    private Dictionary<string, string> _texts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _fallbacks = new(StringComparer.OrdinalIgnoreCase);

    public CultureInfo Culture { get; private set; } = CultureInfo.CurrentUICulture;

    public event EventHandler? LanguageChanged;

    /// <summary>
    /// The hub's text for the key, or the fallback when the key is missing or blank.
    /// </summary>
    public string Text(string key, string fallback)
        => _texts.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text) ? text : fallback;

    /// <summary>
    /// A key without a hub text or a registered fallback shows as the key itself.
    /// </summary>
    public string this[string key] => Text(key, _fallbacks.TryGetValue(key, out var fallback) ? fallback : key);

    public void RegisterFallback(string key, string fallback) => _fallbacks[key] = fallback;

    public void Apply(RegionalContextResponse regional)
    {
        // The deserializer's dictionary may compare keys by case, so the texts are copied into one
        // that ignores it.
        _texts = new Dictionary<string, string>(regional.Texts ?? new(), StringComparer.OrdinalIgnoreCase);
        try { Culture = CultureInfo.GetCultureInfo(regional.EffectiveLocaleCode); }
        catch (CultureNotFoundException) { Culture = CultureInfo.InvariantCulture; }
        OnPropertyChanged("Item[]");
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Text fit to show to the user: never null, trimmed.
    /// </summary>
    public static string PublicText(string? text) => (text ?? "").Trim();
}
