/*
 * Defines an attached Cursor property for any MAUI element; each value change is forwarded to
 * SetCustomCursor with the element's own MauiContext, or with the main page's when the element has
 * no handler yet.
 */
using Microsoft.Maui.Controls;
#if WINDOWS
using BrivaVo.ConnectHub3.Maui.Platforms.Windows;
#endif
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui;

public class CursorBehavior
{
    public static readonly BindableProperty CursorProperty =
        BindableProperty.CreateAttached("Cursor", typeof(CursorIcon), typeof(CursorBehavior), CursorIcon.Arrow, BindingMode.OneWay, null, CursorChanged, null, null, null);

    private static void CursorChanged(BindableObject bindable, object oldvalue, object newvalue)
    {
        if (bindable is VisualElement element)
        {
            var mauiContext = element.Handler?.MauiContext ?? Microsoft.Maui.Controls.Application.Current?.MainPage?.Handler?.MauiContext;
            if (mauiContext is null)
            {
                return;
            }

            // If neither context exists, the change is dropped above; setting the default Arrow
            // again does not trigger the callback, because it runs only when the value actually
            // changes.
#if WINDOWS
            element.SetCustomCursor((CursorIcon)newvalue, mauiContext);
#endif
        }
    }

    public static CursorIcon GetCursor(BindableObject view)
    {
        return (CursorIcon)view.GetValue(CursorProperty)!;
    }

    public static void SetCursor(BindableObject view, CursorIcon value)
    {
        view.SetValue(CursorProperty, value);
    }
}
