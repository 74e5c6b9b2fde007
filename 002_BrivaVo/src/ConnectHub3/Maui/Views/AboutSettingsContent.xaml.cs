/*
 * About part of the app settings: binds it to VmAboutSettingsContent (version, copyright, help
 * link), tints the help link while the pointer is over it (as the What's new link does) and
 * rescales contents when the display density changes.
 */
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class AboutSettingsContent : ContentView
{
    private readonly VmAboutSettingsContent _context;

    public AboutSettingsContent()
    {
        InitializeComponent();
        _context = new VmAboutSettingsContent();
        BindingContext = _context;
        DeviceDisplay.MainDisplayInfoChanged += (sender, e) => _context.UpdateContentsSize(e.DisplayInfo.Density);
    }

    private void OnHelpLinkPointerEntered(object? sender, PointerEventArgs e)
    {
        var theme = Application.Current?.UserAppTheme is AppTheme.Light or AppTheme.Dark
            ? Application.Current.UserAppTheme
            : Application.Current?.RequestedTheme;
        _context.HelpLinkBackGroundColor = theme == AppTheme.Light ? Theme.LightContentBackgroundColor : Theme.DarkContentBackgroundColor;
    }

    private void OnHelpLinkPointerExited(object? sender, PointerEventArgs e)
    {
        _context.HelpLinkBackGroundColor = Colors.Transparent;
    }
}
