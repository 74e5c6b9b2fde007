/*
 * Holds the bindable state for an IP-address entry control: the address, a read-only flag, a
 * first-segment focus flag, and sizing values for the form, dots and segments. Every property is
 * registered TwoWay by default, so a binding that names no mode also carries changes made on the
 * control side back to its source. The class adds no behaviour beyond storing these values.
 */
using Microsoft.Maui.Controls;
using System.Net;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
    public class IPAddressInputForm : View, IIPAddressInputForm
    {
        /// <summary>
        /// The default IPAddress is a single instance built from four bytes when the property is
        /// registered. It is therefore shared by every form that never sets the address, and the
        /// getter returns null only if null is assigned.
        /// </summary>
        public static readonly BindableProperty IPAddressProperty = BindableProperty.Create(nameof(IPAddress), typeof(IPAddress), typeof(IPAddressInputForm), new IPAddress([0x00, 0x00, 0x00, 0x00]), defaultBindingMode: BindingMode.TwoWay);
        public IPAddress IPAddress
        {
            get { return (IPAddress)GetValue(IPAddressProperty); }
            set { SetValue(IPAddressProperty, value); }
        }

        /// <summary>
        /// Defaults to false, so the form accepts edits until a binding or setter turns this on.
        /// </summary>
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(IPAddressInputForm), false, defaultBindingMode: BindingMode.TwoWay);
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// The sizing defaults are: form 50, dot 10, segment font 15, segment height and width 10,
        /// and segment padding 0. They are plain doubles with no validation, so zero or negative
        /// values are stored as given.
        /// </summary>
        public static readonly BindableProperty FormSizeProperty = BindableProperty.Create(nameof(FormSize), typeof(double), typeof(IPAddressInputForm), 50d, defaultBindingMode: BindingMode.TwoWay);
        public double FormSize
        {
            get { return (double)GetValue(FormSizeProperty); }
            set { SetValue(FormSizeProperty, value); }
        }

        public static readonly BindableProperty DotSizeProperty = BindableProperty.Create(nameof(DotSize), typeof(double), typeof(IPAddressInputForm), 10d, defaultBindingMode: BindingMode.TwoWay);
        public double DotSize
        {
            get { return (double)GetValue(DotSizeProperty); }
            set { SetValue(DotSizeProperty, value); }
        }

        public static readonly BindableProperty SegmentFontSizeProperty = BindableProperty.Create(nameof(SegmentFontSize), typeof(double), typeof(IPAddressInputForm), 15d, defaultBindingMode: BindingMode.TwoWay);
        public double SegmentFontSize
        {
            get { return (double)GetValue(SegmentFontSizeProperty); }
            set { SetValue(SegmentFontSizeProperty, value); }
        }

        public static readonly BindableProperty SegmentHeightProperty = BindableProperty.Create(nameof(SegmentHeight), typeof(double), typeof(IPAddressInputForm), 10d, defaultBindingMode: BindingMode.TwoWay);
        public double SegmentHeight
        {
            get { return (double)GetValue(SegmentHeightProperty); }
            set { SetValue(SegmentHeightProperty, value); }
        }

        public static readonly BindableProperty SegmentWidthProperty = BindableProperty.Create(nameof(SegmentWidth), typeof(double), typeof(IPAddressInputForm), 10d, defaultBindingMode: BindingMode.TwoWay);
        public double SegmentWidth
        {
            get { return (double)GetValue(SegmentWidthProperty); }
            set { SetValue(SegmentWidthProperty, value); }
        }

        public static readonly BindableProperty SegmentPaddingProperty = BindableProperty.Create(nameof(SegmentPadding), typeof(double), typeof(IPAddressInputForm), 0d, defaultBindingMode: BindingMode.TwoWay);
        public double SegmentPadding
        {
            get { return (double)GetValue(SegmentPaddingProperty); }
            set { SetValue(SegmentPaddingProperty, value); }
        }

        /// <summary>
        /// Because this flag is TwoWay by default, a value written to it on the control side is
        /// also pushed back to a bound view-model property.
        /// </summary>
        public static readonly BindableProperty IsFocusedFirstSegmentProperty = BindableProperty.Create(nameof(IsFocusedFirstSegment), typeof(bool), typeof(IPAddressInputForm), false, defaultBindingMode: BindingMode.TwoWay);
        public bool IsFocusedFirstSegment
        {
            get { return (bool)GetValue(IsFocusedFirstSegmentProperty); }
            set { SetValue(IsFocusedFirstSegmentProperty, value); }
        }
    }
}
