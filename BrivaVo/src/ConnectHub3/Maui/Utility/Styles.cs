/*
 * Maps each printer connection state to a glyph string and a colour for its status icon. IconData
 * values cannot be changed once they are built.
 */
using Microsoft.Maui.Graphics;
using BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public static class Styles
    {
        public class IconData
        {
            public string IconString { get; private set; }
            public Color IconColor { get; private set; }

            public IconData( string iconstring, Color iconcolor )
            {
                this.IconString = iconstring;
                this.IconColor = iconcolor;
            }
        }

        /// <summary>
        /// This public static dictionary is shared and mutable. It holds every member of the
        /// enum, so an indexer lookup of any state finds an entry. Empty maps to an empty glyph in transparent
        /// colour, so nothing is drawn. Connecting and Connected share a colour and differ only by
        /// glyph.
        /// </summary>
        public static Dictionary<PrinterConnectStatusEnum, IconData> IconDatas = new Dictionary<PrinterConnectStatusEnum, IconData>
        {
            { PrinterConnectStatusEnum.None,                new IconData("", Microsoft.Maui.Graphics.Colors.Transparent)},
            { PrinterConnectStatusEnum.Default,             new IconData("", Microsoft.Maui.Graphics.Colors.Transparent)},
            { PrinterConnectStatusEnum.Unknown,             new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},
            { PrinterConnectStatusEnum.Empty,               new IconData("", Microsoft.Maui.Graphics.Colors.Transparent)},
            { PrinterConnectStatusEnum.Connecting,          new IconData("\uE930", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Connected,           new IconData("\uF16A", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Ready,               new IconData("\uF16A", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Restricted,          new IconData("\uE72E", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.NC,                  new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},
            { PrinterConnectStatusEnum.Inactive,            new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},
            { PrinterConnectStatusEnum.Detached,            new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.Detected,            new IconData("\uE930", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.WillDetected,        new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.Undetected,          new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},
            { PrinterConnectStatusEnum.Blocked,             new IconData("\uE733", Microsoft.Maui.Graphics.Colors.Red)},
            { PrinterConnectStatusEnum.Blocked_View,        new IconData("\uE733", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.NoResponse,          new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},
            { PrinterConnectStatusEnum.NotConnected,        new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.Offline,             new IconData("\uE753", Microsoft.Maui.Graphics.Colors.Red)},
            { PrinterConnectStatusEnum.Disconnectable,      new IconData("\uF16A", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Disconnect,          new IconData("\uE753", Microsoft.Maui.Graphics.Colors.Red)},
            { PrinterConnectStatusEnum.NoPermission,        new IconData("\uE72E", Microsoft.Maui.Graphics.Colors.Red)},
            { PrinterConnectStatusEnum.Error,               new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Red)},
            { PrinterConnectStatusEnum.NotConfirmed,        new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Orange)},
        };

    }
}
