/*
 * Tray balloon flags: values 1 to 4 choose one icon kind, and higher values are combinable bits.
 */
namespace Hardcodet.Wpf.TaskbarNotification.Interop;

public enum BalloonFlags
{
    None = 0x00000000,
    Info = 0x00000001,
    Warning = 0x00000002,
    Error = 0x00000003,
    User = 0x00000004,
    NoSound = 0x00000010,
    LargeIcon = 0x00000020,
    RespectQuietTime = 0x00000080
}
