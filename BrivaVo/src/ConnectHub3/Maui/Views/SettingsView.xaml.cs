/*
 * Settings of one printer, shown in the main page's overview pane: binds it to VmSettingsView,
 * which gets the close action and two alert callbacks (a message, and a question answered true
 * for accept) shown on the current page on the UI thread. Display density changes are passed on.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class SettingsView : ContentView
{
    private readonly VmSettingsView _viewModel;

    public SettingsView(PrinterModel model, Action close)
    {
        InitializeComponent();
        _viewModel = new VmSettingsView(model, close,
            (title, message, cancel) => Dispatcher.Dispatch(async () =>
            {
                if (Application.Current?.MainPage is Page page)
                {
                    await page.DisplayAlert(title, message, cancel);
                }
            }),
            (title, message, accept, cancel) => Dispatcher.DispatchAsync(() =>
                Application.Current?.MainPage is Page page ? page.DisplayAlert(title, message, accept, cancel) : Task.FromResult(false)));
        BindingContext = _viewModel;
        DeviceDisplay.MainDisplayInfoChanged += (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
    }
}
