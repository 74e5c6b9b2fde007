/*
 * Mouse actions on the tray icon or its balloon that handlers tell apart.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public enum MouseEvent
{
    MouseMove,
    IconRightMouseDown,
    IconLeftMouseDown,
    IconRightMouseUp,
    IconLeftMouseUp,
    IconMiddleMouseDown,
    IconMiddleMouseUp,
    IconDoubleClick,
    BalloonToolTipClicked
}
