/*
 * Code-behind for the release-notes settings panel. It creates its own view model as binding
 * context, tints the link button while the pointer is over it, and rescales contents when display
 * density changes. Settings are saved only when Finalize is awaited.
 */
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class WhatsNewSettingsContent : ContentView
{
	public readonly VmWhatsNewSettingsContent _context;

	public WhatsNewSettingsContent()
	{
		InitializeComponent();
		_context = new VmWhatsNewSettingsContent();
		BindingContext = _context;
		_context.Initialize();
		DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayChanged;
	}

	public async Task Finalize()
	{
		DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayChanged;
		await _context.SaveSettings();
	}

	/// <summary>
	/// An explicit UserAppTheme wins. When it is neither Light nor Dark, the system RequestedTheme
	/// decides. Anything other than Light, including having no current Application, gives the dark
	/// colour.
	/// </summary>
	internal static object GetControlColor()
	{
		if (Application.Current?.UserAppTheme == AppTheme.Light)
		{
			return Theme.LightContentBackgroundColor!;
		}
		if (Application.Current?.UserAppTheme == AppTheme.Dark)
		{
			return Theme.DarkContentBackgroundColor!;
		}
		if (Application.Current?.RequestedTheme == AppTheme.Light)
		{
			return Theme.LightContentBackgroundColor!;
		}

		return Theme.DarkContentBackgroundColor!;
	}

	private void OnWhatsNewLinkPointerEntered(object sender, PointerEventArgs e)
	{
		_context.WhatsNewLinkBackGroundColor = GetControlColor();
	}

	/// <summary>
	/// Setting Transparent removes the hover tint, because the button's background is bound to this
	/// view-model property.
	/// </summary>
	private void OnWhatsNewLinkPointerExited(object sender, PointerEventArgs e)
	{
		_context.WhatsNewLinkBackGroundColor = Colors.Transparent;
	}

	private void OnMainDisplayChanged(object? sender, DisplayInfoChangedEventArgs e)
	{
		_context.UpdateContentsSize(e.DisplayInfo.Density);
	}
}
