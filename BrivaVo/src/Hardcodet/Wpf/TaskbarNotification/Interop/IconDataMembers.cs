/*
 * Bit flags marking which icon data fields a tray call should use; combine them with |.
 */
using System;

namespace Hardcodet.Wpf.TaskbarNotification.Interop;

[Flags]
public enum IconDataMembers
{
    Message = 0x00000001,
    Icon = 0x00000002,
    Tip = 0x00000004,
    State = 0x00000008,
    Info = 0x00000010,
    Realtime = 0x00000040,
    UseLegacyToolTips = 0x00000080
}
