/*
 * Code-behind for the welcome and sign-in window, which builds its VmWelcomeWindow around a
 * SigninWindowService for this window and reacts to three view-model events. CloseWindow closes
 * the window and tells the caller's callback whether the user is still signed out.
 * ShowLicenseWindow opens a modal LicenseWindow and, if the user is signed in once it returns and
 * CompletedSignup has not already done so, closes both windows and reports the same way.
 * CloseLicenseWindow closes only the licence window; closing this window closes that one too.
 * A close the user makes (the title bar's ×, or Alt+F4, which a Win32 hook catches) closes both
 * windows and reports true, while CompletedSignup reports false. Each path clears the callback
 * before it closes the window, so a close reports once.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using BrivaVo.ConnectHub.WPF.Service;
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// WelcomeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WelcomeWindow : System.Windows.Window
    {
        private readonly VmWelcomeWindow ViewModel;
        /// <summary>
        /// Assigned only when ShowLicenseWindow runs, so it stays null until the licence window has
        /// been opened.
        /// </summary>
        private LicenseWindow? LicenseWindow = null;
        private Action<bool>? WelcomeWindowClosed;
        private readonly static int WM_SYSKEYDOWN = 0x0104;
        private readonly static int VK_F4 = 0x73;

        /// <summary>
        /// 初期化処理を行います。
        /// </summary>
        public WelcomeWindow(Action<bool> welcomeWindowClosed)
        {
            InitializeComponent();

            // ビューモデル生成
            ViewModel = new VmWelcomeWindow(new SigninWindowService(this));

            // 適用と閉じた時のイベント設定
            WelcomeWindowClosed = welcomeWindowClosed;

            DataContext = ViewModel;

            ViewModel.CloseWindow += async () =>
            {
                // WelcomeWindowでの終了と判断するのはサインイン後であるため、サインインの状態をここでチェックする
                WelcomeWindowClosed = null;
                Close();
                var callback = welcomeWindowClosed;
                if (callback != null)
                {
                    bool isSignIn = await ViewModel.IsSignIn();
                    // The callback gets the inverse of the sign-in state: true when the user
                    // closed without signing in, false after a sign-in.
                    callback(!isSignIn);
                }
            };

            ViewModel.ShowLicenseWindow += async () =>
            {
                LicenseWindow = new LicenseWindow(CompletedSignup);
                // Welcomeを閉じるとMainまで消えてしまうため、非表示にしている
                LicenseWindow.ShowDialog();
                // ShowDialog blocks until the licence window closes, so the sign-in state is
                // checked only after the user leaves it. After a sign-up CompletedSignup has
                // already closed this window and called back, so that is not done twice.
                if (IsVisible && await ViewModel.IsSignIn())
                {
                    WelcomeWindowClosed = null;
                    Close();
                    LicenseWindow.Close();
                    var callback = welcomeWindowClosed;
                    if (callback != null)
                    {
                        bool isSignIn = await ViewModel.IsSignIn();
                        callback(!isSignIn);
                    }
                }
            };

            ViewModel.CloseLicenseWindow += () =>
            {
                // WelcomeWindowのウインドウ制御を解除してからライセンスウィンドウを閉じる
                LicenseWindow?.Close();
            };
        }

        /// <summary>
        /// ウインドウの× or 右クリックの終了を検知して処理を行います。
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // The licence window, if it was opened, closes with this one.
            LicenseWindow?.Close();
        }

        /// <summary>
        /// A close that no other path has reported is the user's (×, or Alt+F4): it reports true.
        /// </summary>
        private void Window_Closed(object? sender, EventArgs e)
        {
            var callback = WelcomeWindowClosed;
            WelcomeWindowClosed = null;
            callback?.Invoke(true);
        }

        private void CompletedSignup()
        {
            var callback = WelcomeWindowClosed;
            WelcomeWindowClosed = null;
            Close();
            LicenseWindow.Close();
            callback?.Invoke(false);
        }

        /// <summary>
        /// ウインドウのキーダウンを検知して処理を行います。
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            var src = HwndSource.FromHwnd(helper.Handle);
            src.AddHook(new HwndSourceHook(WndProc));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Alt + F4をキャンセル
            if (msg == WM_SYSKEYDOWN && wParam.ToInt32() == VK_F4)
            {
                // Marking the message handled stops the default Alt+F4 processing; Window_Closing
                // closes the licence window and Window_Closed reports true.
                handled = true;
                Close();
            }
            return IntPtr.Zero;
        }
    }
}
