/*
 * Code-behind for the what's-new page, which shows a given URI in a WebView2 control. The
 * constructor starts WebView2 setup without awaiting it. The first candidate cache folder whose
 * access rules grant the current user any of a set of rights becomes the user data folder. When
 * initialization completes, navigation starts, and when navigation completes the busy state is
 * cleared. WebView2ProcessFlag tracks both steps, so reloads are ignored while busy and closing
 * waits for both to finish. Every close goes through WindowClose, which hides the window while
 * waiting, disposes the browser and then closes.
 */
using Microsoft.Web.WebView2.Core;
using BrivaVo.ConnectHub.WPF.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// WhatsNewWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WhatsNewWindow : Window
    {
        /// <summary>
        /// 複数条件をまとめたフラグ
        /// </summary>
        private class WebView2ProcessFlag
        {
            private bool _isInitializing;
            private bool _isNavigating;

            /// <summary>
            /// 初期化プロセスフラグ
            /// </summary>
            public bool IsInitalizing
            {
                get => _isInitializing;
                set { _isInitializing = value; UpdateIsProcessing(); }
            }

            /// <summary>
            /// 画面読み込みプロセスフラグ
            /// </summary>
            public bool IsNavigating
            {
                get => _isNavigating;
                set { _isNavigating = value; UpdateIsProcessing(); }
            }

            /// <summary>
            /// プロセス状態フラグ(初期化中 and 画面読み込み中)
            /// </summary>
            public bool IsProcessing { get; set; }

            private void UpdateIsProcessing()
            {
                // This runs on every write to either flag, so IsProcessing is true while
                // initialization or navigation is under way. A value set on it directly is
                // replaced at the next flag change.
                IsProcessing = IsInitalizing || IsNavigating;
            }
        }

        /// <summary>
        /// WebView2の処理の状態を示すフラグ
        /// </summary>
        private WebView2ProcessFlag procFlg = new();

        /// <summary>
        /// uri
        /// </summary>
        private readonly Uri _uri;

        private readonly VmWhatsNewWindow ViewModel;

        /// <summary>
        /// 初期化処理を行います。
        /// </summary>
        /// <param name="uri">uri</param>
        public WhatsNewWindow(Uri uri)
        {
            _uri = uri;
            InitializeComponent();
            Closing += WhatsNewWindow_Closing;
            InitializeWebView2Async();

            ViewModel = new VmWhatsNewWindow();
            DataContext = ViewModel;
            // The check box is bound to the inverse of the saved WhatsNewCheck setting.
            ViewModel.WhatsNewCheckBox = !Properties.Settings.Default.WhatsNewCheck;

            ViewModel.CloseWindow += () =>
            {
                WindowClose();
            };

            ViewModel.Reload += () =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // A reload requested during initialization or a running navigation is dropped,
                    // not queued.
                    if (procFlg.IsProcessing)
                    {
                        return;
                    }

                    try
                    {
                        // NavigationCompleted clears this flag again once the reloaded page
                        // finishes.
                        procFlg.IsNavigating = true;
                        WhatsNewHTML.CoreWebView2.Reload();
                    }
                    catch (Exception)
                    {
                        // If CoreWebView2 is unavailable or the reload throws, the window is
                        // closed instead.
                        procFlg.IsNavigating = false;
                        this.WindowClose();
                    }
                }));
            };
        }

        /// <summary>
        /// ウィンドウは閉じられた
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        #region 非公開関数

        /// <summary>
        /// 終了済みでないならキャンセルして、ウィンドウを閉じる
        /// </summary>
        private void WhatsNewWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!this.IsClosed)
            {
                // The first close is cancelled so WindowClose can wait for WebView2 work. It runs
                // after this handler returns (Close is not allowed while closing); it sets IsClosed
                // before it calls Close again, so the second pass is not cancelled.
                e.Cancel = true;                    // 一旦キャンセル
                Dispatcher.BeginInvoke(new Action(() => this.WindowClose()));   // ウィンドウを閉じる
            }
        }

        /// <summary>
        /// ウィンドウを閉じる（非同期）
        /// </summary>
        private async Task WindowClose()
        {
            // Checks once a second while initialization or navigation runs, keeping the window
            // hidden meanwhile.
            while (this.procFlg.IsProcessing)
            {
                base.Hide();    // ウィンドウを表示しないようにしてバグ画面を見えないようにする。
                await Task.Delay(1000);
            }

            this.ViewModel.StopReload();
            this.WhatsNewHTML.Dispose();
            this.IsClosed = true;
            this.Close();
        }

        /// <summary>
        /// WebView2を初期化します。
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            // Candidates are tried in order: the temp folder first, then the per-user application
            // data folder.
            var foldersWebView2Cache = new string[]
            {
                Path.Combine(Path.GetTempPath(), "webview2cache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect\\webview2cache"),
            };

            procFlg.IsInitalizing = true;
            WhatsNewHTML.CoreWebView2InitializationCompleted += WhatsNewHTML_CoreWebView2InitializationCompleted;
            foreach (var userDataFolder in foldersWebView2Cache)
            {
                // Any exception here moves on to the next candidate. This covers a folder that
                // can't be created, unreadable access rules and a failed WebView2 creation.
                try
                {
                    // A missing folder is created first, so the first run has one to check.
                    Directory.CreateDirectory(userDataFolder);
                    // フォルダ内の読み込みと書き込みの権限を有しているかチェック
                    AuthorizationRuleCollection rules =
                        new DirectoryInfo(userDataFolder).GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
                    string currentUser = Environment.UserDomainName + "\\" + Environment.UserName;

                    foreach (var rule in rules)
                    {
                        // One allow rule for the current user that grants any single right from
                        // this set is enough to accept the folder.
                        if (rule is FileSystemAccessRule fileRule &&
                            fileRule.IdentityReference.Value == currentUser &&
                            (fileRule.FileSystemRights & (FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions)) != 0 &&
                            fileRule.AccessControlType == AccessControlType.Allow)
                        {
                            // A null browser folder and null options select the installed runtime
                            // with default settings.
                            var coreWebView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                            await WhatsNewHTML.EnsureCoreWebView2Async(coreWebView2Environment);
                            // IsInitalizing stays true here until the InitializationCompleted
                            // handler clears it.
                            return;
                        }
                    }
                }
                catch
                {
                    // 権限情報を取得できない場合、フォルダ内にアクセスするとOSに怒られるので他の場所を使用するようにする。
                }
            }

            // 全ての候補フォルダが失敗した場合だけはここに来る。
            procFlg.IsInitalizing = false;
            this.WindowClose();
        }

        /// <summary>
        /// 初期化完了イベントハンドラ
        /// </summary>
        private void WhatsNewHTML_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            procFlg.IsInitalizing = false;

            // On failure, or if CoreWebView2 is missing, the window closes. On success, navigation
            // starts with IsNavigating already set.
            if (e.IsSuccess && WhatsNewHTML.CoreWebView2 != null)
            {
                procFlg.IsNavigating = true;
                // ナビゲーション完了イベントを登録
                WhatsNewHTML.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                // 目的の画面を表示
                WhatsNewHTML.CoreWebView2.Navigate(_uri.AbsoluteUri);
            }
            else
            {
                this.WindowClose();
            }
        }

        /// <summary>
        /// 画面読み込み完了イベントハンドラ
        /// </summary>
        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Cleared whether or not the load succeeded, so reloading and closing are unblocked
            // after a failed page too.
            procFlg.IsNavigating = false;
        }

        #endregion
    }
}
