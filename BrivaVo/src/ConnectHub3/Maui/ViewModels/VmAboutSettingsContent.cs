using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

public partial class VmAboutSettingsContent : ViewModel
{
    private string aboutUrl;

    public VmAboutSettingsContent()
    {
        aboutUrl = Properties.Resources.HelpUrl;
        VersionString = GetType().Assembly.GetName().Version?.ToString(3) ?? "3.0.0";
        CopyrightString = (Assembly.GetExecutingAssembly().GetCustomAttributes(
                typeof(AssemblyCopyrightAttribute), false).FirstOrDefault() as AssemblyCopyrightAttribute)?
            .Copyright ?? string.Empty;
        // This call overwrites the field initializers below, so the bound sizes always reflect the
        // main display's density.
        UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    [ObservableProperty]
    private string _versionString = string.Empty;

    [ObservableProperty]
    private string _copyrightString = string.Empty;

    [ObservableProperty]
    private object _helpLinkBackGroundColor = Colors.Transparent;

    #region Display text size
    /// <summary>
    /// These initial values equal the base values in UpdateContentsSize, matching what density 1
    /// would produce.
    /// </summary>
    [ObservableProperty]
    private double _textSizeLL = 30;

    [ObservableProperty]
    private double _textSizeL = 25;

    [ObservableProperty]
    private double _textSizeM = 20;

    [ObservableProperty]
    private double _textSizeS = 15;

    [ObservableProperty]
    private double _spaceLLL = 70;

    [ObservableProperty]
    private double _spaceLL = 50;

    [ObservableProperty]
    private double _spaceL = 40;

    [ObservableProperty]
    private double _spaceM = 30;

    [ObservableProperty]
    private double _spaceS = 20;

    [ObservableProperty]
    private double _spaceSS = 10;
    #endregion

    /// <summary>
    /// Each size is its base value divided by density, so density 2 gives TextSizeLL 15 and
    /// SpaceLLL 35. Values always start from the literals, so repeated calls don't compound.
    /// </summary>
    public void UpdateContentsSize(double density)
    {
        TextSizeLL = 30 / density;
        TextSizeL = 25 / density;
        TextSizeM = 20 / density;
        TextSizeS = 15 / density;
        SpaceLLL = 70 / density;
        SpaceLL = 50 / density;
        SpaceL = 40 / density;
        SpaceM = 30 / density;
        SpaceS = 20 / density;
        SpaceSS = 10 / density;
    }

    /// <summary>
    /// The toolkit generates an async command named OpenAboutCommand from this method for binding.
    /// </summary>
    [RelayCommand]
    public async Task OpenAbout()
    {
        await Task.Delay(100);
        // The environment variable, when set, replaces the built-in check address; without a
        // connection the command does nothing.
        if (await Network.IsConnectedNetwork(new HttpClient() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204") }))
        {
            // Any failure to launch the browser is swallowed, so the command never throws.
            try
            {
                await Browser.Default.OpenAsync(aboutUrl);
            }
            catch { }
        }
    }
}
