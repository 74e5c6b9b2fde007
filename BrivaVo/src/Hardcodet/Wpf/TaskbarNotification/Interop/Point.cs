/*
 * Plain pair of int screen coordinates, X before Y.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public struct Point
{
    public int X;
    public int Y;
}
