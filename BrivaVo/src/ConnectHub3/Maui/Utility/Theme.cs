/*
 * Theme colours shared by the views: the background tint of a content control (for example a
 * link button under the pointer) in the light and the dark theme.
 */
using Microsoft.Maui.Graphics;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public static class Theme
    {
        public static Color LightContentBackgroundColor { get; } = Color.FromArgb("#E2E2E2");

        public static Color DarkContentBackgroundColor { get; } = Color.FromArgb("#595959");
    }
}
