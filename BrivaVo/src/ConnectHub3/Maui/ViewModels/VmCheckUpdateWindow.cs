/*
 * View model for an update popup that either downloads and runs a hub installer or restarts the
 * app, depending on the scheduler's latest-version flag. The constructor finds the Downloads
 * folder, subscribes to the downloader's progress events and scales layout sizes by display
 * density. Execute starts UpdateHub, which downloads a zip on a background task, extracts it, and
 * on finding the setup executable switches the window to an install prompt. A second Execute then
 * launches that installer elevated and quits the app. DownloadCancel cancels the token the
 * download uses, and every failure path restores the starting content through
 * InitializeWindowContents.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.Utility;
using System.ComponentModel;
using System.IO.Compression;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmCheckUpdateWindow : ViewModel
    {
        // == Bindding Properties

        #region ObservableProperty

        [ObservableProperty] private object _executeButtonColor = Colors.Transparent;
        [ObservableProperty] private object _cancelButtonColor = Colors.Transparent;
        [ObservableProperty] private string _description = string.Empty;
        [ObservableProperty] private string _latestVersion = string.Empty;
        [ObservableProperty] private bool _isVisibleLatestVersion;
        [ObservableProperty] private string _currentVersion = string.Empty;
        [ObservableProperty] private bool _isVisibleCurrentVersion;
        [ObservableProperty] private string _executeButtonStr = string.Empty;
        [ObservableProperty] private bool _canBeDismissedPopup = true;
        [ObservableProperty] private bool _isVisibleProgressBar;
        [ObservableProperty] private double _progressValue;
        [ObservableProperty] private string _progressText = string.Empty;
        [ObservableProperty] private object _downloadCancelButtonColor = Colors.Transparent;
        [ObservableProperty] private bool _isEnabledCancelButton = true;
        [ObservableProperty] private bool _isEnabledExecuteButton = true;

        /// <summary>
        /// These defaults equal what UpdateContentsSize computes at density 1, e.g. 50/1 for Size3L
        /// and Thickness(0, SizeM, 0, 0) for Margin1.
        /// </summary>
        [ObservableProperty] private double _size3L = 50;
        [ObservableProperty] private double _sizeLL = 40;
        [ObservableProperty] private double _sizeL = 30;
        [ObservableProperty] private double _sizeM = 20;
        [ObservableProperty] private double _sizeS = 10;
        [ObservableProperty] private double _buttonHeight = 30;
        [ObservableProperty] private double _buttonWidth = 150;
        [ObservableProperty] private double _buttonFontSize = 18;
        [ObservableProperty] private double _descriptionAreaHeight = 190;
        [ObservableProperty] private double _descriptionAreaWidth = 550;
        [ObservableProperty] private double _progressBarWidth = 450;
        [ObservableProperty] private Thickness _margin1 = new Thickness(0, 20, 0, 0);
        [ObservableProperty] private Thickness _margin2 = new Thickness(30, 10, 0, 0);
        [ObservableProperty] private Thickness _margin3 = new Thickness(30, 0, 0, 0);
        [ObservableProperty] private Thickness _margin4 = new Thickness(0, 30, 55, 0);
        [ObservableProperty] private Thickness _margin5 = new Thickness(0, 20, 0, 0);

        /// <summary>
        /// Invoked only from Cancel; closing the popup through Execute does not call it.
        /// </summary>
        private Action NotifyClosedWindow;
        /// <summary>
        /// A new source is created on each UpdateHub call and nulled by DownloadCancel after
        /// cancelling.
        /// </summary>
        private CancellationTokenSource _cts;
        readonly HttpClient _httpClient;
        FileDownloader _downloader;
        /// <summary>
        /// Set once the extracted executable is found; from then on UpdateHub launches the
        /// installer instead of downloading again.
        /// </summary>
        private string _installerName = string.Empty;
        private bool _isNeedReboot = false;
        private string _downloadPath = string.Empty;
        #endregion

        /// <summary>
        /// Kept so a later UpdateHub call can tell whether a download is still pending or can be
        /// replaced.
        /// </summary>
        public Task DownloadTask;

        public VmCheckUpdateWindow(Action notifyClosedWindow)
        {
            // One client serves this view model and is passed into every download call.
            _httpClient = new HttpClient();

            _downloader = new FileDownloader();
            // This subscription is what moves ProgressValue and ProgressText during a download.
            _downloader.PropertyChanged += FileDownloader_PropertyChanged;

            // ダウンロードパスの取得
            // The Shell lookup is Windows-only; elsewhere, or when it finds nothing, the profile's Downloads folder
            dynamic shellApp = OperatingSystem.IsWindows() ? Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")) : null;
            dynamic downloadsFolder = shellApp?.Namespace("shell:Downloads");
            var pathToDownloads = downloadsFolder?.Self.Path;
            if (pathToDownloads == null)
                _downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            else
                _downloadPath = pathToDownloads;

            NotifyClosedWindow = notifyClosedWindow;
            // Sizes are scaled once here; callers can call UpdateContentsSize again with another
            // density.
            this.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }

        /// <summary>
        /// Prepares the popup before display: button colors, mode-dependent text, a hidden empty
        /// progress bar, and CanBeDismissedPopup set to false.
        /// </summary>
        public void Initialize()
        {
            ExecuteButtonColor = "#4472C4";
            CancelButtonColor = Colors.Gray;

            this.InitializeWindowContents();

            CanBeDismissedPopup = false;
            IsVisibleProgressBar = false;
            ProgressValue = 0;
        }

        /// <summary>
        /// Sets texts for hub-update or restart mode; it also serves as the reset after failed or
        /// cancelled downloads, which is why it re-enables both buttons and hides the progress bar.
        /// </summary>
        private void InitializeWindowContents()
        {
            IsVisibleProgressBar = false;
            IsEnabledCancelButton = true;
            IsEnabledExecuteButton = true;

            if (DIContainer.EventSchedulerInstance().IsExistsLatestCunnectHubVersion)
            {
                // ConnectHub更新
                Description = Resources.CheckUpdateWindow_DescriptionForHubUpdates;

                ExecuteButtonStr = Resources.Download;

                IsVisibleLatestVersion = true;
                if (Version.TryParse(ConnectHubVersionChecker.ConnectHubLatestVersion, out var latestVersion))
                    LatestVersion = string.Format(Resources.CheckUpdateWindow_LatestVersion, $"{latestVersion.Major}.{latestVersion.Minor}.{latestVersion.Build}");
                else
                    LatestVersion = string.Format(Resources.CheckUpdateWindow_LatestVersion, "0.0.0");

                IsVisibleCurrentVersion = true;
                CurrentVersion = string.Format(Resources.CheckUpdateWindow_CurrentVersion, $"{DIContainer.EventSchedulerInstance().ConnectHubVersion.Major}.{DIContainer.EventSchedulerInstance().ConnectHubVersion.Minor}.{DIContainer.EventSchedulerInstance().ConnectHubVersion.Build}");
            }
            else
            {
                // dll更新(最新アプリを再起動)
                Description = Resources.CheckUpdateWindow_DescriptionForDLLUpdates;

                ExecuteButtonStr = Resources.CheckUpdateWindow_RebootButton;

                IsVisibleLatestVersion = false;
                IsVisibleCurrentVersion = false;
            }
        }

        /// <summary>
        /// Runs in two phases: the first call downloads and extracts the installer, and a call
        /// after success starts it.
        /// </summary>
        private void UpdateHub()
        {
            _cts = new CancellationTokenSource();
            ProgressValue = 0;

            // Second phase: the app quits right after starting the installer with the "RunAs"
            // verb, and still quits when no installer name is set.
            if (_isNeedReboot)
            {
                if (!string.IsNullOrEmpty(_installerName))
                    ProcessManager.ExcuteProcess(_installerName, "RunAs");
                Application.Current?.Quit();
                return;
            }

            IsVisibleProgressBar = true;

            IsVisibleLatestVersion = false;
            IsVisibleCurrentVersion = false;

            // Both buttons stay disabled until the background task either reaches the success
            // branch or calls InitializeWindowContents.
            IsEnabledCancelButton = false;
            IsEnabledExecuteButton = false;

            Description = Resources.CheckUpdateWindow_DescriptionDownloading;

            // Task.Run with an async lambda returns a proxy task that reports WaitingForActivation
            // while its work is pending, so a second click during a download returns here and
            // leaves the running download alone; a finished task is disposed and the downloader
            // reset first.
            if (DownloadTask is not null)
            {
                if (DownloadTask.IsCompleted)
                {
                    DownloadTask.Dispose();
                    _downloader.Reset();
                }
                else if (!DownloadTask.IsCompleted && DownloadTask.Status == TaskStatus.WaitingForActivation)
                {
                    // ダウンロード済み（ダウンロード待機状態）
                    return;
                }
            }

            // Runs on the thread pool; the steps below delete and recreate the target folder,
            // download, extract, then check for the executable.
            DownloadTask = Task.Run(async () =>
            {
                // ダウンロード先フォルダパスを作成
                string saveFolder = Path.Combine(_downloadPath, "ConnectHubInstaller");

                // ダウンロードするファイル名
                string appName = "BrivaVo_Connect_Setup";

                // 既に同名のフォルダが存在する場合は削除する
                if (Directory.Exists(saveFolder))
                {
                    // Clearing the old folder matters because ZipFile.ExtractToDirectory without
                    // an overwrite flag throws when a target file already exists.
                    try
                    {
                        Directory.Delete(saveFolder, true);
                    }
                    catch
                    {
                        // A locked or undeletable folder ends the attempt silently, back in the
                        // starting state.
                        InitializeWindowContents();
                        return;
                    }
                }

                // 新たにフォルダを作る
                try
                {
                    Directory.CreateDirectory(saveFolder);
                }
                catch
                {
                    InitializeWindowContents();
                    return;
                }

                // ダウンロード先ファイルパスを作成
                string destinationPath = Path.Combine(saveFolder, appName + ".zip");

                // ファイルをダウンロード
                try
                {
                    // ダウンロード
                    await _downloader.FileDownload(ConnectHubVersionChecker.ConnectHubInstallerUrl, destinationPath, _httpClient, _cts.Token);

                    // zipファイルを解凍
                    if (File.Exists(destinationPath))
                    {
                        destinationPath = Path.Combine(saveFolder, appName + ".zip");
                        // Extracts into saveFolder\BrivaVo_Connect_Setup, the folder where the
                        // next lines look for BrivaVo_Connect_Setup.exe.
                        ZipFile.ExtractToDirectory(destinationPath, Path.Combine(saveFolder, appName));
                    }

                    _installerName = Path.Combine(saveFolder, appName, $"{appName}.exe");
                    // Success is decided only by the executable existing after extraction, not by
                    // the download result.
                    if (File.Exists(_installerName))
                    {
                        // インストーラーの取得に成功
                        _isNeedReboot = true;

                        ExecuteButtonStr = Resources.CheckUpdateWindow_UpdateButton;

                        IsVisibleProgressBar = false;

                        IsVisibleCurrentVersion = true;
                        IsVisibleLatestVersion = true;
                        IsEnabledCancelButton = true;
                        IsEnabledExecuteButton = true;

                        Description = Resources.CheckUpdateWindow_ConfirmInstall;

                        _downloader.Reset();
                    }
                    else
                    {
                        // インストーラーの呼び出しに失敗（フォルダが見当たらない）
                        InitializeWindowContents();
                        _downloader.Reset();
                    }
                }
                catch (TaskCanceledException)
                {
                    // キャンセルが発生
                    _downloader.Reset();
                    // Cancellation from DownloadCancel arrives here as TaskCanceledException; this
                    // branch and the two below take the same reset steps.
                    InitializeWindowContents();
                }
                catch (IOException)
                {
                    // IOException例外
                    _downloader.Reset();
                    InitializeWindowContents();
                }
                catch (Exception)
                {
                    // 何か予期しない例外の発生（通信エラーなど）
                    _downloader.Reset();
                    InitializeWindowContents();
                }
            });
        }

        /// <summary>
        /// ダウンロード進捗状態プロパティ変更通知
        /// </summary>
        /// <param name="sender">FileDownloader</param>
        /// <param name="e"><see cref="FileDownloader_PropertyChanged(object, PropertyChangedEventArgs)"/></param>
        private void FileDownloader_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is FileDownloader downloader)
            {
                // Fraction from 0 to 1, e.g. Now 2,500,000 of Total 10,000,000 gives 0.25; the
                // division is in double, so a zero Total gives NaN or infinity rather than an
                // exception.
                ProgressValue = (double)_downloader.Now / _downloader.Total;
                // The format string receives a line break and the downloader's Progress value as
                // its two arguments.
                ProgressText = string.Format(Resources.CheckUpdateWindow_DownloadProgress, Environment.NewLine, downloader.Progress);
            }
        }

        /// <summary>
        /// Divides every base size by density, e.g. density 2 gives ButtonWidth 75 and a right
        /// margin of 27.5 for Margin4. The margins are built from the already scaled Size
        /// properties, so these must be assigned first.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            Size3L = 50 / density;
            SizeLL = 40 / density;
            SizeL = 30 / density;
            SizeM = 20 / density;
            SizeS = 10 / density;
            ButtonHeight = 30 / density;
            ButtonWidth = 150 / density;
            ButtonFontSize = 18 / density;
            DescriptionAreaHeight = 190 / density;
            DescriptionAreaWidth = 550 / density;
            ProgressBarWidth = 450 / density;
            Margin1 = new Thickness(0, SizeM, 0, 0);
            Margin2 = new Thickness(SizeL, SizeS, 0, 0);
            Margin3 = new Thickness(SizeL, 0, 0, 0);
            Margin4 = new Thickness(0, SizeL, 55 /density, 0);
            Margin5 = new Thickness(0, SizeM, 0, 0);
        }

        /// <summary>
        /// The toolkit generates ExecuteCommand from this method, taking the Popup as its
        /// parameter.
        /// </summary>
        [RelayCommand]
        public void Execute(Popup popup)
        {
            // Uses the same flag as InitializeWindowContents, so the action matches the button
            // label shown.
            if (DIContainer.EventSchedulerInstance().IsExistsLatestCunnectHubVersion)
            {
                this.UpdateHub();
            }
            else
            {
                // The popup is closed before the restart begins.
                popup.Close();
                RebootApp.Execute();
            }
        }

        [RelayCommand]
        public void Cancel(Popup popup)
        {
            // The owner is notified before the popup closes.
            NotifyClosedWindow();
            popup.Close();
        }

        [RelayCommand]
        public void DownloadCancel()
        {
            // Null-conditional calls make this harmless when no download has started or it was
            // already cancelled; nulling the field leaves UpdateHub to create a fresh source next
            // time.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            // Only the bar is reset here; buttons and texts are restored by the download task's
            // cancellation handler.
            ProgressValue = 0;
        }
    }
}
