/*
 * Popup warning that the app restarts for new DLLs: binds it to VmRebootWarningWindow, whose
 * Initialize starts the one-hour countdown. Restart now, or cancel (the caller's action runs).
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class RebootWarningWindow : Popup
{
    private readonly VmRebootWarningWindow _viewModel;

    public RebootWarningWindow(Action onCanceled)
    {
        InitializeComponent();
        _viewModel = new VmRebootWarningWindow(onCanceled);
        BindingContext = _viewModel;
        _viewModel.Initialize();
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Closed += (_, _) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
    }
}
