/*
 * Builds the popup's view model from the given accessor and flag, binds the markup to it, and
 * sizes the popup so it stays 650 by 460 physical pixels at any display scaling. The pointer
 * handlers only change colours or underlining on the view model, and the markup binds those values
 * to the two buttons and the details link. A display-change subscription repeats the sizing and
 * passes the new density to the view model.
 */
using CommunityToolkit.Maui.Views;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class ActivateVWJobBackupPopup : Popup
{
    public readonly ViewModels.VmActivateVWJobBackupPopup viewmodel;

    public ActivateVWJobBackupPopup(Common.Interface.ILocalResourceAccessor accessor, Utility.BoolWrapper isShown) : base()
    {
        InitializeComponent();

        viewmodel = new(this, accessor, isShown);
        // Initialize runs before BindingContext is set, so the first binding pass reads
        // initialized values.
        viewmodel.Initialize();

        BindingContext = viewmodel;

        // Dividing pixels by density gives device-independent units, e.g. density 1.5 gives 433.3
        // by 306.7.
        var density = DeviceDisplay.MainDisplayInfo.Density;
        this.Size = new Size(650 / density, 460 / density);

        // Keeps popup and content sizes in step when scaling changes while the popup is open.
        DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayChanged;
        Closed += (_, _) => DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayChanged;
    }

    /// <summary>
    /// 許可ボタンのポインタが入った時
    /// </summary>
    void OnAllowButtonPointerEnterd(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.AllowButtonColor = "#7F9FD6";
    }

    /// <summary>
    /// 許可ボタンのポインタが出てった時
    /// </summary>
    void OnAllowButtonPointerExited(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.AllowButtonColor = "#4472C4";
    }

    /// <summary>
    /// 許可しないボタンのポインタが入った時
    /// </summary>
    void OnNotAllowButtonPointerEnterd(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.NotAllowButtonColor = "#a4a4a4";
    }

    /// <summary>
    /// 許可しないボタンのポインタが出て行った時
    /// </summary>
    void OnNotAllowButtonPointerExited(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.NotAllowButtonColor = Colors.Gray;
    }

    void OnDetailsPointerEnterd(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.DetailsTextDecorations = TextDecorations.Underline;
    }

    void OnDetailsPointerExited(System.Object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        viewmodel.DetailsTextDecorations = TextDecorations.None;
    }

    /// <summary>
    /// コントロールの色を取得する
    /// </summary>
    object GetControlColor()
    {
        // ライトモード
        if (Application.Current?.UserAppTheme == AppTheme.Light)
        {
            return "#E2E2E2";
        }

        // ダークモード
        if (Application.Current?.UserAppTheme == AppTheme.Dark)
        {
            return "#595959";
        }

        // OS依存
        if (Application.Current?.RequestedTheme == AppTheme.Light)
        {
            return "#E2E2E2";
        }

        // Also reached when the user theme is unset and the OS reports Dark or an unspecified
        // theme.
        return "#595959";
    }

    /// <summary>
    /// ディスプレイの変更を反映
    /// </summary>
    void OnMainDisplayChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        this.Size = new Size(650 / e.DisplayInfo.Density, 460 / e.DisplayInfo.Density);
        // The view model rescales its bound content sizes to the same density.
        viewmodel.UpdateContentsSize(e.DisplayInfo.Density);
    }
}
