/*
 * How a registered printer is set to connect to the cloud. The value is stored as an integer in
 * the local printer table and read back at start, so every member has a fixed value: never
 * renumber, only append. 0 (DisConnect) is also what a row without a stored value reads as.
 */
namespace BrivaVo.Common
{
    public enum PrinterConnectSettingsEnum
    {
        /// <summary>Not connected to the cloud (shown as "Unregistered").</summary>
        DisConnect = 0,
        /// <summary>Connected/registered to the cloud; requesting it runs the cloud check.</summary>
        Connect = 1,
        ConnectList = 2,
        Connect2Die = 3,
        DisConnect2Die = 4,
        ConnectNoDirect = 5,
        Static = 6,
        Dynamic = 7,
        /// <summary>Setting not known yet.</summary>
        Loading = 8,
        /// <summary>The model cannot be connected by this hub.</summary>
        Unsupported = 9,
        ViewOnly = 10,
        Detached = 11,
        Unknown = 12,
        /// <summary>Disconnected by force; such printers are left out of the app's list.</summary>
        FORCE_DISCONNECT = 13,
        Confirmed = 14,
        NotConfirmed = 15,
        Exist = 16,
        Blocked = 17,
    }
}
