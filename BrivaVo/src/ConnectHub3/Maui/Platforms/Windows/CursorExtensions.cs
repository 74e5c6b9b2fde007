/*
 * Attaches pointer handlers to a MAUI element's native WinUI control so the pointer takes a chosen
 * shape while over it and turns back to the arrow when it leaves. SetCustomCursor converts the
 * element to that control, GetCursor maps the icon to a Windows cursor type, and ChangeCursor
 * writes the resulting cursor into the control's protected cursor property through reflection.
 */
using Microsoft.Maui.Platform;
using BrivaVo.ConnectHub3.Maui.Utility;
using System.Reflection;
using Microsoft.UI.Input;
using Windows.UI.Core;
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Platforms.Windows
{
    /// <summary>
    /// Extension methods for MAUI VisualElements to customize cursor appearance on Windows
    /// </summary>
    public static class CursorExtensions
    {
        /// <summary>
        /// Sets a custom cursor icon for the specified VisualElement that will show when the pointer enters and reset when it exits
        /// </summary>
        /// <param name="visualElement">Element to set cursor for</param>
        /// <param name="cursor">Cursor icon to display</param>
        /// <param name="mauiContext">MAUI context for platform access</param>
        public static void SetCustomCursor(this VisualElement visualElement, CursorIcon cursor, IMauiContext mauiContext)
        {
            // Without a context the element can't be converted to its native control, so the call
            // does nothing.
            if (mauiContext == null)
                return;

            var platformView = visualElement.ToPlatform(mauiContext);

            // Handlers are added on every call and never removed, so calling this twice on one
            // element attaches two pairs.
            platformView.PointerEntered += (sender, arg) => { platformView.ChangeCursor(InputCursor.CreateFromCoreCursor(new CoreCursor(GetCursor(cursor), 1))); };
            // Leaving always sets the arrow, not whatever cursor the control showed before.
            platformView.PointerExited += (sender, arg) => { platformView.ChangeCursor(InputCursor.CreateFromCoreCursor(new CoreCursor(GetCursor(CursorIcon.Arrow), 1))); };
        }

        /// <summary>
        /// Changes the cursor appearance for a UIElement by setting the ProtectedCursor property via reflection
        /// </summary>
        /// <param name="uiElement">UI element to change cursor for</param>
        /// <param name="cursor">New cursor to display</param>
        private static void ChangeCursor(this Microsoft.UI.Xaml.UIElement uiElement, InputCursor cursor)
        {
            // ProtectedCursor is not public on UIElement, so it is set by reflection with the
            // NonPublic flag, and SetProperty makes InvokeMember assign it.
            typeof(Microsoft.UI.Xaml.UIElement).InvokeMember("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.SetProperty, null, uiElement, [cursor]);
        }

        /// <summary>
        /// Maps a CursorIcon enum value to the corresponding Windows CoreCursorType
        /// </summary>
        /// <param name="cursor">Cursor icon to map</param>
        /// <returns>Corresponding Windows CoreCursorType</returns>
        private static CoreCursorType GetCursor(CursorIcon cursor)
        {
            // Icons with no case here fall back to the arrow.
            return cursor switch
            {
                CursorIcon.Hand => CoreCursorType.Hand,
                CursorIcon.IBeam => CoreCursorType.IBeam,
                CursorIcon.Cross => CoreCursorType.Cross,
                CursorIcon.Arrow => CoreCursorType.Arrow,
                CursorIcon.SizeAll => CoreCursorType.SizeAll,
                CursorIcon.Wait => CoreCursorType.Wait,
                _ => CoreCursorType.Arrow
            };
        }
    }
}
