/*
 * App settings shown in the main page's overview pane: theme and language (the "AppTheme" and
 * "Language" preferences the app reads at start; a theme change also applies at once through the
 * given action), and the About, Licenses and What's new contents. The main page calls
 * SaveSettings when the pane closes.
 */
namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class AppSettingsView : ContentView
{
    // Stored preference values, in picker order.
    private static readonly string[] ThemeValues = ["Default", "Light", "Dark"];
    private static readonly AppTheme[] Themes = [AppTheme.Unspecified, AppTheme.Light, AppTheme.Dark];
    private static readonly string[] LanguageValues = ["en-US", "ja-JP"];

    private readonly Action _close;
    private readonly Action<AppTheme>? _changedTheme;

    public AppSettingsView(Action close, Action<AppTheme>? changedTheme)
    {
        InitializeComponent();
        _close = close;
        _changedTheme = changedTheme;
        ThemePicker.ItemsSource = new[] { Properties.Resources.Theme_Default, Properties.Resources.Theme_Light, Properties.Resources.Theme_Dark };
        ThemePicker.SelectedIndex = Math.Max(0, Array.IndexOf(ThemeValues, Preferences.Default.Get("AppTheme", "Default")));
        LanguagePicker.ItemsSource = new[] { "English", "日本語" };
        LanguagePicker.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageValues, Preferences.Default.Get("Language", "en-US")));
        ThemePicker.SelectedIndexChanged += OnThemeChanged;
        LanguagePicker.SelectedIndexChanged += OnLanguageChanged;
    }

    public Task SaveSettings()
    {
        return WhatsNewContent.Finalize();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (ThemePicker.SelectedIndex >= 0)
        {
            Preferences.Default.Set("AppTheme", ThemeValues[ThemePicker.SelectedIndex]);
            _changedTheme?.Invoke(Themes[ThemePicker.SelectedIndex]);
        }
    }

    /// <summary>
    /// The UI culture is chosen at start, so the new language shows from the next start.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (LanguagePicker.SelectedIndex >= 0)
        {
            Preferences.Default.Set("Language", LanguageValues[LanguagePicker.SelectedIndex]);
        }
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        _close();
    }
}
