/*
 * Code-behind for the update dialog: it uses a VmUpdateWindow as its data context and sends every
 * way of closing through one routine. Alt+F4 (via KeyDown), the title-bar close command (via a
 * Win32 message hook added once the window has loaded) and the view model's CloseWindow event all
 * reach CloseThisWindow. That routine cancels the view model's download unless its task ran to
 * completion, closes the window and then passes NeedHubFinish to the callback given at
 * construction. The public CloseWindow does the same cancel and close but does not call the
 * callback.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// UpdateWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class UpdateWindow : System.Windows.Window
    {
        private readonly VmUpdateWindow ViewModel;
        /// <summary>
        /// Called after the window closes through CloseThisWindow, with the view model's
        /// NeedHubFinish value; a null callback is simply skipped.
        /// </summary>
        private Action<bool> _updateWindowClosed;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;

        /// <summary>
        /// 初期化処理を行います。
        /// </summary>
        public UpdateWindow(Action<bool> updateWindowClosed)
        {
            InitializeComponent();
            ViewModel = new VmUpdateWindow();
            DataContext = ViewModel;

            // 閉じる時の処理を受け取る
            _updateWindowClosed = updateWindowClosed;

            this.KeyDown += new KeyEventHandler(KeyDownProcess);

            ViewModel.CloseWindow += () =>
            {
                this.CloseThisWindow();
            };
        }

        #region 非公開メソッド

        /// <summary>
        /// 起動完了
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Initialize();

            // The native handle is available by Loaded, so the WM_SYSCOMMAND hook is attached here
            // rather than in the constructor.
            var helper = new WindowInteropHelper(this);
            var src = HwndSource.FromHwnd(helper.Handle);
            src.AddHook(new HwndSourceHook(MenuItemClick));
        }

        /// <summary>
        /// ウィンドウのキーダウンを検知して処理を行います。
        /// </summary>
        private void KeyDownProcess(object sender, KeyEventArgs e)
        {
            // Alt + F4 を検知してウィンドウを閉じます。
            if ((e.Key == Key.System) && (e.SystemKey == Key.F4))
            {
                this.CloseThisWindow();
            }
        }

        /// <summary>
        /// 閉じるボタン押下を検知して処理を行います。
        /// </summary>
        private IntPtr MenuItemClick(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && wparam.ToInt32() == SC_CLOSE)
            {
                CloseThisWindow();
            }
            // Returning zero without setting handled lets the default close processing run as
            // well.
            return IntPtr.Zero;
        }

        /// <summary>
        /// ウィンドウを閉じる。
        /// </summary>
        private void CloseThisWindow()
        {
            // A null task is not equal to RanToCompletion, so cancellation is requested when no
            // download exists and when it is still running or faulted; a null token source is
            // skipped.
            if (ViewModel.DownloadTask?.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                ViewModel.GetCancellationTokenSource()?.Cancel();
            }

            this.Close();

            // 閉じる時の処理を呼ぶ
            _updateWindowClosed?.Invoke(ViewModel.NeedHubFinish);
        }

        /// <summary>
        /// ウィンドウを閉じる。（コンテキストメニューの終了）
        /// </summary>
        public void CloseWindow()
        {
            if (ViewModel.DownloadTask?.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                ViewModel.GetCancellationTokenSource()?.Cancel();
            }

            this.Close();
        }

        #endregion
    }
}
