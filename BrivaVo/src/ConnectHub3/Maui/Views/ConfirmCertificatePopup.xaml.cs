/*
 * Shows a device's certificate details in a fixed-size popup whose view model receives the popup
 * and the certificate JSON. The constructor routes the view model's alert action through the UI
 * dispatcher, initializes the view model, then scales the popup by display density. On a display
 * change the size is recomputed from a base of 550, and the new density is passed to the view
 * model.
 */
#nullable disable
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json.Linq;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class ConfirmCertificatePopup : Popup
{
    // このポップアップウィンドウで使用するViewModel
    private readonly VmConfirmCertificatePopup ViewModel;

    // Machine Id
    public string Machineid { get; set; } = string.Empty;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ConfirmCertificatePopup(JObject certInfo)
    {
        // XAMLで定義済みのコンポーネントを初期化
        InitializeComponent();

        // このポップアップのViewModelの生成
        ViewModel = new VmConfirmCertificatePopup(this, certInfo);

        // ViewModelをバインディング
        this.BindingContext = ViewModel;

        // アラートをユーティリティから呼ぶためのActionを設定
        ViewModel._displayAlert = async (title, message, cancel) => await Dispatcher.DispatchAsync(async () => {
            if (Application.Current == null || Application.Current.MainPage == null)
            {
                // With no main page the alert is dropped silently, and the awaiting caller still
                // completes.
                return;
            }
            // モーダルを出すと後ろのモーダルが表示されたままの状態になるので少し待機する
            await Task.Delay(100);
            await Application.Current.MainPage.DisplayAlert(title, message, cancel);
        });

        ViewModel.Initialize();
        // Copied once after Initialize, so later changes to the view model's value do not reach
        // this property.
        this.Machineid = ViewModel.Machineid;

        var density = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
        // Divides the XAML size of 550,550 by the display density, so 550 at density 1.5 becomes
        // about 366.7.
        Size = new Size(Size.Width / density, Size.Height/density);

        Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayChanged;
        Closed += (s, e) => Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayChanged;
    }

    private void OnOkButtonPointerEnterd(object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        ViewModel.OkButtonColor = "#7F9FD6"; // 色を変更
    }

    private void OnOkButtonPointerExited(object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        ViewModel.OkButtonColor = "#4472C4"; // 色を元に戻す
    }

    private void OnCancelButtonPointerEnterd(object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        ViewModel.CancelButtonColor = "#a4a4a4"; // 色を変更
    }

    private void OnCancelButtonPointerExited(object sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        ViewModel.CancelButtonColor = Colors.Gray; // 色を元に戻す
    }

    private void OnMainDisplayChanged(object sender, Microsoft.Maui.Devices.DisplayInfoChangedEventArgs e)
    {
        // Starts from the literal 550 rather than the current Size so repeated changes don't
        // compound; density 2 gives 275.
        Size = new Size(550 / e.DisplayInfo.Density, 550/e.DisplayInfo.Density);
        ViewModel.UpdateContentsSize(e.DisplayInfo.Density);
    }
}
