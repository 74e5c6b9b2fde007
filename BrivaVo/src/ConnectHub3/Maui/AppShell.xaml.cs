/*
 * Shell subclass that, after each completed navigation, calls Initialize on the page it landed on
 * when that page is the splash or main page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Services;
using BrivaVo.ConnectHub3.Maui.Views;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Windows.Storage;
using Windows.ApplicationModel;
using Microsoft.Windows.Widgets;
using Microsoft.Windows.Widgets.Providers;
using Microsoft.UI.Xaml;
#endif

namespace BrivaVo.ConnectHub3.Maui;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Navigated fires on every route change, so Initialize runs again each time SplashContent
        // or MainPage is revisited, not only when the page is first created.
        this.Navigated += AppShell_Navigated;
    }

    private void AppShell_Navigated(object sender, ShellNavigatedEventArgs e)
    {
        // Only AppShell senders are handled; any other sender ends the handler without
        // initialising a page.
        var shell = sender as AppShell;
        if (shell is null)
        {
            return;
        }

        if (shell.CurrentPage is SplashContent splashContent)
        {
            splashContent.Initialize();
        }
        else if (shell.CurrentPage is MainPage mainPage)
        {
            mainPage.Initialize();
        }
    }
}
