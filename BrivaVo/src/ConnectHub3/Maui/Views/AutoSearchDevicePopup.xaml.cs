/*
 * Popup offering the printers the background search found: binds it to VmAutoSearchDevicePopup,
 * routes the view model's alerts to the current page on the UI thread and sizes the contents for
 * the display density.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class AutoSearchDevicePopup : Popup
{
    private readonly VmAutoSearchDevicePopup _viewModel;

    public AutoSearchDevicePopup(List<VmAutoSearchDevicePopup.CandidatePrinter> candidates)
    {
        InitializeComponent();
        _viewModel = new VmAutoSearchDevicePopup(this, candidates);
        _viewModel._displayAlert = (title, message, cancel) => Dispatcher.Dispatch(async () =>
        {
            if (Application.Current?.MainPage is Page page)
            {
                await page.DisplayAlert(title, message, cancel);
            }
        });
        _viewModel.Initialize();
        _viewModel.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        BindingContext = _viewModel;
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Closed += (_, _) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
    }
}
