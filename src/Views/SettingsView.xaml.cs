/*
 * Lets the user pick country, language and theme, and shows the current currency. When the view
 * loads, the pickers are filled from the app's regional lists and set to match the session. Apply
 * saves and applies the theme, then refreshes regional data for the chosen codes. Back returns to
 * the shell's profile page.
 */
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
using System.Windows;
using System.Windows.Controls;
namespace SolleRia.Windows.Views;
public partial class SettingsView : UserControl{ private readonly AppState _state; private readonly ShellView _shell;
 public SettingsView(AppState state,ShellView shell){InitializeComponent();_state=state;_shell=shell;Loaded+=(_,_)=>Load();}
 /// <summary>
 /// Codes are matched ignoring case. A theme item matches on its Tag, or on its Content when it has
 /// no Tag. If nothing ends up selected, the first theme is chosen.
 /// </summary>
 private void Load(){CountryBox.ItemsSource=_state.Regional.Countries;LanguageBox.ItemsSource=_state.Regional.Locales;CountryBox.SelectedItem=_state.Regional.Countries.FirstOrDefault(x=>x.Code.Equals(_state.Session.CountryCode,StringComparison.OrdinalIgnoreCase));LanguageBox.SelectedItem=_state.Regional.Locales.FirstOrDefault(x=>x.Code.Equals(_state.Session.LocaleCode,StringComparison.OrdinalIgnoreCase));CurrencyText.Text=_state.Session.CurrencyCode;foreach(ComboBoxItem i in ThemeBox.Items)if(string.Equals((i.Tag??i.Content)?.ToString(),_state.Session.Theme,StringComparison.OrdinalIgnoreCase)){ThemeBox.SelectedItem=i;break;}ThemeBox.SelectedIndex=ThemeBox.SelectedIndex<0?0:ThemeBox.SelectedIndex;}
 /// <summary>
 /// Returns silently unless both a country and a language are chosen. The button stays disabled
 /// while the refresh is awaited. The theme is applied before the refresh, so it stays applied even
 /// if the refresh throws.
 /// </summary>
 private async void Apply_Click(object o,RoutedEventArgs e){if(CountryBox.SelectedItem is not CountryOption c||LanguageBox.SelectedItem is not LocaleOption l)return;ApplyButton.IsEnabled=false;try{var t=(ThemeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()??"System";_state.Session.Theme=t;ThemeService.Current.Apply(t);await _state.RefreshRegionalAsync(c.Code,l.Code,true);CurrencyText.Text=_state.Session.CurrencyCode;MessageBox.Show(LocalizationService.Current.Text("settings.saved","Settings saved."),"SolleRia",MessageBoxButton.OK,MessageBoxImage.Information);}catch(Exception ex){MessageBox.Show(LocalizationService.PublicText(ex.Message),"SolleRia",MessageBoxButton.OK,MessageBoxImage.Error);}finally{ApplyButton.IsEnabled=true;}}
 private void Back_Click(object s,RoutedEventArgs e)=>_shell.NavigateProfile();
}
