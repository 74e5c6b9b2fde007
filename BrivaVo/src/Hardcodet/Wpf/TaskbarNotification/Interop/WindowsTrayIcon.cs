/*
 * Puts an icon in the Windows notification area through Shell_NotifyIcon and turns the mouse
 * messages that reach a hidden message window into app actions. The constructor builds the icon
 * data around the message sink's window handle, adds the icon, and then subscribes to the sink's
 * mouse and taskbar-created events. When the taskbar is recreated, the icon is deleted and added
 * again. A left click only raises LeftClick, while a right click raises RightClick and then shows
 * a popup menu with show/hide and exit entries. Choosing exit brings the window forward and asks
 * for confirmation before quitting. Every shell write goes through WriteIconData, which runs it
 * under one static lock.
 */
using Hardcodet.Wpf.TaskbarNotification.Interop;
using Microsoft.Maui.Controls;
using BrivaVo.ConnectHub3.Maui.Properties;
using System.Drawing;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

// ReSharper disable CheckNamespace
namespace Hardcodet.Wpf.TaskbarNotification.Interop
{
    // ReSharper restore CheckNamespace

    /// <summary>
    /// A basic interface to the shell's taskbar notification area.
    /// Enables applications to create an icon in the taskbar notification area and to receive mouse events from the icon.
    /// For details see http://msdn.microsoft.com/en-us/library/bb762159(VS.85).aspx.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public class WindowsTrayIcon
    {
        #region Properties

        /// <summary>
        /// Provides access to the used icon data.
        /// </summary>
        private NotifyIconData iconData;

        /// <summary>
        /// Owns the hidden window that receives the icon's callback messages; its events drive all
        /// the handlers below.
        /// </summary>
        private readonly WindowMessageSink messageSink;

        /// <summary>
        /// Static, so icon writes from every instance are serialized on the same lock.
        /// </summary>
        public readonly static object SyncRoot = new object();

        /// <summary>
        /// The left mouse is clicked on the tray.
        /// </summary>
        public System.Action LeftClick { get; set; }

        /// <summary>
        /// Right mouse is clicked on the tray.
        /// </summary>
        public System.Action RightClick { get; set; }

        /// <summary>
        /// Toggle windows between show and hide.
        /// </summary>
        public System.Action ToggleWindowState { get; set; }

        /// <summary>
        /// The window is currently visible.
        /// </summary>
        public System.Func<bool> IsWindowVisible { get; set; }

        /// <summary>
        /// Gets wether TaskbarIcon has been created.
        /// </summary>
        public bool IsTaskbarIconCreated { get; private set; }

        /// <summary>
        /// Gets whether the exit confirmation is currently shown.
        /// </summary>
        private bool askClose = false;

        /// <summary>
        /// Per-instance lock around IsTaskbarIconCreated, so that create and remove cannot
        /// interleave.
        /// </summary>
        private readonly object lockObject = new object();

        #endregion


        #region Contructor

        /// <summary>
		/// Creates a new instance of the <see cref="WindowsTrayIcon"/> class.
		/// </summary>
		public WindowsTrayIcon(
            string iconFile)
        {
            messageSink = new WindowMessageSink();
            // The icon data is bound to the sink's window handle, so the sink has to exist first.
            iconData = NotifyIconData.CreateDefault(messageSink.MessageWindowHandle, iconFile);

            // The icon is added before the handlers are attached, so events raised before that
            // point reach no handler.
            CreateTaskbarIcon();

            messageSink.MouseEventReceived += MessageSink_MouseEventReceived;
            messageSink.TaskbarCreated += MessageSink_TaskbarCreated;

            // Deletes the shell icon whenever the process exits, whatever the exit path.
            System.AppDomain.CurrentDomain.ProcessExit += (sender, e) => RemoveTaskbarIcon();
        }

        #endregion //Contructor

        #region Message sink events

        /// <summary>
        /// (Re-)Creates the taskbar icon.
        /// Called when Explorer was restarted.
        /// </summary>
        private void MessageSink_TaskbarCreated()
        {
            //recreate the icon
            RemoveTaskbarIcon();
            // Removing first clears the created flag; without it, CreateTaskbarIcon would return
            // early and never add the icon again.
            CreateTaskbarIcon();
        }

        /// <summary>
        /// Processes incoming mouse events.
        /// </summary>
        private void MessageSink_MouseEventReceived(MouseEvent mouseEvent)
        {
            // Only button-up events act; every other mouse event is ignored.
            if (mouseEvent == MouseEvent.IconLeftMouseUp)
            {
                //mouse left-clicked 
                LeftClick?.Invoke();
            }
            else if (mouseEvent == MouseEvent.IconRightMouseUp)
            {
                //mouse right-clicked 
                RightClick?.Invoke();

                // Making the owner window foreground lets the popup menu close when the user
                // clicks outside it.
                PInvoke.SetForegroundWindow(new HWND(iconData.WindowHandle));
                HMENU popupMenu = PInvoke.CreatePopupMenu();
                PInvoke.AppendMenu(popupMenu, MENU_ITEM_FLAGS.MF_BYCOMMAND, (nuint)MenuItemId.ToggleWindowState, Resources.WindowShowHide);
                PInvoke.AppendMenu(popupMenu, MENU_ITEM_FLAGS.MF_SEPARATOR, (nuint)MenuItemId.Separator, "");
                PInvoke.AppendMenu(popupMenu, MENU_ITEM_FLAGS.MF_BYCOMMAND, (nuint)MenuItemId.Exit, Resources.AppExit);
                // TPM_RETURNCMD makes TrackPopupMenuEx return the chosen item id instead of
                // posting a command message, and TPM_NONOTIFY stops the menu from sending
                // notification messages.
                TRACK_POPUP_MENU_FLAGS flags =
                    TRACK_POPUP_MENU_FLAGS.TPM_BOTTOMALIGN |
                    TRACK_POPUP_MENU_FLAGS.TPM_NONOTIFY |
                    TRACK_POPUP_MENU_FLAGS.TPM_RETURNCMD;
                System.Drawing.Point point = new();
                // The cursor position in screen coordinates anchors the menu, and TPM_BOTTOMALIGN
                // puts the menu's bottom edge at the cursor.
                unsafe { PInvoke.GetCursorPos(&point); }
                BOOL returnCmd = PInvoke.TrackPopupMenuEx(popupMenu, (uint)flags, point.X, point.Y, new HWND(iconData.WindowHandle), null);
                // The menu is rebuilt on every right click, so it is destroyed as soon as a choice
                // is returned.
                PInvoke.DestroyMenu(popupMenu);

                switch ((MenuItemId)(int)returnCmd)
                {
                    // Ids other than the two action entries fall here and do nothing.
                    default:
                        break;
                    case MenuItemId.ToggleWindowState:
                        {
                            ToggleWindowState();
                        }
                        break;
                    case MenuItemId.Exit:
                        {
                            // The returned task is not awaited, so this handler returns while the
                            // confirmation dialog is still open.
                            CloseAskWindow();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Ask whether to close software.
        /// </summary>
        private async Task CloseAskWindow()
        {
            //If ConectHub is hide, show this.
            if ((!IsWindowVisible?.Invoke()) ?? true)
            {
                // If no IsWindowVisible callback is set, the window counts as hidden, so it is
                // toggled to visible before the dialog appears.
                ToggleWindowState();
            }

            //If this ask window is already open, do not open it.
            if (askClose)
            {
                // Choosing exit again while the dialog is open opens no second dialog.
                return;
            }
            askClose = true;
            // DisplayAlert yields true only for the accept button. If there is no current
            // application or main page, the fallback yields false, so nothing quits.
            if (await (Microsoft.Maui.Controls.Application.Current?.MainPage?.DisplayAlert
                       (Resources.AppExit, Resources.Exit_Reask, Resources.AppExit, Resources.Cancel) ?? Task.FromResult<bool>(false)))
            {
                askClose = false;
                Microsoft.Maui.Controls.Application.Current?.Quit();
            }

            // Cleared after a cancel, so a later exit choice can ask again.
            askClose = false;
        }

        #endregion //Message sink events

        #region Displaying and updating taskbar icon

        /// <summary>
		/// Attempts to create an icon in the taskbar status area.
		/// </summary>
		private void CreateTaskbarIcon()
        {
            lock (lockObject)
            {
                // Keeps the icon from being added twice. If the Add below fails, the flag stays
                // false, so the next taskbar-created message tries again.
                if (IsTaskbarIconCreated) return;

                //the data was already created in the constructor
                if (!WriteIconData(ref iconData, NotifyCommand.Add,
                    IconDataMembers.Message | IconDataMembers.Icon | IconDataMembers.Tip)) return;

                //set version for popup events
                SetVersion();

                //set created flag
                IsTaskbarIconCreated = true;
            }
        }

        /// <summary>
        /// Removes the taskbar icon.
        /// </summary>
        private void RemoveTaskbarIcon()
        {
            lock (lockObject)
            {
                if (!IsTaskbarIconCreated) return;
                WriteIconData(ref iconData, NotifyCommand.Delete, IconDataMembers.Message);
                // The flag is cleared whatever Delete returns.
                IsTaskbarIconCreated = false;
            }
        }

        /// <summary>
        /// Set version for popup events.
        /// </summary>
        private void SetVersion()
        {
            // The version is stored in the icon data and then sent with SetVersion, so the shell
            // uses that version's callback message format.
            iconData.VersionOrTimeout = (uint)NotifyIconVersion.Vista;
            WinApi.Shell_NotifyIcon(NotifyCommand.SetVersion, ref iconData);
        }

        #endregion //Displaying and updating taskbar icon

        #region SendMessage processing

        /// <summary>
        /// Convenience method that writes <see cref="iconData"/> into the taskbar area.
        /// </summary>
        public static bool WriteIconData(ref NotifyIconData data, NotifyCommand command)
        {
            // Reuses whichever members the data already marks as valid.
            return WriteIconData(ref data, command, data.ValidMembers);
        }

        /// <summary>
        /// Convenience method to write icon data using a sync lock.
        /// </summary>
        public static bool WriteIconData(ref NotifyIconData data, NotifyCommand command, IconDataMembers flags)
        {
            // Overwrites ValidMembers on the caller's struct, so a later call through the
            // two-argument overload reuses these flags.
            data.ValidMembers = flags;
            lock (SyncRoot)
            {
                return WinApi.Shell_NotifyIcon(command, ref data);
            }
        }

        #endregion //SendMessage processing
    }
}
