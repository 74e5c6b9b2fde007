/*
 * The live communication state of a printer, set by its model and by the apps. Not stored.
 * The MAUI printer list shows its alert icon for the range Disconnect..NotConfirmed
 * (PrinterListItem.SetStatusIconVisibility), so those four stay last and together.
 */
namespace BrivaVo.Common
{
    public enum PrinterConnectStatusEnum
    {
        None = 0,
        Default,
        Unknown,
        Empty,
        Connecting,
        Connected,
        Ready,
        Restricted,
        NC,
        Inactive,
        Detached,
        Detected,
        WillDetected,
        Undetected,
        Blocked,
        Blocked_View,
        NoResponse,
        NotConnected,
        Offline,
        Disconnectable,
        // Alert range: keep Disconnect first and NotConfirmed last.
        Disconnect,
        NoPermission,
        Error,
        NotConfirmed,
    }
}
