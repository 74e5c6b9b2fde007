/*
 * Signature of a native window procedure that receives each window message.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public delegate nint WindowProcedureHandler(nint hWnd, uint uMsg, nint wParam, nint lParam);
