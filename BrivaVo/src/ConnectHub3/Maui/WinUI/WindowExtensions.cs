/*
 * Shows, hides and brings forward the app's main window through Win32 calls on one shared window
 * handle. TrayService stores that handle before any of these methods are used.
 */
using System.Runtime.Versioning;
using Microsoft.Windows.ApplicationModel.Resources;
using static Windows.Win32.PInvoke;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace BrivaVo.ConnectHub3.Maui.WinUI
{
    [SupportedOSPlatform("windows5.1.2600")]
    public static class WindowExtensions
    {
        public static IntPtr Hwnd { get; set; }

        public static void SetIcon(string iconFilename)
        {
            // Only SetIcon checks for a missing handle; the other methods pass Hwnd as it is.
            if (Hwnd == IntPtr.Zero)
            {
                return;
            }
            // With no module handle and LR_LOADFROMFILE, the name is read as a file path and
            // loaded as a 16 by 16 icon.
            var iconHandle = LoadImage(
                hInst: new HINSTANCE(IntPtr.Zero),
                name: iconFilename,
                type: GDI_IMAGE_TYPE.IMAGE_ICON,
                cx: 16,
                cy: 16,
                fuLoad: IMAGE_FLAGS.LR_LOADFROMFILE
            );
            SendMessage(new HWND(Hwnd),
                WM_SETICON,
                new WPARAM(0),
                new LPARAM(iconHandle.Value));
        }

        public static void ToggleWindowState()
        {
            if (IsWindowVisible(new HWND(Hwnd)))
            {
                MinimizeToTray();
                return;
            }
            BringToFront();
        }

        public static void BringToFront()
        {
            // SW_SHOW reverses the hide done by MinimizeToTray and SW_RESTORE reverses a minimize
            // before the window is made foreground.
            ShowWindow(new HWND(Hwnd), SHOW_WINDOW_CMD.SW_SHOW);
            ShowWindow(new HWND(Hwnd), SHOW_WINDOW_CMD.SW_RESTORE);
            SetForegroundWindow(new HWND(Hwnd));
        }

        public static void MinimizeToTray()
        {
            ShowWindow(new HWND(Hwnd), SHOW_WINDOW_CMD.SW_HIDE);
        }
    }
}
