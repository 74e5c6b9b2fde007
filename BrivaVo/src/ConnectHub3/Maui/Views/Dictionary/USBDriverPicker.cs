/*
 * Cross-platform view holding three bindable properties, the driver list, the selected index and
 * the selected driver name. The platform handler reads these into its control and writes them back
 * on selection; the view has no behaviour of its own.
 */
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
    public class USBDriverPicker : View, IUSBDriverPicker
    {

        /// <summary>
        /// USBドライバ名リストのバインド用プロパティ
        /// </summary>
        public static readonly BindableProperty USBDriverListProperty = BindableProperty.Create(
            nameof(USBDriverList), typeof(ObservableCollection<VmRegisterPrinterView.DriverName>), typeof(USBDriverPicker), new ObservableCollection<VmRegisterPrinterView.DriverName>());
        /// <summary>
        /// The default collection is created once in BindableProperty.Create and shared by every
        /// picker that is not given its own list.
        /// </summary>
        public ObservableCollection<VmRegisterPrinterView.DriverName> USBDriverList
        {
            get => (ObservableCollection<VmRegisterPrinterView.DriverName>)GetValue(USBDriverListProperty);
            set => SetValue(USBDriverListProperty, value);
        }

        /// <summary>
        /// -1 means no driver is selected.
        /// </summary>
        public static readonly BindableProperty SelectedDriverIndexProperty = BindableProperty.Create(
        nameof(SelectedDriverIndex), typeof(int), typeof(USBDriverPicker), -1);

        public int SelectedDriverIndex
        {
            get => (int)GetValue(SelectedDriverIndexProperty);
            set => SetValue(SelectedDriverIndexProperty, value);
        }

        /// <summary>
        /// Stays empty while no driver is selected.
        /// </summary>
        public static readonly BindableProperty PrinterDriverNameProperty = BindableProperty.Create(
        nameof(PrinterDriverName), typeof(string), typeof(USBDriverPicker), string.Empty);

        public string PrinterDriverName
        {
            get => (string)GetValue(PrinterDriverNameProperty);
            set => SetValue(PrinterDriverNameProperty, value);
        }
        public USBDriverPicker()
        {
        }
    }
}
