/*
 * Builds the MAUI app: registers App, the community toolkit, two custom control handlers, fonts
 * and a singleton tray service, and sets the default UI culture from a stored preference or the
 * system locale. For every native window it colours the title bar text and buttons from the stored
 * theme. For the window titled like the Shell, it extends content into the title bar, installs a
 * comctl32 subclass procedure, hides the window on close and, on destroy, closes the instance
 * mutex and calls FinalizeIoTHub. The subclass procedure rewrites WM_NCHITTEST answers based on
 * the cursor's height in the window.
 */
using CommunityToolkit.Maui;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Views.Dictionary;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Xaml;
#endif
using System.Timers;
using Timer = System.Timers.Timer;
#if WINDOWS
using Microsoft.Maui.Controls.Compatibility.Platform.UWP;
using Microsoft.Windows.Management.Deployment;
using Windows.ApplicationModel;
using Microsoft.UI.Windowing;
#endif
using BrivaVo.ConnectHub3.Maui.Services;
#if WINDOWS
using Windows.Win32.Foundation;
#endif
using System.Runtime.InteropServices;
#if WINDOWS
using BrivaVo.ConnectHub3.Maui.Platforms.Windows;
using Windows.System;
#endif
using BrivaVo.ConnectHub3.Maui.Utility;
#if WINDOWS
using BrivaVo.ConnectHub3.Maui.WinUI;
using Windows.Win32;
#endif
using BrivaVo.ConnectHub3.Maui.Views;
#if WINDOWS
using WinRT.Interop;
#endif
using System.Globalization;
using BrivaVo.ConnectHub3.Maui.Models;

namespace BrivaVo.ConnectHub3.Maui;

public static class MauiProgram
{
    //Setting (App Theme)
    private const string AppThemeSettingKey = "AppTheme";
    private const string DARK = "Dark";
    private const string LIGHT = "Light";
    private const string DEFAULT = "Default";

    //Setting (Language)
    private const string LanguageSettingsKey = "Language";
    private const string JAPANESE = "ja-JP";
    private const string ENGLISH = "en-US";

#if WINDOWS
    //DLLImport: to override HandleWindowsMessage
    [DllImport("comctl32.dll")]
    public static extern bool SetWindowSubclass(
    IntPtr hWnd, SubclassProc pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);

    public delegate IntPtr SubclassProc(
    IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);

    // Keeps the subclass procedure alive while the native window uses it.
    private static readonly SubclassProc windowProc = MyWindowProc;

    [DllImport("comctl32.dll")]
    public static extern IntPtr DefSubclassProc(
    IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    //DLLImport: to get client position area.
    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

    private struct POINT
    {
        public int X; // X 座標
        public int Y; // Y 座標
    }
#endif

    public static MauiApp CreateMauiApp()
    {

        // The two ConfigureMauiHandlers calls both add to the same handler collection, so
        // IPAddressInputForm and USBDriverPicker each get their Windows handler.
        var builder = MauiApp.CreateBuilder()
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
#if WINDOWS
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<IPAddressInputForm, IPAddressInputFormHandlerWindows>();
            })
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<USBDriverPicker, USBDriverPickerHandler>();
            })
#endif
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("segmdl2.ttf", "SegMdl2");
                fonts.AddFont("marlett.ttf", "Marlett");
            })
#if WINDOWS
            .ConfigureLifecycleEvents(events =>
            {
                events.AddWindows(windowsLifecycleBuilder =>
                {
                    windowsLifecycleBuilder.OnWindowCreated(window =>
                    {
                        IntPtr hWnd = WindowNative.GetWindowHandle(window);
                        WindowId wndId = Win32Interop.GetWindowIdFromWindow(hWnd);
                        AppWindow appWindow = AppWindow.GetFromWindowId(wndId);
                        AppWindowTitleBar titleBar = appWindow.TitleBar;

                        Microsoft.Maui.ApplicationModel.AppTheme appTheme = Microsoft.Maui.Controls.Application.Current?.RequestedTheme ?? Microsoft.Maui.ApplicationModel.AppTheme.Unspecified;
                        // Example: a stored "Dark" gives white text and buttons; with nothing
                        // stored the default branch runs, where a Dark requested theme also gives
                        // white, while Light or Unspecified gives black.
                        switch (Preferences.Default.Get(AppThemeSettingKey, DEFAULT))
                        {
                            case LIGHT:
                                titleBar.ForegroundColor = Microsoft.Maui.Graphics.Colors.Black.ToWindowsColor();
                                titleBar.ButtonForegroundColor = Microsoft.Maui.Graphics.Colors.Black.ToWindowsColor();
                                break;
                            case DARK:
                                titleBar.ForegroundColor = Microsoft.Maui.Graphics.Colors.White.ToWindowsColor();
                                titleBar.ButtonForegroundColor = Microsoft.Maui.Graphics.Colors.White.ToWindowsColor();
                                break;
                            default:
                                if (appTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark)
                                {
                                    titleBar.ForegroundColor = Microsoft.Maui.Graphics.Colors.White.ToWindowsColor();
                                    titleBar.ButtonForegroundColor = Microsoft.Maui.Graphics.Colors.White.ToWindowsColor();
                                }
                                else
                                {
                                    titleBar.ForegroundColor = Microsoft.Maui.Graphics.Colors.Black.ToWindowsColor();
                                    titleBar.ButtonForegroundColor = Microsoft.Maui.Graphics.Colors.Black.ToWindowsColor();
                                }
                                break;
                        }

                        // Only the window whose title equals the string also used as the Shell
                        // Title gets the extended title bar, the subclass and the close and
                        // destroy handlers; other windows get only the colours.
                        if (window.Title == "BrivaVo Connect Hub")
                        {
                            window.ExtendsContentIntoTitleBar = true;

                            // Subclass id and reference data are both zero; from here on, every
                            // message to this window passes through MyWindowProc.
                            SetWindowSubclass(hWnd, windowProc, IntPtr.Zero, IntPtr.Zero);

                            appWindow.Closing += (s, e) =>
                            {
                                // Cancelling means a close request does not go on to destroy the
                                // window; the handle is read again from the window and the window
                                // is hidden instead.
                                e.Cancel = true;
                                Windows.Win32.PInvoke.ShowWindow(new HWND(WindowNative.GetWindowHandle(window)),
                                    Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD.SW_HIDE);
                            };
                            appWindow.Destroying += async (s, e) =>
                            {
                                // The mutex is closed and disposed before FinalizeIoTHub is
                                // awaited, so its handle is released even while finalisation is
                                // still running.
                                App.mutex.Close();
                                App.mutex.Dispose();
                                await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
                            };
                        }
                    });
                });
            });
#else
            ;
#endif

        // Set Language from Preferences or Systems Locale...
        var lang = Preferences.Default.Get(LanguageSettingsKey, string.Empty);
        // A saved language wins; otherwise the first two letters of the current culture decide,
        // and the choice is saved so later starts skip detection. Example: "ja-JP" gives ja-JP,
        // while "en-GB" or "de-DE" give en-US.
        if (!string.IsNullOrEmpty(lang))
        {
            // DefaultThreadCurrentUICulture becomes the UI culture for threads whose UI culture
            // has not been set explicitly, so resource lookups on those threads use this language.
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(lang);
        }
        else
        {
            if (CultureInfo.CurrentCulture.Name.Substring(0, 2) == "ja")
            {
                CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(JAPANESE);
                Preferences.Default.Set(LanguageSettingsKey, JAPANESE);
            }
            else
            {
                CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(ENGLISH);
                Preferences.Default.Set(LanguageSettingsKey, ENGLISH);
            }
        }

        // Registered as a singleton, so the ITrayService that App.OnStart fetches and initialises
        // is one shared instance.
#if WINDOWS
        builder.Services.AddSingleton<ITrayService, TrayService>();
#endif

        return builder.Build();
    }

#if WINDOWS
    //Unset Extended mode for Task bar by mouse-hover, when mouse pointer is in the client window.
    private static IntPtr MyWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData)
    {
        const uint WM_NCHITTEST = 0x0084;

        if (msg == WM_NCHITTEST)
        {
            // The default answer is computed first; results 8 and 20 are returned unchanged, and
            // every other result is replaced by 2 or 1 below.
            IntPtr result = DefSubclassProc(hWnd, msg, wParam, lParam);

            if (result == 8 || result == 20)
            {
                return result;
            }

            // Position is measured against the first window in Application.Current.Windows rather
            // than against the hWnd passed in.
            var win = Microsoft.Maui.Controls.Application.Current?.Windows[0].Handler
               .PlatformView as Microsoft.UI.Xaml.Window;

            var hWindow = WinRT.Interop.WindowNative.GetWindowHandle(win);

            // Height of the top band in physical pixels: 40 units times display density, e.g. 60
            // at a density of 1.5.
            var titleBarHeight = 40 * Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
            POINT p = new POINT();

            // Extract the X and Y coordinates from lParam
            p.X = (short)(lParam.ToInt64() & 0xFFFF);
            // Both words are cast to short so that coordinates left of or above the primary screen
            // stay negative; e.g. lParam 0x00C80064 gives X 100 and Y 200.
            p.Y = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
            ScreenToClient(hWindow, ref p);

           // Points whose Y minus the window's Bounds.Top is below titleBarHeight return 2; when no
           // window is found the test is false and 1 is returned.
           if ((win?.Bounds.Top != null ? ((p.Y - win.Bounds.Top) < titleBarHeight) : false))
            {
                return new IntPtr(2);
            }
            else
            {
                return new IntPtr(1);
            }
        }
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }
#endif
}
