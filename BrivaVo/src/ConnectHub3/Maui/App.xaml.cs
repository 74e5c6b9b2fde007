/*
 * Enforces a single running instance through a named mutex held in a static field: the process
 * that gets the mutex starts the gRPC server, and any other calls OpenRequest and exits before the
 * UI is built. Every window MAUI creates is made fixed-size. OnStart initialises the tray service
 * and, after a successful sign-in, navigates to the splash route. CreateWindow hands out one
 * shared BrivaVoWindow and closes any extra window soon after it appears.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrivaVo.ConnectHub3.gRPC.GrpcInvoker;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Services;
using BrivaVo.ConnectHub3.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
#if WINDOWS
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
#endif
using System;
using System.Threading.Tasks;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Composition;
using Windows.Storage;
using Windows.ApplicationModel;
using Microsoft.Windows.AppLifecycle;
#endif
using System.Threading;

namespace BrivaVo.ConnectHub3.Maui;


public partial class App : Microsoft.Maui.Controls.Application
{
    public static WindowManagerInvoker grpcInstance = WindowManagerInvoker.Instance();
    /// <summary>
    /// Initial ownership is requested here; when another process already holds the named mutex it
    /// is not granted, which the constructor's WaitOne then detects. MauiProgram closes it when the
    /// main window is destroyed.
    /// </summary>
    public static Mutex mutex = new Mutex(true, "cyvator");

    private static BrivaVoWindow? mainWindow;

    //Setting (App Theme)
    private const string AppThemeSettingKey = "AppTheme";
    private const string DARK = "Dark";
    private const string LIGHT = "Light";
    private const string DEFAULT = "Default";

    public App()
    {
        Log.logger.Info("App Start");

        // A zero timeout makes this a non-blocking test: it is true in the owning process, since a
        // mutex is re-entrant for its owner, and false when another process holds it.
        if (mutex.WaitOne(TimeSpan.Zero, true) == false)
        {
            grpcInstance.OpenRequest();
            Current?.Quit();
            Environment.Exit(0);
        }
        else
        {
            grpcInstance.SetOpenWindowAction(() => MainThread.BeginInvokeOnMainThread(() => ServiceProvider.GetService<ITrayService>()?.OpenWindow()));
            grpcInstance.StartServer();
        }

        this.InitializeComponent();

#if WINDOWS
        // Disable resizing and maximizing just after the window has been created by Maui
        // and just before it's displayed to the user.
        Microsoft.Maui.Handlers.WindowHandler.Mapper.AppendToMapping("IWindow", (handler, view) =>
        {
            var appWindow = handler.PlatformView.GetAppWindow();
            // Only overlapped presenters carry these flags; the mapping is appended to the static
            // window mapper, so it runs for every window, including the extra ones CreateWindow
            // closes.
            if (appWindow is not null && appWindow.Presenter is OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
                p.IsMinimizable = true;
            }
        });
#endif
    }

    protected override async void OnStart()
    {
        var traySvc = ServiceProvider.GetService<ITrayService>();
        if (traySvc != null)
        {
            await traySvc.Initialize(App.Current?.MainPage?.Window);

            // Subscribe to the EVLEBEXConnect button just after the app has been loaded.
            traySvc.ClickHandler = () =>
            {
            };
        }

        // Navigation happens only when SignIn(false) reports success; otherwise the Shell stays on
        // the page it already shows.
        if (await DIContainer.AccountManagerInstance().SignIn(false))
        {
            await Shell.Current.GoToAsync("//SplashContent");
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Default Window for Maui.
        if (Current?.MainPage?.Window == null)
        {
            if (mainWindow == null)
            {
                mainWindow = new BrivaVoWindow(new AppShell());
            }

            return mainWindow;
        }

        // Close any additional window shortly after it has been created.
        var window = new Window(new AppShell());
        // Closing is deferred because the window must first be returned from CreateWindow; after
        // the 10 ms delay, Dispatch runs CloseWindow back on the UI thread.
        _ = Task.Run(() => CloseWindowAfterDelayAsync(window));
        return window;

        async Task CloseWindowAfterDelayAsync(Window window)
        {
            await Task.Delay(10);

            this.Dispatcher.Dispatch(() =>
            {
                Current?.CloseWindow(window);
            });
        }
    }
}
