/*
 * Provides density-scaled text sizes and spacings for binding, plus two commands that open the
 * licence or policy address in the browser. The constructor loads both addresses from resources
 * and scales to the main display, and UpdateContentsSize can rescale later. Each command waits 100
 * ms, then opens its page only when Network.IsConnectedNetwork returns true.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Net.Http;
using BrivaVo.ConnectHub3.Core.Utility;

using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

public partial class VmLicensesSettingsContent : ViewModel
{
    /// <summary>
    /// Set once in the constructor and passed to the browser unchanged.
    /// </summary>
    private string _licenseUrl;
    private string _policyUrl;

    [ObservableProperty]
    private object _lisenceLinkBackGroundColor = Colors.Transparent;

    [ObservableProperty]
    private object _policyLinkBackGroundColor = Colors.Transparent;

    /// <summary>
    /// These starting values match UpdateContentsSize at density 1, and the constructor replaces
    /// them at once.
    /// </summary>
    [ObservableProperty]
    private double _textSizeLL = 30.0;
    [ObservableProperty]
    private double _textSizeL = 25.0;
    [ObservableProperty]
    private double _textSizeM = 20.0;
    [ObservableProperty]
    private double _textSizeS = 15.0;

    [ObservableProperty]
    private double _spaceLLL = 70.0;
    [ObservableProperty]
    private double _spaceLL = 50.0;
    [ObservableProperty]
    private double _spaceL = 40.0;
    [ObservableProperty]
    private double _spaceM = 30.0;
    [ObservableProperty]
    private double _spaceS = 20.0;
    [ObservableProperty]
    private double _spaceSS = 10.0;

    public VmLicensesSettingsContent()
    {
        _licenseUrl = Properties.Resources.LicenseUrl;
        _policyUrl = Properties.Resources.PolicyUrl;

        UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    /// <summary>
    /// Divides each base value by density: at density 2, TextSizeLL becomes 30 / 2 = 15 and SpaceSS
    /// becomes 10 / 2 = 5. Density must be nonzero, because zero gives infinite sizes.
    /// </summary>
    public void UpdateContentsSize(double density)
    {
        TextSizeLL = 30.0 / density;
        TextSizeL  = 25.0 / density;
        TextSizeM  = 20.0 / density;
        TextSizeS  = 15.0 / density;

        SpaceLLL = 70.0 / density;
        SpaceLL  = 50.0 / density;
        SpaceL   = 40.0 / density;
        SpaceM   = 30.0 / density;
        SpaceS   = 20.0 / density;
        SpaceSS  = 10.0 / density;
    }

    [RelayCommand]
    public async Task OpenLicenses()
    {
        await Task.Delay(100);

        // A new HttpClient with a fixed check address goes to the check. On false the command ends
        // silently.
        if (await Network.IsConnectedNetwork(new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204") }))
        {
            // Any exception from opening the browser is swallowed, so the command still completes
            // normally.
            try
            {
                await Browser.Default.OpenAsync(_licenseUrl);
            }
            catch
            {
            }
        }
    }

    [RelayCommand]
    public async Task OpenPolicy()
    {
        await Task.Delay(100);

        // Same check and silent handling as OpenLicenses, but this opens the policy address.
        if (await Network.IsConnectedNetwork(new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204") }))
        {
            try
            {
                await Browser.Default.OpenAsync(_policyUrl);
            }
            catch
            {
            }
        }
    }
}
