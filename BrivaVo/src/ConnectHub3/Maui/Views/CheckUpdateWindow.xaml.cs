/*
 * Popup for an update notice: binds it to VmCheckUpdateWindow, which either downloads and starts
 * the hub installer or restarts the app for new DLLs. The caller's action is run when the popup
 * is cancelled. Tapping outside closes it only as the view model allows (set at open).
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class CheckUpdateWindow : Popup
{
    private readonly VmCheckUpdateWindow _viewModel;

    public CheckUpdateWindow(Action onClosed)
    {
        InitializeComponent();
        _viewModel = new VmCheckUpdateWindow(onClosed);
        _viewModel.Initialize();
        CanBeDismissedByTappingOutsideOfPopup = _viewModel.CanBeDismissedPopup;
        BindingContext = _viewModel;
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Closed += (_, _) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
    }
}
