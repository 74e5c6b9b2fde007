using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using BrivaVo.CommonUtility;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.gRPC.GrpcInvoker;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Service;
using BrivaVo.ConnectHub.WPF.ViewModels;


namespace BrivaVo.ConnectHub.WPF.Views
{
    public partial class MainWindow : Window
    {
        private readonly VmMainWindow ViewModel;

        private bool IsShowingUpdateWindow = false;
        private bool IsShowingMessageBox = false;

        private WelcomeWindow? welcomeWindow;
        private MessageBoxWindow? existsDllMsg;
        private UpdateWindow? updateWindow;

        private readonly string ConnectURL = "https://connect.example";
        private readonly string LicenseURL = "https://license.example/";

        public MainWindow()
        {
            this.InitializeComponent();

#if DEBUG // DataContextがないとVisualStudioのデザイン画面がエラーになるのでletは不可
            this.DataContext = this.ViewModel = new VmMainWindow();
#else
            this.DataContext = ViewModel = new VmMainWindow();
#endif

            if (Settings.Default.WideView)
            {
                this.ShowWideWindow();
            }
            else
            {
                this.ShowShortWindow();
            }
        }


        /// <summary>
        /// Windowタイトルのアイコンをクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 1)
            {
                return;
            }

            double X = this.BorderThickness.Left;
            double Y = this.BorderThickness.Top + SystemParameters.CaptionHeight;
            SystemCommands.ShowSystemMenu(this, this.PointToScreen(new Point(X, Y)));
        }


        /// <summary>
        /// Unitリストを更新
        /// </summary>
        /// <param name="controls"></param>
        private void RefreshAppItemList(ObservableCollection<CommonUtilityControl> controls)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.AppStackPanel.Children.Clear();
                foreach (CommonUtilityControl control in controls)
                {
                    this.AppStackPanel.Children.Add(control);
                }
            });
        }


        /// <summary>
        /// UnitIconリスト更新
        /// </summary>
        /// <param name="controls"></param>
        private void RefreshAppIconItemList(ObservableCollection<CommonUtilityIconControl> controls)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.AppIconStackPanel.Children.Clear();
                foreach (CommonUtilityIconControl control in controls)
                {
                    this.AppIconStackPanel.Children.Add(control);
                }
            });
        }


        /// <summary>
        /// Windowのロード後処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ViewModelのデリゲートにMethodを紐づける
            ViewModel.OpenMainWindow += new Action(() =>
            {
                if (this.Dispatcher.Invoke(() => this.IsVisible))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        SystemCommands.RestoreWindow(this);
                        this.Activate();
                    });
                    return;
                }

                OpenWindowService openWin = new OpenWindowService(this);
                openWin.ShowWindowAsync();
            });

            MessageBoxWindow? msgWindow = null;
            ViewModel.ShutdownApplication += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;
                msgWindow = new MessageBoxWindow()
                {
                    Message = Properties.Resources.ExitAppMsg,
                    Image = MessageBoxImage.Warning,
                    Button = MessageBoxButton.OKCancel,
                };
                msgWindow.ShowDialog();

                if (msgWindow.Result == MessageBoxResult.OK)
                {
                    Application.Current.Shutdown();
                }

                msgWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            ViewModel.OpenHelp += new Action(() =>
            {
                this.OpenHelp();
            });

            ViewModel.OpenEVLEBEXConnect += new Action(() =>
            {
                this.OpenBrivaVoConnect();
            });

            ViewModel.ShowWhatsNew += new Action<Uri>((Uri url) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    WhatsNewWindow win = new WhatsNewWindow(url);

                    if (!win.IsClosed)
                    {
                        win.Owner = this;
                        win.ShowDialog();
                    }
                });
            });

            ViewModel.OpenLicense += new Action(() =>
            {
                this.OpenLicense();
            });

            ViewModel.ShowVersionInfo += new Action(() =>
            {
                Assembly? asm = this.GetType().Assembly;
                Version? version = asm.GetName().Version;

                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                MessageBox.Show(this, Properties.Resources.AppName + "\nVersion : " + version, Properties.Resources.VersionInfo, MessageBoxButton.OK, MessageBoxImage.Information);

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            ViewModel.OpenTerms += new Action(() =>
            {
                this.OpenTerms();
            });

            ViewModel.ShowConnectInvitation += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                // ConnectInvitationのメッセージを表示
                if (MessageBox.Show(this, Properties.Resources.ConnectInvitation, Properties.Resources.FirestRegistrationSucceed, MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK) == MessageBoxResult.OK)
                {
                    // OKが押された場合はBrivaVoConnectを表示
                    OpenBrivaVoConnect();
                }

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            ViewModel.CloseWindow += new Action(() =>
            {
                CloseUpdateWindow();
                SystemCommands.CloseWindow(this);
            });

            ViewModel.MaximizeWindow += new Action(() =>
            {
                SystemCommands.MaximizeWindow(this);
            });

            ViewModel.MinimizeWindow += new Action(() =>
            {
                SystemCommands.MinimizeWindow(this);
            });

            ViewModel.RestoreWindow += new Action(() =>
            {
                SystemCommands.RestoreWindow(this);
            });
            PrinterSettingWindow? printerSettingWindow = null;
            ViewModel.ShowPrinterSettings += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                printerSettingWindow = new PrinterSettingWindow();
                printerSettingWindow.ShowDialog();
                printerSettingWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            DriverDownloadWindow? driverDownloadWindow = null;
            ViewModel.ShowDriverDownload += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                driverDownloadWindow = new DriverDownloadWindow();
                driverDownloadWindow.ShowDialog();
                driverDownloadWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            AddPrinterWindow? addPrinterWindow = null;
            ViewModel.ShowAddPrinter += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                addPrinterWindow = new AddPrinterWindow();
                addPrinterWindow.ShowDialog();
                addPrinterWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });
            EditPrinterWindow? editPrinterWindow = null;
            ViewModel.ShowEditPrinter += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                editPrinterWindow = new EditPrinterWindow(ViewModel.SelectedPrinter.Printer);
                editPrinterWindow.ShowDialog();
                editPrinterWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            VersaworksSettingWindow? versaWorksSettingWindow = null;
            ViewModel.ShowVersaWorksSettings += new Action(() =>
            {
                // Taskbarのメニュー無効化
                this.ViewModel.IsTaskbarEnable = false;

                versaWorksSettingWindow = new VersaworksSettingWindow();
                versaWorksSettingWindow.ShowDialog();
                versaWorksSettingWindow = null;

                // Taskbarのメニュー無効化解除
                this.ViewModel.IsTaskbarEnable = true;

            });

            ViewModel.SignOut += new Action(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // プリンター以外の設定ダイアログを閉じる
                    if (printerSettingWindow != null)
                    {
                        printerSettingWindow.Close();
                    }
                    if (versaWorksSettingWindow != null)
                    {
                        versaWorksSettingWindow.Close();
                    }
                    if (msgWindow != null)
                    {
                        msgWindow.Close();
                    }

                    if (this.welcomeWindow == null)
                    {
                        this.welcomeWindow = new WelcomeWindow(new Action<bool>(this.WelcomeWindowClosed));
                        this.Hide();

                        // Taskbarのメニュー無効化
                        this.ViewModel.IsTaskbarEnable = false;

                        this.welcomeWindow.Show();

                        // Taskbarのメニュー無効化解除
                        this.ViewModel.IsTaskbarEnable = true;

                        this.CloseUpdateWindow();
                    }
                });
            });

            // Printerの再描画
            ViewModel.RedrawPrinterItems += new Action(()=>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.ViewModel.UpdatePrinterModel();
                });
            });

            // UnitとUnitIconのリスト更新
            ViewModel.RefreshAppItemList += new Action<ObservableCollection<CommonUtilityControl>>(RefreshAppItemList);
            ViewModel.RefreshAppIconItemList += new Action<ObservableCollection<CommonUtilityIconControl>>(RefreshAppIconItemList);

            ViewModel.ShowConnectionError += new Action(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Taskbarのメニュー無効化
                    this.ViewModel.IsTaskbarEnable = false;
                    if (MessageBox.Show(this, Properties.Resources.ConnectionErrorMessage, Properties.Resources.Caution, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        string url = Properties.Resources.FirewallHelpURL;
                        ProcessStartInfo psInfo = new ProcessStartInfo("cmd", "/c start " + url);
                        psInfo.CreateNoWindow = true;
                        Process.Start(psInfo);
                    }

                    // Taskbarのメニュー無効化解除
                    this.ViewModel.IsTaskbarEnable = true;

                });
            });

            ViewModel.ShowUpdateWindow += new Action(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (this.IsShowingUpdateWindow == false)
                    {
                        this.IsShowingUpdateWindow = true;

                        if (this.existsDllMsg?.IsVisible == true)
                        {
                            this.IsShowingMessageBox = true;
                            this.existsDllMsg.Hide();
                        }

                        this.updateWindow = new UpdateWindow(new Action<bool>(this.UpdateWindowClosed));
                        this.updateWindow.Show();
                    }
                });
            });

            ViewModel.ShowMessageBox += new Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>((msg, title, button, image)  =>
            {

                return MessageBox.Show(msg, title, button, image);
            });

            ViewModel.ShowCheckNetworkWindow += new Action(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Networkに繋がっていません。
                    var networkMsg = new MessageBoxWindow()
                    {
                        Message = Properties.Resources.CheckNetworkMsg,
                        Button = MessageBoxButton.OKCancel,
                        ButtonText = new[] { "OK", Properties.Resources.FinishApplication },
                    };
                    networkMsg.ShowDialog();

                    if (MessageBoxResult.OK == networkMsg.Result)
                    {
                        // OKボタン：Network繋がっていないか、またはServer接続できていない状態なので再度初期化を実行
                        ViewModel.Initialize();
                    }
                    else
                    {
                        // Application終了
                        Application.Current.Shutdown();
                    }
                });
            });

            ViewModel.Initialize();

            WindowManagerInvoker.Instance().SetOpenWindowAction(this.ViewModel.OpenMainWindow);
            ViewModel.CheckConnectionError();
        }


        // The search box's text and focus changes run the view model's search and placeholder commands.
        private void SerchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => this.ViewModel.TextChangedCommand.Execute(null);

        private void SerchTextBox_GotFocus(object sender, RoutedEventArgs e) => this.ViewModel.GotFocusCommand.Execute(null);

        private void SerchTextBox_LostFocus(object sender, RoutedEventArgs e) => this.ViewModel.LostFocusCommand.Execute(null);


        /// <summary>
        /// Windowのクローズイベントをキャンセルして非表示にさせる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;

            this.Hide();
        }


        /// <summary>
        /// ブラウザでヘルプを開く
        /// </summary>
        private void OpenHelp()
        {
            string url = Properties.Resources.HelpURL;
            ProcessStartInfo psInfo = new ProcessStartInfo("cmd", "/c start " + url);
            psInfo.CreateNoWindow = true;
            Process.Start(psInfo);
        }

        /// <summary>
        /// ブラウザでBrivaVoConnectを開く
        /// </summary>
        private void OpenBrivaVoConnect()
        {
            //URL中に&が2つ以上入ると、cmd上では正しく判定されないため、前方に^を入れておく
            string url = this.ConnectURL.Replace("&", "^&");
            ProcessStartInfo psInfo = new ProcessStartInfo("cmd", "/c start " + url);
            psInfo.CreateNoWindow = true;
            Process.Start(psInfo);
        }

        /// <summary>
        /// ブラウザでLicense画面を開く
        /// </summary>
        private void OpenLicense()
        {
            //URL中に&が2つ以上入ると、cmd上では正しく判定されないため、前方に^を入れておく
            string url = this.LicenseURL.Replace("&", "^&");
            ProcessStartInfo psInfo = new ProcessStartInfo("cmd", "/c start " + url);
            psInfo.CreateNoWindow = true;
            Process.Start(psInfo);
        }

        /// <summary>
        /// ブラウザでTerms画面を開く
        /// </summary>
        private void OpenTerms()
        {
            string url = Properties.Resources.TermsURL;
            ProcessStartInfo psInfo = new ProcessStartInfo("cmd", "/c start " + url);
            psInfo.CreateNoWindow = true;
            Process.Start(psInfo);
        }

        /// <summary>
        /// WelcomeWindowが閉じた時の処理
        /// </summary>
        /// <param name="needFinishApplication"></param>
        private void WelcomeWindowClosed(bool needFinishApplication)
        {
            if (needFinishApplication == true)
            {
                Application.Current.Shutdown();
                return;
            }
            //sign in成功かつ、未登録の場合
            this.welcomeWindow = null;

            this.Dispatcher.Invoke(async () =>
            {
                // SignIn後に状態のみ取得する
                var isSuccess = await ConnectHubInfo.PutConnectHubSigninInfo(new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0"), DIContainer.CloudUploaderInstance().D2CInvoke);
                if (!isSuccess)
                {
                    this.ViewModel.ShowConnectionError();
                }

                this.Show();
            });

            this.ViewModel.UpdatePrinterConnectSettingToRegistered();

        }


        /// <summary>
        /// Widerボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WiderButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.Width <= 950)
            {
                this.Width = (this.Width - 84) * 5 / 2;
            }
            this.ShowWideWindow();
            Settings.Default.WideView = true;
            Settings.Default.Save();

        }


        /// <summary>
        /// Shorterボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShorterButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShowShortWindow();
            Settings.Default.WideView = false;
            Settings.Default.Save();

        }


        /// <summary>
        /// 全体表示(デスクトップドック時)
        /// </summary>
        private void ShowWideWindow()
        {
            this.MinWidth = 950;
            this.mainWindowFullGrid.ColumnDefinitions[2].Width = new GridLength(3, GridUnitType.Star);
            this.BorderShort.Visibility = Visibility.Hidden;
            this.BorderWide.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// 細表示
        /// </summary>
        private void ShowShortWindow()
        {
            this.MinWidth = 464;
            this.mainWindowFullGrid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
            this.BorderWide.Visibility = Visibility.Hidden;
            this.BorderShort.Visibility = Visibility.Visible;

            this.Width = (this.Width * 2 / 5) + 84;
        }


        /// <summary>
        /// UpdateWindowが閉じた時の処理
        /// </summary>
        /// <param name="needFinishApplication"></param>
        private void UpdateWindowClosed(bool needFinishApplication)
        {
            if (needFinishApplication == true)
            {
                Application.Current.Shutdown();
                return;
            }

            IsShowingUpdateWindow = false;

            // 既存のdllのドライバーファイル使用確認を表示していた場合、再表示
            if (this.IsShowingMessageBox == true)
            {
                this.IsShowingMessageBox = false;
                this.Dispatcher.Invoke(() =>
                {
                    this.existsDllMsg?.Show();
                });
            }
        }

        /// <summary>
        /// UpdateWindow閉じる
        /// </summary>
        private void CloseUpdateWindow()
        {
            this.IsShowingUpdateWindow = false;
            this.updateWindow?.CloseWindow();
        }
    }
}
