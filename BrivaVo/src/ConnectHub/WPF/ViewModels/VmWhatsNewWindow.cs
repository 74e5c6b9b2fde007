/*
 * Backs the what's-new window. The constructor starts a loop that calls the view's Reload callback
 * and then waits an hour before calling it again. The checkbox saves the inverse of its state to
 * the application settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    internal class VmWhatsNewWindow : ViewModel
    {
        #region フィールド

        private readonly Task periodicReload;
        private readonly CancellationTokenSource reloadCancel = new();

        // コマンド
        private DelegateCommand<object>? _systemCommand;

        // チェックボックス状態
        private bool _whatsNewCheckBox;

        #endregion フィールド

        #region プロパティ

        public System.Action CloseWindow { get; set; }
        public System.Action Reload { get; set; }

        #endregion プロパティ

        #region コンストラクタ

        internal VmWhatsNewWindow()
        {
            periodicReload = new(async () => await PeriodicReload());
            periodicReload.Start();
        }

        #endregion コンストラクタ

        #region メソッド

        /// <summary>
        /// The loop runs until the window closes and calls StopReload. The 3,600,000 ms
        /// delay is 60 × 60 × 1000, one hour.
        /// </summary>
        private async Task PeriodicReload()
        {
            while (!reloadCancel.IsCancellationRequested)
            {
                Reload?.Invoke();
                try
                {
                    await Task.Delay(3600000, reloadCancel.Token);    // 1時間ごと
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Ends the hourly reload loop; the window calls it when it closes.
        /// </summary>
        public void StopReload() => reloadCancel.Cancel();

        #endregion メソッド

        #region コマンド

        public DelegateCommand<object> SystemCommand
        {
            get
            {
                if (_systemCommand == null)
                    _systemCommand = new(SystemCommandExecute);
                return _systemCommand;
            }
        }

        /// <summary>
        /// Closes only for the string parameter "close"; anything else is ignored.
        /// </summary>
        private void SystemCommandExecute(object x)
        {
            if (x is string command && command.Equals("close"))
            {
                CloseWindow?.Invoke();
            }
        }

        #endregion コマンド

        #region バインドプロパティ

        public bool WhatsNewCheckBox
        {
            get
            {
                return _whatsNewCheckBox;
            }
            set
            {
                _whatsNewCheckBox = value;
                // The stored setting is the opposite of the checkbox: ticking it saves
                // WhatsNewCheck as false and clearing it saves true. Every set writes the settings
                // to disk at once.
                Properties.Settings.Default.WhatsNewCheck = !_whatsNewCheckBox;
                Properties.Settings.Default.Save();

                RaisePropertyChanged(nameof(WhatsNewCheckBox));
            }
        }

        #endregion バインドプロパティ
    }
}
