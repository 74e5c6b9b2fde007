/*
 * Code-behind of the welcome page (the Shell's start page): binds it to VmWelcomePage, gives the
 * view model the popup delegates (the sign-in popup is awaited and closes with true or false) and
 * passes display density changes on.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class WelcomePage : ContentPage
{
    private readonly VmWelcomePage _viewModel;

    public WelcomePage()
    {
        InitializeComponent();
        _viewModel = new VmWelcomePage();
        _viewModel.ShowPopup = async popup => await this.ShowPopupAsync(popup) is true;
        _viewModel.ClosePopup = popup => popup.Close();
        BindingContext = _viewModel;
        DeviceDisplay.MainDisplayInfoChanged += (sender, e) => _viewModel.UpdateContentsSize(e.DisplayInfo.Density);
    }
}
