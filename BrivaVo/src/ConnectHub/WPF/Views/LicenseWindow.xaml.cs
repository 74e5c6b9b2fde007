/*
 * Hosts the licence page in WebView2 and relays the view model's show, hide, close and completion
 * requests to this window. When the account check hits a network error, it asks the user whether
 * to retry or quit.
 */
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Service;
using BrivaVo.ConnectHub.WPF.ViewModels;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// Interaction logic for LicenseWindow.xaml
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private readonly VmLicenseWindow ViewModel;

        public LicenseWindow(Action completedSignup)
        {
            InitializeComponent();
            string webView2envPath = Path.Combine(Path.GetTempPath(), "webview2cache");
            // WebView2 keeps its user data in a webview2cache folder under the temp directory. The
            // creation properties are set without blocking, before the Source binding below starts
            // the control, which then creates its environment with them.
            webView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = webView2envPath };

            ViewModel = new VmLicenseWindow(new SignupWindowService(this));
            DataContext = ViewModel;

            ViewModel.CloseWindow += () => Close();
            ViewModel.HideWindow += () => Dispatcher.Invoke(() => Hide());
            ViewModel.ShowWindow += () => Dispatcher.Invoke(() => Show());
            // The caller's callback is optional; a null one is skipped.
            ViewModel.CompletedSignup += () => Dispatcher.Invoke(() => completedSignup?.Invoke());
            ViewModel.ShowCheckNetworkWindow += () =>
            //通信状態の悪い環境でアプリが起動した場合、アカウント情報の存在チェックの際に通信エラーとなる場合がある。
            //その場合、チェック時に通信エラーとなったことを通知し、再度ネットワーク通信を行うかを聞いて再度チェックを行う。
            Dispatcher.Invoke(() =>
            {
                var mbWindow = new MessageBoxWindow();
                mbWindow.Message = Properties.Resources.CheckNetworkMsg;
                mbWindow.Button = MessageBoxButton.OKCancel;
                mbWindow.ButtonText = new string[] { "OK", Properties.Resources.FinishApplication };
                mbWindow.ShowDialog();
                // OK reruns the account check; any other result ends the whole application.
                if (MessageBoxResult.OK == mbWindow.Result)
                {
                    ViewModel.CheckAccountInfo();
                }
                else
                {
                    Application.Current.Shutdown();
                }
            });
        }
    }
}
