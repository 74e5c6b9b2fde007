/*
 * View model for the welcome screen that binds button colors, the version text and layout sizes.
 * The constructor reads the app version and the display density, then shrinks every base size by
 * that density. Sign-in only works once the page has assigned the ShowPopup delegate. A true popup
 * result disables sign-up, stores the subscription plan on the account manager, navigates to the
 * splash route and re-enables sign-up. Sign-up hands straight off to the account manager.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Views;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmWelcomePage : ViewModel
    {
        /// <summary>
        /// ウィンドウ
        /// </summary>
        public Window Window { get; private set; }
        /// <summary>
        /// ポップアップ表示のデリゲート
        /// </summary>
        public Func<Popup, Task<bool>> ShowPopup { get; set; }
        /// <summary>
        /// ポップアップ閉じるのデリゲート
        /// </summary>
        public Action<Popup> ClosePopup { get; set; }

        [ObservableProperty]
        private string _signInButtonColor = "#4472C4";
        [ObservableProperty]
        private string _signUpButtonColor = "#FB6B00";
        [ObservableProperty]
        private bool _signUpEnable = true;
        [ObservableProperty]
        private string _version = "3.0.0";

        [ObservableProperty]
        private double _size3L = 50;
        [ObservableProperty]
        private double _sizeLL = 40;
        [ObservableProperty]
        private double _sizeL = 30;
        [ObservableProperty]
        private double _sizeM = 20;
        [ObservableProperty]
        private double _sizeS = 10;
        [ObservableProperty]
        private double _buttonHeight = 40;
        [ObservableProperty]
        private double _buttonWidth = 200;
        [ObservableProperty]
        private double _fontSize = 14;
        [ObservableProperty]
        private double _viewAreaHeight = 400;
        [ObservableProperty]
        private double _viewAreaWidth = 650d;
        [ObservableProperty]
        private double _firstRow = 75d;
        [ObservableProperty]
        private double _imageMargin = 15;
        [ObservableProperty]
        private Thickness _margin1 = new(20, 15, 20, 15);
        [ObservableProperty]
        private Thickness _margin2 = new(20, 0, 20, 0);
        [ObservableProperty]
        private Thickness _margin3 = new(0, 0, 20, 0);

        #region constructor

        public VmWelcomePage() : base()
        {
            Window = new();

            Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "3.0.0";

            double density = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Density;

            UpdateContentsSize(density);

        }

        #endregion
        #region functions
        /// <summary>
        /// Each value is its base size divided by density, with the same base sizes as the field
        /// initializers. Density 1.5 gives a ButtonWidth of 200/1.5 ≈ 133.3 and a FontSize of
        /// 14/1.5 ≈ 9.33. Density 1 leaves the defaults unchanged.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            Size3L = 50d / density;
            SizeLL = 40d / density;
            SizeL = 30d / density;
            SizeM = 20d / density;
            SizeS = 10d / density;
            ButtonHeight = 40d / density;
            ButtonWidth = 200d / density;
            FontSize = 14d / density;
            ViewAreaHeight = 400d / density;
            ViewAreaWidth = 650d / density;
            FirstRow = 75d / density;
            ImageMargin = 15d / density;

            // Thickness arguments run left, top, right, bottom, so Margin2 is horizontal padding
            // only and Margin3 is a right margin only.
            Margin1 = new(20d / density, 15d / density, 20d / density, 15d / density);
            Margin2 = new(20d / density, 0, 20d / density, 0);
            Margin3 = new(0, 0, 20d / density, 0);
        }
        #endregion

        #region commands
        [RelayCommand]
        public async Task SignInClicked()
        {
            // Without a delegate the command just logs and returns, so clicks do nothing until the
            // page sets it.
            if (ShowPopup == null)
            {
                Log.logger.Info("No initialize: ShowPopup");
                return;
            }
            // The flow continues only when the popup reports true.
            if (await ShowPopup(new SigninFlowPopup()))
            {
                // Sign-up stays disabled while the plan loads and navigation runs.
                SignUpEnable = false;
                DIContainer.AccountManagerInstance().SubscriptionPlan = await UserInfo.CheckSubscription(DIContainer.CloudUploaderInstance().D2CInvoke);

                // The "//" prefix makes this an absolute Shell route, replacing the current
                // navigation stack.
                await Shell.Current.GoToAsync("//SplashContent");
                SignUpEnable = true;
            }
        }
        [RelayCommand]
        public async Task SignUpClicked()
        {
            // No popup or state change happens here.
            await DIContainer.AccountManagerInstance().SignUp();
        }


        #endregion
    }
}
