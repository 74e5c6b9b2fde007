/*
 * Offers either a new installer or a plain restart in a small dialog, based on scheduler flags
 * read once at construction. When a hub update exists, the first button click downloads a zip into
 * the user's Downloads folder and extracts it. Once the installer exe is found, the button turns
 * into an update button. The second click asks for confirmation, starts the installer with
 * "RunAs", sets NeedHubFinish and closes the window. Download progress arrives through
 * FileDownloader's PropertyChanged as a percentage. Closing the window cancels a download that has
 * not run to completion.
 */
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Utility;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using static BrivaVo.ConnectHub3.Core.Cloud.API.ConnectHubVersionChecker;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
	internal class VmUpdateWindow : ViewModel
	{
		/// <summary>
		/// Outcome of one download run. The finally block in VersionUpdate reports an error for any
		/// result still left as FAILED.
		/// </summary>
		private enum UpdateResult
		{
			SUCCEED,
			CANCEL,
			FAILED
		}

		/// <summary>
		/// Static, so every instance shares it and it is reused for each download.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient();
		private string _installerName = string.Empty;
		/// <summary>
		/// Set once the installer is in place. It switches the next VersionUpdate call from
		/// downloading to launching the installer.
		/// </summary>
		private bool _isReboot;
		private FileDownloader _downloader;
		private string _downloadPath = string.Empty;
		/// <summary>
		/// Reset to FAILED on each VersionUpdate call. Only the success branch or the cancel branch
		/// avoids the failure report.
		/// </summary>
		private UpdateResult _updateResult = UpdateResult.FAILED;
		private bool _isExistsHubUpdate;
		private bool _isExistsSeriesdllUpdate;
		private string _sizeOfUpdateConnectHub = string.Empty;
		private string _sizeOfUpdatePOP = string.Empty;
		private string _versionOfConnectHub = string.Empty;
		private Brush _colorConnectHubUpload = new SolidColorBrush(Colors.Gray);
		private Brush _colorPOPUpload = new SolidColorBrush(Colors.Gray);
		private string _excuteButtonStr = string.Empty;
		private string _updateContentText = string.Empty;
		private string _description = string.Empty;
		private Visibility _updateContentsVisibility = Visibility.Collapsed;
		private int _windowHeight = 250;
		private bool _isExecuteButtonEnabled = true;

		private CancellationTokenSource? _cts;
		private DelegateCommand<object>? _Update_Button_Click;

		/// <summary>
		/// Holds the current download, so a second click can detect it and closing can cancel or
		/// dispose it.
		/// </summary>
		public Task DownloadTask;

		#region System command action

		public Action CloseWindow { get; set; } = null;
		private DelegateCommand<object>? _systemCommand;

		#endregion
		public VmUpdateWindow()
		{
			this._downloader = new();
			this._downloader.PropertyChanged += this.FileDownloader_PropertyChanged;

			// set downloads folder path
			dynamic? downloads = ((dynamic?)Activator.CreateInstance(
				Type.GetTypeFromProgID("Shell.Application")))?.
				Namespace("shell:Downloads");
			// The Downloads folder is resolved through the Shell.Application COM object. If the
			// lookup yields null, the path stays empty, and the installer folder below becomes a
			// path relative to the current directory.
			this._downloadPath = (string)(downloads?.Self.Path ?? string.Empty);

			// These flags are read only here, so Initialize and Update_Button_Click see the state
			// as it was at construction.
			_isExistsHubUpdate = DIContainer.EventSchedulerInstance().IsExistsLatestCunnectHubVersion;
			_isExistsSeriesdllUpdate = DIContainer.EventSchedulerInstance().IsExistsLatestDllVersion;
		}

		public void Initialize()
		{
			IsPOPUploadEnable = true;
			ColorConnectHubUpload = new SolidColorBrush(Colors.Black);
			ColorPOPUpload = new SolidColorBrush(Colors.Black);

			// With a hub update, the dialog is 250 high and shows the version line. Otherwise it
			// is 150 high and offers only a restart.
			if (_isExistsHubUpdate == true)
			{
				WindowHeight = 250;

				Description = Resources.UpdateNotice;
				UpdateContentText = Resources.AppName;
				UpdateContentsVisibility = Visibility.Visible;
				ExecuteButtonStr = Resources.Download;
				VersionOfConnectHub = "ver. " + ConnectHubLatestVersion;
			}
			else
			{
				WindowHeight = 150;

				Description = Resources.UpdateNotice_Seriesdll;
				UpdateContentText = string.Empty;
				UpdateContentsVisibility = Visibility.Collapsed;
				ExecuteButtonStr = Resources.Reboot;
				VersionOfConnectHub = string.Empty;
			}
		}

		public bool NeedHubFinish { get; set; } = false;

		public DelegateCommand<object>? Update_Button_Click
		{
			get
			{
				// The command is built on first read and then kept. The choice between
				// VersionUpdate and RebootApp.Execute is therefore fixed for the lifetime of this
				// instance.
				if (_Update_Button_Click is null)
				{
					if (_isExistsHubUpdate == true)
					{
						_Update_Button_Click = new(VersionUpdate);
					}
					else
					{
						_Update_Button_Click = new(RebootApp.Execute);
					}
				}

				return _Update_Button_Click;
			}
		}

		#region Execute commands action
		private async void VersionUpdate(object? x)
		{
			// Each click creates a fresh token source and replaces _cts.
			// GetCancellationTokenSource and the close command both act on the latest run.
			this._cts = new CancellationTokenSource();
			this._updateResult = UpdateResult.FAILED;


			// Second phase, reached only after a successful download has set _isReboot.
			if (_isReboot == true)
			{
				var dialogResult = MessageBox.Show(Resources.CloseAppAndUpdateMsg, Resources.UpdateConnectHub,
															MessageBoxButton.YesNo, MessageBoxImage.Question);
				if (dialogResult == MessageBoxResult.Yes)
				{
					if (string.IsNullOrEmpty(this._installerName) == false)
						ProcessManager.ExcuteProcess(this._installerName, "RunAs");

					this.NeedHubFinish = true;
					ConnectHub3.Core.Utility.Log.logger.Info("Update Hub version and Reboot application.");
					// Closing through SystemCommandExecute also cancels or disposes DownloadTask
					// before CloseWindow runs.
					this.SystemCommandExecute("close");
				}

				return;
			}

			// バージョンアップを実行
			if (DownloadTask is not null)
			{
				// A finished task is disposed and replaced. An unfinished one reports
				// WaitingForActivation, because Task.Run with an async lambda returns a proxy
				// task. A click during a download therefore returns without starting another.
				if (DownloadTask.IsCompleted == true)
				{
					DownloadTask.Dispose();
				}
				else if (DownloadTask.Status == TaskStatus.WaitingForActivation)
				{
					return;
				}
			}
			IsPOPUploadEnable = false;
			// The task captures this flag and waits on it in one-second steps before declaring
			// success. It is set to true just after the task has been started.
			var IsPOPUpddateCompleted = false;

			DownloadTask = Task.Run(async () =>
			{
				// For example, the zip is saved as
				// <Downloads>\ConnectHubInstaller\BrivaVo_Connect_Setup.zip and extracted to
				// ...\ConnectHubInstaller\BrivaVo_Connect_Setup. The installer is then expected at
				// ...\BrivaVo_Connect_Setup\BrivaVo_Connect_Setup.exe.
				string saveFolder = Path.Combine(this._downloadPath, "ConnectHubInstaller");
				string appName = "BrivaVo_Connect_Setup";

				// The folder is wiped so extraction never meets older files. These early returns
				// happen before the try/finally, so the error dialog appears only once.
				if (Directory.Exists(saveFolder) == true)
				{
					try
					{
						Directory.Delete(saveFolder, true);
					}
					catch
					{
						this.SizeOfUpdateConnectHub = Resources.DownloadFailed;
						MessageBox.Show(
								Resources.DownloadFailedMsg,
								Resources.UpdateConnectHub,
								MessageBoxButton.OK,
								MessageBoxImage.Error
						);
						return;
					}

				}

				try
				{
					Directory.CreateDirectory(saveFolder);
				}
				catch
				{
					this.SizeOfUpdateConnectHub = Resources.DownloadFailed;
					MessageBox.Show(
							Resources.DownloadFailedMsg,
							Resources.UpdateConnectHub,
							MessageBoxButton.OK,
							MessageBoxImage.Error
					);

					return;
				}

				string destinationPath = Path.Combine(saveFolder, appName + ".zip");


				try
				{
					// The button is disabled during the download and re-enabled on every outcome
					// below.
					this.IsExecuteButtonEnabled = false;

					await _downloader.FileDownload(
						ConnectHubVersionChecker.ConnectHubInstallerUrl,
						destinationPath,
						_httpClient,
						this._cts.Token);

					if (File.Exists(destinationPath) == true)
						ZipFile.ExtractToDirectory(destinationPath, Path.Combine(saveFolder, appName));

					this.SizeOfUpdateConnectHub = Resources.DownloadCompleted;
					this.IsExecuteButtonEnabled = true;

					_installerName = Path.Combine(saveFolder, appName, appName + ".exe");
					// Success requires the exe to exist after extraction. If it is missing,
					// _updateResult stays FAILED and the finally block reports the failure.
					if (File.Exists(this._installerName) == true)
					{
						while (IsPOPUpddateCompleted == false)
						{
							await Task.Delay(1000);
						}

						this._isReboot = true;
						ExecuteButtonStr = Resources.Update;
						this._updateResult = UpdateResult.SUCCEED;
					}
				}
				catch (TaskCanceledException) when (this._cts.Token.IsCancellationRequested)
				{
					this.IsExecuteButtonEnabled = true;
					this._updateResult = UpdateResult.CANCEL;
					this._cts.Token.ThrowIfCancellationRequested();
				}
				catch (IOException)
				{
					this.IsExecuteButtonEnabled = true;
					throw new Exception("Download was failed");
				}
				finally
				{
					if (this._updateResult == UpdateResult.FAILED)
					{
						this.SizeOfUpdateConnectHub = Resources.DownloadFailed;
						MessageBox.Show(
							Resources.DownloadFailedMsg,
							Resources.UpdateConnectHub,
							MessageBoxButton.OK,
							MessageBoxImage.Error
						);
						this.IsExecuteButtonEnabled = true;
						throw new Exception("Download was failed");
					}
				}
			}, _cts.Token);

			// Both branches release the wait inside the task.
			if (IsPOPUploadChecked == true)
			{
				IsPOPUpddateCompleted = true;
			}
			else
			{
				IsPOPUpddateCompleted = true;
			}
		}

		private void FileDownloader_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (sender is FileDownloader v)
			{
				// Every property change shows the current progress; for example, 42 becomes "42%".
				// The completed or failed text overwrites it later.
				this.SizeOfUpdateConnectHub = v.Progress.ToString() + "%";
			}
		}
		public DelegateCommand<object>? SystemCommand
		{
			get
			{
				if (_systemCommand == null)
				{
					_systemCommand = new DelegateCommand<object>(SystemCommandExecute);
				}
				return _systemCommand;
			}
		}

		private void SystemCommandExecute(object? x)
		{
			// Only the string "close" is acted on. Any other parameter is ignored.
			if (x is not null and string s)
			{
				if (s.Equals("close"))
				{
					// A null DownloadTask also counts as not completed, so any current token
					// source is cancelled before the window closes. A completed task is disposed
					// instead.
					if (DownloadTask?.Status != TaskStatus.RanToCompletion)
					{
						_cts?.Cancel();
						_cts?.TryReset();
					}
					else
					{
						DownloadTask?.Dispose();
					}

					this.CloseWindow?.Invoke();
					return;
				}
			}

			return;
		}
		#endregion

		/// <summary>
		/// Returns the source from the most recent VersionUpdate call, or null before the first
		/// call.
		/// </summary>
		public CancellationTokenSource? GetCancellationTokenSource() => _cts;

		#region Binding Properties

		/// <summary>
		/// Initialize sets this to true, and starting a download sets it to false.
		/// </summary>
		public bool IsPOPUploadEnable
		{
			get => _isPOPUploadEnable;
			set
			{
				_isPOPUploadEnable = value;
				RaisePropertyChanged(nameof(IsPOPUploadEnable));
			}
		}

		private bool _isPOPUploadEnable;

		public string SizeOfUpdateConnectHub
		{
			get => _sizeOfUpdateConnectHub;
			set
			{
				_sizeOfUpdateConnectHub = value;
				RaisePropertyChanged(nameof(SizeOfUpdateConnectHub));
			}
		}

		public string SizeOfUpdatePOP
		{
			get => _sizeOfUpdatePOP;
			set
			{
				_sizeOfUpdatePOP = value;
				RaisePropertyChanged(nameof(SizeOfUpdatePOP));
			}
		}

		public string VersionOfConnectHub
		{
			get => _versionOfConnectHub;
			set
			{
				_versionOfConnectHub = value;
				RaisePropertyChanged(nameof(VersionOfConnectHub));
			}
		}

		public Brush ColorConnectHubUpload
		{
			get => _colorConnectHubUpload;
			set
			{
				_colorConnectHubUpload = value;
				RaisePropertyChanged(nameof(ColorConnectHubUpload));
			}
		}

		public Brush ColorPOPUpload
		{
			get => _colorPOPUpload;
			set
			{
				_colorPOPUpload = value;
				RaisePropertyChanged(nameof(ColorPOPUpload));
			}
		}

		public bool IsPOPUploadChecked
		{
			get => _isPOPUploadChecked;
			set
			{
				_isPOPUploadChecked = value;
				RaisePropertyChanged(nameof(IsPOPUploadChecked));
			}
		}
		private bool _isPOPUploadChecked;

		public string ExecuteButtonStr
		{
			get => _excuteButtonStr;
			set
			{
				_excuteButtonStr = value;
				RaisePropertyChanged(nameof(ExecuteButtonStr));
			}
		}

		/// <summary>
		/// From here on, the setters skip notification when the value is unchanged. The setters
		/// above notify on every assignment.
		/// </summary>
		public string UpdateContentText
		{
			get => _updateContentText;
			set
			{
				if (_updateContentText == value) return;
				_updateContentText = value;
				RaisePropertyChanged(nameof(UpdateContentText));
			}
		}

		public string Description
		{
			get => _description;
			set
			{
				if (_description == value) return;
				_description = value;
				RaisePropertyChanged(nameof(Description));
			}
		}

		public Visibility UpdateContentsVisibility
		{
			get => _updateContentsVisibility;
			set
			{
				if (_updateContentsVisibility == value) return;
				_updateContentsVisibility = value;
				RaisePropertyChanged(nameof(UpdateContentsVisibility));
			}
		}

		public int WindowHeight
		{
			get => _windowHeight;
			set
			{
				if (_windowHeight == value) return;
				_windowHeight = value;
				RaisePropertyChanged(nameof(WindowHeight));
			}
		}
		/// <summary>
		/// Starts as true. VersionUpdate turns it off only for the duration of a download.
		/// </summary>
		public bool IsExecuteButtonEnabled
		{
			get => _isExecuteButtonEnabled;
			set
			{
				if (_isExecuteButtonEnabled == value) return;
				_isExecuteButtonEnabled = value;
				RaisePropertyChanged(nameof(IsExecuteButtonEnabled));
			}
		}
		#endregion
	}
}
