/*
 * Starts the WinUI host for the MAUI app and, before anything else, applies the light or dark
 * theme saved in preferences.
 */
#pragma warning disable IDE0005 // Using ディレクティブは不要です。
#pragma warning restore IDE0005 // Using ディレクティブは不要です。
using Microsoft.UI.Xaml;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace BrivaVo.ConnectHub3.Maui.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App
    {
        private const string AppThemeSettingKey = @"AppTheme";
        private const string Dark = @"Dark";
        private const string Light = @"Light";
        private const string DEFAULT = @"Default";

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent but still inside the constructor, since WinUI only
            // accepts RequestedTheme while the application starts up.
            Initialize();
        }

        private void Initialize()
        {
            // When nothing is stored the value is Default, which matches neither branch, so
            // RequestedTheme stays unset and the system theme applies. Any other stored text
            // behaves the same way.
            var appTheme = Microsoft.Maui.Storage.Preferences.Default.Get(AppThemeSettingKey, DEFAULT, null);

            if (appTheme == Dark)
            {
                RequestedTheme = ApplicationTheme.Dark;
            }
            else if (appTheme == Light)
            {
                RequestedTheme = ApplicationTheme.Light;
            }

            return;
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
