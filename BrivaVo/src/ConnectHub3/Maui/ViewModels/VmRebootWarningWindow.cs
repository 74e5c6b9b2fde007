/*
 * Drives a restart-warning popup: Initialize sets the button looks and starts a background loop
 * that counts down from sixty minutes, restarting the app through RebootApp.Execute when the count
 * runs out. The constructor first scales every layout size by the display density. The Reboot and
 * Cancel commands both set the shared stop flag that the loop checks each time it wakes.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Platform;
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;


public partial class VmRebootWarningWindow : ViewModel
{
   /// <summary>説明文</summary>
   [ObservableProperty] string _description = string.Empty;

   /// <summary>再起動ボタンの色</summary>
   [ObservableProperty] object _rebootButtonColor = Colors.Transparent;

   /// <summary>再起動ボタンの文言</summary>
   [ObservableProperty] string _rebootButtonStr = string.Empty;

   /// <summary>キャンセルボタンの色</summary>
   [ObservableProperty] object _cancelButtonColor = Colors.Transparent;

   /// <summary>大サイズ</summary>
   [ObservableProperty] double _size3L = 50;

   /// <summary>中大サイズ</summary>
   [ObservableProperty] double _sizeLL = 40;

   /// <summary>中サイズ</summary>
   [ObservableProperty] double _sizeL = 30;

   /// <summary>中小サイズ</summary>
   [ObservableProperty] double _sizeM = 20;

   /// <summary>小サイズ</summary>
   [ObservableProperty] double _sizeS = 10;

   /// <summary>ボタンの高さ</summary>
   [ObservableProperty] double _buttonHeight = 30;

   /// <summary>ボタンの横幅</summary>
   [ObservableProperty] double _buttonWidth = 150;

   /// <summary>ボタンのフォントサイズ</summary>
   [ObservableProperty] double _buttonFontSize = 18;

   /// <summary>説明文のエリアの高さ</summary>
   [ObservableProperty] double _descriptionAreaHeight = 190;

   /// <summary>説明文のエリアの横幅</summary>
   [ObservableProperty] double _descriptionAreaWidth = 550;

   /// <summary>マージン1</summary>
   [ObservableProperty] Thickness _margin1 = new(0, 20, 0, 0);



   /// <summary>経過時間表示タイマー割込み停止フラグ</summary>
   private bool _isStoppedTimer = false;

   /// <summary>
   /// Caller's callback, run only by the Cancel command.
   /// </summary>
   private Action NotifyCanceled;



   #region Constructors

   public VmRebootWarningWindow(Action notifyCanceled)
   {
      NotifyCanceled = notifyCanceled;
      // 画面サイズをアップデートする
      this.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
   }

   #endregion Constructors



   #region Methods

   /// <summary>
   /// ウィンドウが開かれた時に実行
   /// </summary>
   public void Initialize()
   {
      RebootButtonColor = "#4472C4";
      RebootButtonStr = Properties.Resources.RebootWarningWindow_RebootButton;
      CancelButtonColor = Colors.Gray;

      int remainingMinutes = 60;
      // The countdown loop runs off the calling thread, so Initialize returns at once.
      Task.Run(async () =>
      {
         Description = string.Format(Properties.Resources.RebootWarningWindow_Description, remainingMinutes);
         while (true)
         {
            // タイマーの表示更新をしなくする停止フラグを見て停止する
            if (_isStoppedTimer)
            {
               break;
            }

            remainingMinutes--;

            // Each pass lowers the count and then waits a minute, so after sixty waits the count
            // goes from 0 to -1 and the restart runs.
            if (remainingMinutes < 0)
            {
               RebootApp.Execute();
            }

            Description = string.Format(Properties.Resources.RebootWarningWindow_Description, remainingMinutes);
            // Each step of the count lasts one minute.
            await Task.Delay(1000 * 60);
         }
      });
   }



   /// <summary>
   /// Divides each base size by the density, e.g. a density of 2.0 gives a 75-wide, 15-high button.
   /// </summary>
   public void UpdateContentsSize(double density)
   {
      this.Size3L = (50.0 / density);
      this.SizeLL = (40.0 / density);
      this.SizeL = (30.0 / density);
      this.SizeM = (20.0 / density);
      this.SizeS = (10.0 / density);
      this.ButtonHeight = (30.0 / density);
      this.ButtonWidth = (150.0 / density);
      this.ButtonFontSize = (18.0 / density);
      this.DescriptionAreaHeight = (190.0 / density);
      this.DescriptionAreaWidth = (550.0 / density);

      // Uses the already scaled SizeM, so it must come after that assignment.
      this.Margin1 = new Thickness(0, this.SizeM, 0, 0);
   }

   #endregion Methods



   #region Commands from user.

   [RelayCommand]
   private void Reboot()
   {
      // タイマーの表示更新をしなくする停止フラグを引く
      _isStoppedTimer = true;
      RebootApp.Execute();
   }

   [RelayCommand]
   private void Cancel(Popup popup)
   {
      _isStoppedTimer = true;
      // The countdown is stopped before the caller is told, and the popup closes with a null
      // result.
      NotifyCanceled.Invoke();
      popup.Close(null);
   }

   #endregion Commands from user.
}
