/*
 * State values used to show or hide the tray icon.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public enum IconState
{
    Visible = 0x00000000,
    Hidden = 0x00000001
}
