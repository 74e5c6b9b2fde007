/*
 * Draws USBDriverPicker on Windows as a grid holding one fixed-width ComboBox. The mapper copies
 * the view's driver list, selected index and driver name into that ComboBox. Its SelectionChanged
 * handler writes the chosen index and the chosen driver's Name back to the view. The map methods
 * rely on the ComboBox being the grid's first child.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Models;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;
public class USBDriverPickerHandler : ViewHandler<USBDriverPicker, Grid>
{
    private const int PICKER_WIDTH = 290;
    public USBDriverPickerHandler() : base(Mapper, null)
    {


    }


    protected override Grid CreatePlatformView()
    {
        Grid grid = new Grid();
        
        // The single column is as wide as the ComboBox, so the grid does not stretch it.
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new Microsoft.UI.Xaml.GridLength(PICKER_WIDTH) });

        ComboBox picker = new ComboBox
        {
            Width = PICKER_WIDTH,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Black),
        };
        picker.SelectionChanged += (s, e) =>
        {
            if (VirtualView != null)
            {
                // Writing the index back runs MapSelectedDriverIndex, which sets the same index
                // again.
                VirtualView.SelectedDriverIndex = picker.SelectedIndex;
                var driver = (VmRegisterPrinterView.DriverName?)picker.SelectedItem;
                // With nothing selected, SelectedIndex is -1 and the name becomes empty.
                VirtualView.PrinterDriverName = driver?.Name ?? string.Empty;
            }
        };

        picker.PointerExited += (s, e) =>
        {
            picker.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Black);
        };

        grid.Children.Add(picker);
        return grid;
    }

    public static void MapUSBDriverList(USBDriverPickerHandler handler, USBDriverPicker view)
    {
        if (handler.PlatformView.Children[0] is ComboBox picker)
        {

            picker.ItemsSource = view.USBDriverList;
            // Each list item is displayed by its Name property.
            picker.DisplayMemberPath = "Name";
        }
    }
    public static void MapSelectedDriverIndex(USBDriverPickerHandler handler, USBDriverPicker view)
    {
        if (handler.PlatformView.Children[0] is ComboBox picker)
        {

            picker.SelectedIndex = view.SelectedDriverIndex;
        }
    }

    public static void MapPrinterDriverName(USBDriverPickerHandler handler, USBDriverPicker view)
    {
        if (handler.PlatformView.Children[0] is ComboBox picker)
        {
            // This sets the ComboBox's element Name; the selection is not changed.
            picker.Name = view.PrinterDriverName;
        }
    }
    /// <summary>
    /// Built on ViewMapper so base view properties are still mapped; each key is the bindable
    /// property's name.
    /// </summary>
    public static IPropertyMapper<USBDriverPicker, USBDriverPickerHandler> Mapper = new PropertyMapper<USBDriverPicker, USBDriverPickerHandler>(ViewMapper)
    {
        [nameof(USBDriverPicker.USBDriverList)] = MapUSBDriverList,
        [nameof(USBDriverPicker.SelectedDriverIndex)] = MapSelectedDriverIndex,
        [nameof(USBDriverPicker.PrinterDriverName)] = MapPrinterDriverName,

    };

}
