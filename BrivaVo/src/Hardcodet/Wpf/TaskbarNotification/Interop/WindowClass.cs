/*
 * Mirrors the Win32 window class record field by field, so the field order must not change; both
 * strings are marshalled as wide-character pointers.
 */
using System.Runtime.InteropServices;

namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public struct WindowClass
{
    public uint style;
    public WindowProcedureHandler lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public nint hInstance;
    public nint hIcon;
    public nint hCursor;
    public nint hbrBackground;
    [MarshalAs(UnmanagedType.LPWStr)] public string lpszMenuName;
    [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
}
