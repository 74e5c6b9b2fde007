/*
 * Sign-in popup: binds it to VmSigninFlowPopup, lets the view model read the two entries (it asks
 * from a worker thread, so the read runs on the UI thread) and focus the password entry, then
 * starts the flow at the mail address stage. It closes with true after a sign-in, false otherwise.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class SigninFlowPopup : Popup
{
    private readonly VmSigninFlowPopup _viewModel;

    public SigninFlowPopup()
    {
        InitializeComponent();
        _viewModel = new VmSigninFlowPopup(this);
        _viewModel.GetEntryText = key => Dispatcher.DispatchAsync(() =>
            (key == "password" ? PasswordEntry.Text : MailAddressEntry.Text) ?? string.Empty);
        _viewModel.SetPasswordEntryFocus = () => Dispatcher.Dispatch(() => PasswordEntry.Focus());
        BindingContext = _viewModel;
        _viewModel.Initialize();
    }
}
