/*
 * A Button that carries two extra bindable image sources, one for the normal state and one for the
 * disabled state. This class only stores them, each defaulting to null, and never chooses between
 * them itself.
 */
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
    public class ImageTextButton : Button
    {
        public static readonly BindableProperty DisableImageSourceProperty = BindableProperty.Create(nameof(DisableImageSource), typeof(ImageSource), typeof(ImageTextButton));
        public ImageSource DisableImageSource
        {
            get => (ImageSource)GetValue(DisableImageSourceProperty);
            set => SetValue(DisableImageSourceProperty, value);
        }

        public static readonly BindableProperty NormalImageSourceProperty = BindableProperty.Create(nameof(NormalImageSource), typeof(ImageSource), typeof(ImageTextButton));
        public ImageSource NormalImageSource
        {
            get => (ImageSource)GetValue(NormalImageSourceProperty);
            set => SetValue(NormalImageSourceProperty, value);
        }
    }
}
