/*
 * Code-behind for the splash page: it creates the view model, makes it the binding context, and
 * turns the view model's events into UI actions, namely navigating to the welcome or main page,
 * showing a certificate popup or network alerts, and quitting. The handlers coordinate through two
 * view-model flags: CanProceedSplashProcess pauses or resumes the splash work, and
 * FinishApplication marks that the app should quit when CloseWindow fires. Page load fixes the
 * window size, and display changes pass the new density to the view model.
 */
namespace BrivaVo.ConnectHub3.Maui.Views;

using System;
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using Resources = BrivaVo.ConnectHub3.Maui.Properties.Resources;

/// <summary>
/// SplashContent.xaml の相互作用ロジック
/// </summary>
public partial class SplashContent
{
    /// <summary>
    /// ViewModel.
    /// </summary>
    private readonly VmSplashContent viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="SplashContent"/> class.
    /// コンストラクタ
    /// </summary>
    public SplashContent()
    {
        this.InitializeComponent();
        this.viewModel = new VmSplashContent();
        // The XAML bindings for the message, version, logo heights and sizes resolve against this
        // view model, so it is set before any event handler can run.
        this.BindingContext = this.viewModel;

        this.viewModel.ShowWelcomeWindow += () =>
        {
            // Each handler sends its UI work through the page's dispatcher, so navigation and
            // dialogs run on the UI thread whichever thread raises the event.
            this.Dispatcher.DispatchAsync(async () =>
            {
                // スプラッシュコンテンツの処理を終了
                this.viewModel.CanProceedSplashProcess = false;

                // WelcomeWindowを表示
                await Shell.Current.GoToAsync("//WelcomePage");

                // ShellのNavigationBarを非表示にする
                Shell.Current.IsVisible = false;
            });
        };

        // Blocks startup with a popup that cannot be dismissed by tapping outside it; its only way
        // out is the close button, which marks the app to finish.
        this.viewModel.ShowCertificateWarnigWindow += () =>
        {
            this.Dispatcher.DispatchAsync(() =>
            {
                // ShellのNavigationBarを非表示にする
                Shell.Current.IsVisible = false;

                // アプリを見終了ボタンを生成
                var buttonClose = new Button
                {
                    Text = "アプリを終了",
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.End,
                    Margin = 2,
                };

                // スプラッシュコンテンツの処理を終了
                this.viewModel.CanProceedSplashProcess = false;

                // 警告内容を表示する
                var popup = new Popup()
                {
                    Color = Colors.White,
                    CanBeDismissedByTappingOutsideOfPopup = false,
                    Content = new VerticalStackLayout()
                    {
                        BackgroundColor = Colors.Red,
                        Padding = 50,
                        Children =
                        {
                            // 警告メッセージ
                            new Label
                            {
                                Text = "必要な証明書がインストールされていません。\n下記のリンクから証明書をダウンロードしてください。",
                                FontSize = 15,
                                HorizontalOptions = LayoutOptions.Start,
                                Margin = new Thickness(2, 2, 2, 10),
                            },
                            // 証明書のリンク
                            new HyperlinkLabel
                            {
                                Text = "ダウンロード",
                                Url = "https://cacerts.digicert.com/DigiCertGlobalRootG2.crt",
                                FontSize = 18,
                                FontAttributes = FontAttributes.Bold,
                                HorizontalOptions = LayoutOptions.Start,
                                Margin = new Thickness(10, 10, 2, 2),
                            },
                            // トラブルシューティングのリンク
                            new HyperlinkLabel
                            {
                                Text = "ヘルプ",
                                Url = "https://support.example/hc/ja/articles/14639593915033",
                                FontSize = 18,
                                FontAttributes = FontAttributes.Bold,
                                HorizontalOptions = LayoutOptions.Start,
                                Margin = new Thickness(10, 2, 2, 2),
                            },
                            // アプリを終了するボタン
                            buttonClose,
                        },
                    },
                };

                // アプリを終了するボタン
                buttonClose.Clicked += (sender, args) =>
                {
                    // アプリを終了する
                    this.viewModel.FinishApplication = true;
                };

                // ポップアップを表示する
                this.ShowPopup(popup);
            });
        };

        // The splash work is paused synchronously, before the alert is dispatched, so it stays
        // stopped while the alert is still pending. Choosing OK resumes it; the other button marks
        // the app to finish.
        this.viewModel.ShowCheckNetworkWindow += () =>
        {
            // スプラッシュコンテンツの処理を終了
            this.viewModel.CanProceedSplashProcess = false;

            this.Dispatcher.DispatchAsync(async () =>
            {
                // ネットワーク未接続の警告を表示する
                if (await this.DisplayAlert(Properties.Resources.Network, Properties.Resources.CheckNetworkMsg, "OK", Properties.Resources.DisposeApplication))
                {
                    // スプラッシュコンテンツを再開
                    this.viewModel.CanProceedSplashProcess = true;
                }
                else
                {
                    // アプリを終了する
                    this.viewModel.FinishApplication = true;
                }
            });
        };

        this.viewModel.ShowCheckNetworkSlowWarnigWindow += () =>
        {
            // スプラッシュコンテンツの処理を終了
            this.viewModel.CanProceedSplashProcess = false;

            this.Dispatcher.DispatchAsync(async () =>
            {
                // ネットワーク低速の警告を表示する
                await this.DisplayAlert(Properties.Resources.Network, Properties.Resources.CheckNetworkSlowMsg, Properties.Resources.DisposeApplication);

                // The alert has a single button, so however it is dismissed the app is marked to
                // finish; the splash work is never resumed from this path.
                this.viewModel.FinishApplication = true;
            });
        };

        // Unlike the welcome path, this neither stops the splash work nor hides the Shell.
        this.viewModel.ShowMainWindow += () =>
        {
            this.Dispatcher.DispatchAsync(async () =>
            {
                // MainWindowを表示する
                await Shell.Current.GoToAsync("//MainPage");
            });
        };

        this.viewModel.CloseWindow += () =>
        {
            this.Dispatcher.DispatchAsync(() =>
            {
                // Quitting happens only here and only when a handler above has set
                // FinishApplication; a CloseWindow event without that flag does nothing.
                if (this.viewModel.FinishApplication)
                {
                    Microsoft.Maui.Controls.Application.Current?.Quit();
                }
            });
        };

        // 解像度が変更された時の処理
        DeviceDisplay.MainDisplayInfoChanged += this.OnMainDisplayChanged;
    }

    /// <summary>
    /// 画面の表示
    /// </summary>
    public void Initialize()
    {
        // Starts the splash work held by the view model; the constructor has already attached the
        // event handlers that this work raises.
        this.viewModel.Initialize();
    }

    private void ContentPage_Loaded(object sender, EventArgs e)
    {
        // 画面サイズを調整
        var density = DeviceDisplay.MainDisplayInfo.Density;

        // Setting minimum and maximum to the same values fixes the window at 750 by 500 pixels
        // converted to device-independent units; at density 1.5 that is 500 by about 333.3.
        this.Window.MinimumWidth = 750 / density;
        this.Window.MaximumWidth = 750 / density;
        this.Window.MinimumHeight = 500 / density;
        this.Window.MaximumHeight = 500 / density;
    }

    private void OnMainDisplayChanged(object sender, DisplayInfoChangedEventArgs e)
    {
        // Passes the new density to the view model so the bound sizes can be recalculated; the
        // window limits set at load are not recomputed here.
        this.viewModel.UpdateContentsSize(e.DisplayInfo.Density);
    }
}
