/*
 * Popup listing the USB printer drivers the cloud offers for download: binds it to
 * VmDirverDownloadWindow, gives it the browser for the links (before the list is fetched, as each
 * item keeps the action it was built with) and the close action, then fetches the list.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class DriverDownloadWindow : Popup
{
    private readonly VmDirverDownloadWindow _viewModel;

    public DriverDownloadWindow()
    {
        InitializeComponent();
        _viewModel = new VmDirverDownloadWindow();
        _viewModel.OpenDownloadLink = url => Dispatcher.Dispatch(async () => await Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred));
        _viewModel.CloseWindow = () => Close();
        BindingContext = _viewModel;
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Closed += (_, _) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
        _ = _viewModel.Initialize();
    }
}
