using CommonUtility;
using BrivaVo.ConnectHub.Core;
using BrivaVo.ConnectHub.WPF.Behaviors;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Utility;
using BrivaVo.ConnectHub.WPF.Views;
using System;
using System.Threading.Tasks;
using static BrivaVo.ConnectHub.Core.Scheduler.EventScheduler;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
	internal class VmSplashWindow : ViewModel
	{
		public Action ShowWelcomeWindow { get; set; } = null;
		public Action ShowMainWindow { get; set; } = null;
		public Action ShowUpdateWindow { get; set; } = null;
		public Action ShowCheckNetworkWindow { get; set; } = null;
		public Action ShowCertificateWarnigWindow { get; set; } = null;
		public Action CloseWindow { get; set; } = null;

		private string m_Message = string.Empty;
		private string _version = string.Empty;

		/// <summary>
		/// 初期化処理.
		/// </summary>
		public void Initialize()
		{
			// Get application version number
			Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() is var v && v is not null ? v : "0.0.0.0";

			DIContainer.IoTHubDevicesInstance().InitializeIoTHub();

			this.ExecuteSplashProcess();
		}

		/// <summary>
		/// dispose object and properties
		/// </summary>
		public void Dispose()
		{
			//// 進捗通知を解除
			DIContainer.EventSchedulerInstance().PropertyChanged -= this._scheduler_PropertyChanged;
		}

		/// <summary>
		/// 進捗通知
		/// </summary>
		/// <param name="sender">from contents</param>
		/// <param name="e">PropertyChanged</param>
		private void _scheduler_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			this.UpdateSplashMessage();
		}


		/// <summary>
		/// UpdateSplashMessage
		/// </summary>
		public void UpdateSplashMessage()
		{
			switch (DIContainer.EventSchedulerInstance().SplashStage)
			{
				// Utitity Log Setting
				case SplashProcessStage.UtiltiyLogSettingCompleted:
				// PrinterSettings
				case SplashProcessStage.PrinterSettingsCompleted:
				// Azure IoTHubManager
				case SplashProcessStage.AzureIoTHubManagerCompleted:
				// Check and Create Folder
				case SplashProcessStage.CheckAndCreateFolderCompleted:
					//// 「Connect Hub」を起動中です
					this.Message = Properties.Resources.StartConnectHub;
					break;

				// Main Window is finished
				case SplashProcessStage.DataManageMentCompleted:
					//// 「プリンターを検索中…」
					this.Message = Properties.Resources.SearchPrinterMsg;
					break;

				// Check Cloud's device is registered current hardware in Local
				case SplashProcessStage.CloudSettingsCompleted:
				// Get POP credentials from Connect HUB
				case SplashProcessStage.GetPOPCredentialsCompleted:
					//// 「接続確認中……」
					this.Message = Properties.Resources.ConnectionCheckMsg;
					break;
			}
		}

		/// <summary>スプラッシュ表示処理</summary>
		public async Task ExecuteSplashProcess()
		{
			//// 進捗通知を受信するようにする
			DIContainer.EventSchedulerInstance().PropertyChanged -= this._scheduler_PropertyChanged;
			DIContainer.EventSchedulerInstance().PropertyChanged += this._scheduler_PropertyChanged;

			while (true)
			{
				if (this.FinishApplication == true)
				{
					break;
				}

				if (this.CanProceedSplashProcess == false)
				{
					await Task.Delay(100);
				}
				else
				{
					//// 立ち上がり処理実行
					bool isSucceed = await DIContainer.EventSchedulerInstance().SplashProcess(true);

					if (isSucceed == true)
					{
						this.ShowMainWindow?.Invoke();
						break;
					}

					switch (DIContainer.EventSchedulerInstance().SplashStage)
					{
						case SplashProcessStage.ConnectHubVersionCheckCompleted:
							if (this.ShowWelcomeWindow is not null)
							{
								this.ShowWelcomeWindow?.Invoke();
								continue;
							}
							break;
						case SplashProcessStage.ConnectOnCloudCompleted:
							if (this.ShowCertificateWarnigWindow is not null)
							{
								this.ShowCertificateWarnigWindow?.Invoke();
								continue;
							}
							break;
						case SplashProcessStage.GetPOPCredentialsCompleted:
						case SplashProcessStage.CloudSettingsCompleted:
							this.ShowCheckNetworkWindow?.Invoke();
							break;
						default:
							continue;
					}
				}
			}

			this.CloseWindow?.Invoke();
		}

		/// <summary>
		/// Message
		/// </summary>
		public string Message
		{
			get => this.m_Message;

			set
			{
				this.m_Message = value;
				RaisePropertyChanged(nameof(this.Message));
			}
		}

		public string Version 
		{
			get => this._version; 
			set
			{
				_version = value;
				RaisePropertyChanged(nameof(this.Version));
			} 
		}

		public bool CanProceedSplashProcess { get; set; } = true;
		public bool FinishApplication { get; set; } = false;
	}
}
