/*
 * Code-behind for a settings view that binds its XAML to its own view model and drives that model
 * from UI events. The pointer enter and exit handlers on the two link buttons write either a
 * theme-dependent colour or transparency into view-model properties, and the buttons'
 * BackgroundColor bindings read those properties. A main-display subscription passes the new
 * density to the view model so that bound sizes and spacing can follow it.
 */
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views
{
    /// <summary>
    /// ライセンスの設定画面
    /// </summary>
    public partial class LicensesSettingsContent : ContentView
    {
        /// <summary>
        /// 画面情報にアクセスするためのプロパティ
        /// </summary>
        public readonly VmLicensesSettingsContent _context;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LicensesSettingsContent()
        {
            this.InitializeComponent();

            // Every XAML binding (spacing, text sizes, colours, commands) resolves against this
            // instance once it becomes the BindingContext.
            this._context = new VmLicensesSettingsContent();
            this.BindingContext = this._context;

            // Only display changes after construction reach the view model through this handler.
            DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayChanged;
            this.Loaded += (s, e) =>
            {
                DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayChanged;
                DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayChanged;
            };
            this.Unloaded += (s, e) => DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayChanged;
        }

        /// <summary>
        /// 文字コントロールの基本色
        /// </summary>
        /// <returns></returns>
        private static dynamic GetControlColor()
        {
            // An explicit UserAppTheme wins, and the system RequestedTheme is used only when it is
            // unspecified; for example, Unspecified with a dark system gives "#E2E2E2". If
            // Application.Current is null, every comparison fails and the light colour is
            // returned.
            if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                // ダーク
                return "#E2E2E2";
            }
            else if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                // ライト
                return "#595959";
            }
            else if (Application.Current?.RequestedTheme == AppTheme.Dark)
            {
                // ダーク
                return "#E2E2E2";
            }
            else
            {
                // ライト
                return "#595959";
            }
        }

        /// <summary>
        /// ライセンスリンクにポインターが入った場合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLisenceLinkPointerEntered(object? sender, PointerEventArgs e)
        {
            this._context.LisenceLinkBackGroundColor = GetControlColor();
        }

        /// <summary>
        /// ライセンスリンクからポインターが出た場合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLisenceLinkPointerExited(object? sender, PointerEventArgs e)
        {
            // Resetting to transparent on exit leaves only the button under the pointer
            // highlighted.
            this._context.LisenceLinkBackGroundColor = Colors.Transparent;
        }

        /// <summary>
        /// ポリシーリンクにポインターが入った場合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPolicyLinkPointerEntered(object? sender, PointerEventArgs e)
        {
            this._context.PolicyLinkBackGroundColor = GetControlColor();
        }

        /// <summary>
        /// ポリシーリンクからポインターが出た場合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPolicyLinkPointerExited(object? sender, PointerEventArgs e)
        {
            this._context.PolicyLinkBackGroundColor = Colors.Transparent;
        }

        /// <summary>
        /// 画面情報の変更時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMainDisplayChanged(object? sender, DisplayInfoChangedEventArgs e)
        {
            // 画面のコントロールのサイズ更新
            this._context.UpdateContentsSize(e.DisplayInfo.Density);
        }
    }
}
