/*
 * Checks LocalizationService lookups without a hub. Text prefers an applied hub text, then the
 * text given in the call, then a registered fallback, then the key. The indexer skips the
 * given-text step. Apply swaps in hub texts and culture and raises change events, so bound texts
 * refresh.
 */
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Tests;

public sealed class LocalizationServiceTests
{
    [Fact]
    public void Missing_texts_fall_back_to_the_given_text_then_the_registered_one_then_the_key()
    {
        var l10n = new LocalizationService();
        l10n.RegisterFallback("login.button", "LOG IN");

        Assert.Equal("Sign in", l10n.Text("login.button", "Sign in"));
        Assert.Equal("LOG IN", l10n["login.button"]);
        Assert.Equal("unknown.key", l10n["unknown.key"]);
        // PublicText turns null into an empty string.
        Assert.Equal("", LocalizationService.PublicText(null));
    }

    [Fact]
    public void Apply_switches_texts_and_culture_and_refreshes_bound_texts()
    {
        var l10n = new LocalizationService();
        var changed = new List<string?>();
        var languageChanges = 0;
        l10n.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        l10n.LanguageChanged += (_, _) => languageChanges++;

        // A deserialized dictionary compares keys by case; lookups must not.
        l10n.Apply(new RegionalContextResponse
        {
            EffectiveLocaleCode = "de",
            Texts = new Dictionary<string, string> { ["Login.Button"] = "ANMELDEN", ["vpn.connected"] = " " }
        });

        Assert.Equal("ANMELDEN", l10n.Text("login.button", "LOG IN"));
        Assert.Equal("ANMELDEN", l10n["login.button"]);
        // A hub text of only spaces is ignored, so the given text wins.
        Assert.Equal("Connected", l10n.Text("vpn.connected", "Connected"));
        Assert.Equal("de", l10n.Culture.Name);
        // Item[] is the property name that data bindings use to refresh indexer lookups.
        Assert.Contains("Item[]", changed);
        Assert.Equal(1, languageChanges);
    }
}
