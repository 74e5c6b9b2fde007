/*
 * About part of the app settings: binds it to VmAboutSettingsContent (version, copyright, help
 * link), tints the help link while the pointer is over it (with the What's new link's colour) and
 * rescales contents when the display density changes.
 */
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
        EventHandler<DisplayInfoChangedEventArgs> displayChanged = (sender, e) => _context.UpdateContentsSize(e.DisplayInfo.Density);
        DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        Loaded += (s, e) =>
        {
            DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
            DeviceDisplay.MainDisplayInfoChanged += displayChanged;
        };
        Unloaded += (s, e) => DeviceDisplay.MainDisplayInfoChanged -= displayChanged;
    }

    private void OnHelpLinkPointerEntered(object? sender, PointerEventArgs e)
    {
        _context.HelpLinkBackGroundColor = WhatsNewSettingsContent.GetControlColor();
    }

    private void OnHelpLinkPointerExited(object? sender, PointerEventArgs e)
    {
        _context.HelpLinkBackGroundColor = Colors.Transparent;
    }
}
