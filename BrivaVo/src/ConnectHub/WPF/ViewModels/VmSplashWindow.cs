/*
 * Drives the start-up splash screen. It shows the application version and initializes the IoT hub,
 * then keeps running the scheduler's splash process until a run succeeds or FinishApplication is
 * set. While a run is in progress, the scheduler's PropertyChanged event reports each stage, and
 * the stage is mapped to one of three status messages. When a run fails, the result is routed to
 * window callbacks assigned by the view. A callback that is still null is skipped. Dispose removes
 * the progress subscription.
 */
using BrivaVo.ConnectHub3.Core;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Utility;
using BrivaVo.ConnectHub.WPF.Views;
using System;
using System.Threading.Tasks;
using static BrivaVo.ConnectHub3.Core.Scheduler.EventScheduler;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
	internal class VmSplashWindow : ViewModel
	{
		/// <summary>
		/// Window callbacks set by the view. Each one is invoked with a null-conditional call, so
		/// an unassigned callback does nothing.
		/// </summary>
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

			// The hub is initialized synchronously, before the splash loop below starts.
			DIContainer.IoTHubDevicesInstance().InitializeIoTHub();

			// Not awaited. Initialize returns at the first await inside the loop, and the loop
			// keeps running afterwards.
			this.RunSplashProcess();
		}

		/// <summary>
		/// Runs the splash process so that its exceptions reach the dispatcher.
		/// </summary>
		private async void RunSplashProcess()
		{
			await this.ExecuteSplashProcess();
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
			// Stages not listed here, including the failure stages, leave the previous message in
			// place.
			switch (DIContainer.EventSchedulerInstance().SplashStage)
			{
				// Local start-up: the stage named is the one now running
				case SplashProcessStage.INITIALIZE:
				case SplashProcessStage.LOAD_HUB_SETTINGS:
					//// 「Connect Hub」を起動中です
					this.Message = Properties.Resources.StartConnectHub;
					break;

				// Printer commander and printer search
				case SplashProcessStage.INIT_PRINTER_COMMANDER:
				case SplashProcessStage.PRINTER_SEARCH:
					//// 「プリンターを検索中…」
					this.Message = Properties.Resources.SearchPrinterMsg;
					break;

				// Cloud steps: sign-in, certificate, module sync, subscription
				case SplashProcessStage.ACCOUNT_CHECK:
				case SplashProcessStage.CHECK_CERTIFICATE:
				case SplashProcessStage.SYNC_DEFAULT_DLL:
				case SplashProcessStage.CHECK_SUBSCRIPTION:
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
			// Removing the handler first keeps a repeated call from subscribing it twice. Removing
			// a handler that is not attached has no effect.
			DIContainer.EventSchedulerInstance().PropertyChanged += this._scheduler_PropertyChanged;

			// The loop has only two exits: FinishApplication becoming true, or a successful
			// SplashProcess run. Both fall through to CloseWindow.
			while (true)
			{
				if (this.FinishApplication == true)
				{
					break;
				}

				if (this.CanProceedSplashProcess == false)
				{
					// While CanProceedSplashProcess is false, the loop pauses and rechecks both
					// flags every 100 ms.
					await Task.Delay(100);
				}
				else
				{
					//// 立ち上がり処理実行
					bool isSucceed = await DIContainer.EventSchedulerInstance().SplashProcess(true);

					if (isSucceed == true)
					{
						// The main window is shown first, and CloseWindow runs afterwards, after
						// the loop ends.
						this.ShowMainWindow?.Invoke();
						break;
					}

					// The break statements here only leave the switch. After any failure the loop
					// goes round again, and if CanProceedSplashProcess is still true,
					// SplashProcess is called again at once.
					switch (DIContainer.EventSchedulerInstance().SplashStage)
					{
						case SplashProcessStage.NO_SIGNIN:
							// If no welcome callback is set, NO_SIGNIN falls through to the same
							// retry as the other stages.
							if (this.ShowWelcomeWindow is not null)
							{
								this.ShowWelcomeWindow?.Invoke();
								continue;
							}
							break;
						case SplashProcessStage.NO_CERTIFICATE:
							if (this.ShowCertificateWarnigWindow is not null)
							{
								this.ShowCertificateWarnigWindow?.Invoke();
								continue;
							}
							break;
						case SplashProcessStage.FAILED_SYNC_DEFAULT_DLL:
						case SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER:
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

		/// <summary>
		/// Polled by the splash loop. False pauses it, and true lets the next attempt run.
		/// </summary>
		public bool CanProceedSplashProcess { get; set; } = true;
		/// <summary>
		/// Checked at the top of each loop iteration. True ends the loop and closes the splash
		/// window.
		/// </summary>
		public bool FinishApplication { get; set; } = false;
	}
}
