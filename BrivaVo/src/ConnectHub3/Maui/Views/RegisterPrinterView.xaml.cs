/*
 * Register-printer view shown in the main page's overview pane: binds it to VmRegisterPrinterView
 * with the pane's close action and alerts on the current page. Choosing a way to search starts it:
 * automatic runs the mDNS search (its stop flag is set first), USB loads the driver list (an alert
 * when the USB search plug-in is missing); the driver download link opens DriverDownloadWindow.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class RegisterPrinterView : ContentView
{
    private readonly VmRegisterPrinterView _viewModel;

    public RegisterPrinterView(Action close)
    {
        InitializeComponent();
        _viewModel = new VmRegisterPrinterView(close, ShowAlert);
        _viewModel.ShowDriverDownload = () => Dispatcher.Dispatch(() =>
        {
            if (Application.Current?.MainPage is Page page)
            {
                page.ShowPopup(new DriverDownloadWindow());
            }
        });
        BindingContext = _viewModel;
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Loaded += (s, e) =>
        {
            DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
            DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        };
        Unloaded += (s, e) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
    }

    private void ShowAlert(string title, string message, string cancel)
    {
        Dispatcher.Dispatch(async () =>
        {
            if (Application.Current?.MainPage is Page page)
            {
                await page.DisplayAlert(title, message, cancel);
            }
        });
    }

    private void OnAutoChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (e.Value)
        {
            _viewModel.IsVisibleBackButton = true;
            // The search drops its results unless this is non-null when they arrive.
            _viewModel.processingMdnsSearch = Task.CompletedTask;
            _viewModel.processingMdnsSearch = _viewModel.SearchPrinterByMDNS();
        }
    }

    private void OnNetworkChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (e.Value)
        {
            _viewModel.IsVisibleBackButton = true;
        }
    }

    private void OnUSBChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (e.Value)
        {
            _viewModel.IsVisibleBackButton = true;
            try
            {
                _viewModel.GetUSBDriverList();
            }
            catch (InvalidOperationException)
            {
                // USBPrinterSearch.dll is not loaded: no driver list.
                ShowAlert(string.Empty, Properties.Resources.PrinterNotFoundCheckConnection, "OK");
            }
        }
    }
}
