/*
 * Code-behind of the main page: binds it to VmMainPage and gives the view model the view's side of
 * its delegates (popups, the overview pane, pinning, carousel moves, page switches, browser and
 * theme, the register-printer and app settings views, the update and reboot popups) before
 * Initialize, which AppShell calls after each navigation here, builds the printer list. List
 * items get their context menu when bound; the search box filters the list.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.Services;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.ViewModels.MainPage;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class MainPage : ContentPage
{
    private readonly VmMainPage _viewModel;

    public MainPage()
    {
        InitializeComponent();
        _viewModel = new VmMainPage();
        _viewModel.ShowPopup = popup => Dispatcher.Dispatch(() => this.ShowPopup(popup));
        _viewModel.ClosePopup = popup => popup.Close();
        _viewModel.AddPinnedKey = async machineid =>
        {
            if (!_viewModel.pinnedKeys.Contains(machineid))
            {
                _viewModel.pinnedKeys.Add(machineid);
            }
            await _viewModel.UpdatePrinterList(null, changedPinned: true);
        };
        _viewModel.RemovePinnedKey = async machineid =>
        {
            _viewModel.pinnedKeys.Remove(machineid);
            await _viewModel.UpdatePrinterList(null, changedPinned: true);
        };
        _viewModel.ShowOverviewContentView = view => OverviewContent.Content = view;
        _viewModel.OpenOverView = view =>
        {
            OverviewContent.Content = view;
            _viewModel.OverviewFocused = true;
        };
        _viewModel.CarouselNext = _viewModel.NextClicked;
        _viewModel.CarouselPrev = _viewModel.PrevClicked;
        _viewModel.OpenWhatsNewInBrowser = OpenInBrowser;
        _viewModel.ShowWhatsNew = OpenInBrowser;
        _viewModel.ChangedUserAppTheme = theme =>
        {
            if (Application.Current != null)
            {
                Application.Current.UserAppTheme = theme;
            }
        };
        _viewModel.OpenMainWindow = () => ServiceProvider.GetService<ITrayService>()?.OpenWindow();
        _viewModel.ShowCarouselFromList = machineid => _viewModel.ShowSelectedPrinter(machineid);
        _viewModel.ReloadCarouselView = machineid => _viewModel.ReloadCarousel(machineid);
        _viewModel.SwitchPage = route => Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync(route));
        _viewModel.ShowCertConfirmWindow = certInfo => Dispatcher.Dispatch(() => this.ShowPopup(new ConfirmCertificatePopup(certInfo)));
        _viewModel.CreateRegisterPrinterWindow = close =>
        {
            _viewModel.MainPageOverviewContentView = new RegisterPrinterView(close);
            return true;
        };
        _viewModel.CreateSettingsWindow = close =>
        {
            _viewModel.MainPageOverviewContentView = new AppSettingsView(close, _viewModel.ChangedUserAppTheme);
            return true;
        };
        _viewModel.ShowUpdateWindow = onClosed => Dispatcher.Dispatch(() => this.ShowPopup(new CheckUpdateWindow(onClosed)));
        _viewModel.ShowRebootWarningWindow = onCanceled => Dispatcher.Dispatch(() => this.ShowPopup(new RebootWarningWindow(onCanceled)));
        // The app settings save when the overview pane closes (its own OK or the pane's close button).
        _viewModel.PropertyChanged += async (sender, e) =>
        {
            if (e.PropertyName == nameof(VmMainPage.OverviewFocused) && !_viewModel.OverviewFocused && OverviewContent.Content is AppSettingsView settings)
            {
                await settings.SaveSettings();
            }
        };
        BindingContext = _viewModel;
        DeviceDisplay.MainDisplayInfoChanged += (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
    }

    public async Task Initialize()
    {
        await _viewModel.Initialize();
    }

    private void OpenInBrowser(string url)
    {
        Dispatcher.Dispatch(async () => await Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred));
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        _ = _viewModel.UpdatePrinterList(e.NewTextValue ?? string.Empty);
    }

    private void OnListItemBindingContextChanged(object? sender, EventArgs e)
    {
        if (sender is ImageButton button && button.BindingContext is PrinterListItem)
        {
            _viewModel.CreateContextMenuForMachine(button);
        }
    }
}
