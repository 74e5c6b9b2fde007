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
        /// This public static dictionary is shared and mutable. An indexer lookup of a state with
        /// no entry throws KeyNotFoundException. Empty maps to an empty glyph in transparent
        /// colour, so nothing is drawn. Connecting and Connected share a colour and differ only by
        /// glyph.
        /// </summary>
        public static Dictionary<PrinterConnectStatusEnum, IconData> IconDatas = new Dictionary<PrinterConnectStatusEnum, IconData>
        {
            { PrinterConnectStatusEnum.Detached,        new IconData("\uE7BA", Microsoft.Maui.Graphics.Colors.Orange)},
            { PrinterConnectStatusEnum.Connecting,      new IconData("\uE930", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Unknown,         new IconData("\uE783", Microsoft.Maui.Graphics.Colors.LightGray)},

            { PrinterConnectStatusEnum.Empty,           new IconData("", Microsoft.Maui.Graphics.Colors.Transparent)},

            { PrinterConnectStatusEnum.Connected,       new IconData("\uF16A", Microsoft.Maui.Graphics.Colors.LimeGreen)},
            { PrinterConnectStatusEnum.Offilne,         new IconData("\uE753", Microsoft.Maui.Graphics.Colors.Red)},
        };

    }
}
