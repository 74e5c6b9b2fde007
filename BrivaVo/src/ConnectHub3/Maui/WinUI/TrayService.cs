/*
 * Sets up the tray icon for the main window. It copies the packaged icon into the temp folder so
 * the icon can be loaded from a file path, records the window handle for WindowExtensions, and
 * wires the icon's callbacks to show or hide the window. Initialize must run once the window has a
 * handler, and before OpenWindow or CloseWindow.
 */
using System.Runtime.Versioning;
using CommunityToolkit.Maui.Core.Extensions;
using Hardcodet.Wpf.TaskbarNotification.Interop;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using BrivaVo.ConnectHub3.Maui.Services;
using WinRT.Interop;
using static Windows.Win32.PInvoke;
using Windows.Win32.Foundation;

namespace BrivaVo.ConnectHub3.Maui.WinUI
{
    [SupportedOSPlatform("windows5.1.2600")]
    public class TrayService : ITrayService
    {
        public Action? ClickHandler { get; set; }

        private WindowsTrayIcon? tray;

        public async Task Initialize(Window window)
        {
            var iconFileName = "connecthubicon.ico";
            var tempFilePath = string.Empty;

            await using (var fileStream = await FileSystem.OpenAppPackageFileAsync(iconFileName))
            {
                if (fileStream is not null) 
                {
                    // The whole stream is read into one buffer and written to a temp file of the
                    // same name, overwriting any earlier copy. If the stream is null, the path
                    // stays empty.
                    byte[] bytes = new byte[fileStream.Length];
                    fileStream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);

                    tempFilePath = Path.Combine(Path.GetTempPath(), iconFileName);

                    File.WriteAllBytes(tempFilePath, bytes);
                }                
            }

            WindowExtensions.Hwnd = WindowNative.GetWindowHandle(window.Handler.PlatformView);
            tray = new WindowsTrayIcon(tempFilePath);
            // ClickHandler runs before the window is toggled.
            tray.LeftClick = () =>
            {
                ClickHandler?.Invoke();
                WindowExtensions.ToggleWindowState();
            };
            tray.ToggleWindowState = () =>
            {
                WindowExtensions.ToggleWindowState();
            };
            tray.IsWindowVisible = () =>
            {
                return IsWindowVisible(new HWND(WindowExtensions.Hwnd));
            };
        }

        public void OpenWindow()
        {
            WindowExtensions.BringToFront();
        }

        public void CloseWindow()
        {
            WindowExtensions.MinimizeToTray();
        }
    }
}
