/*
 * Contract for a USB driver picker view, exposing its list of driver names, a selected index and a
 * driver name string.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using static BrivaVo.ConnectHub3.Maui.ViewModels.VmRegisterPrinterView;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
	public interface IUSBDriverPicker : IView
	{
		public ObservableCollection<DriverName> USBDriverList { get; set; }

		public int SelectedDriverIndex { get; set; }

		public string PrinterDriverName { get; set; }
	}
}
