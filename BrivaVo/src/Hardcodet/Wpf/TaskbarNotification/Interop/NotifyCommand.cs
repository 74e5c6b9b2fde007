/*
 * Operation codes for a tray icon call: add, change, remove, focus or set version.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public enum NotifyCommand
{
    Add = 0x00000000,
    Modify = 0x00000001,
    Delete = 0x00000002,
    SetFocus = 0x00000003,
    SetVersion = 0x00000004
}
