/*
 * Holds the text for the registered-hub window: a machine name and an account ID bound to the
 * view, plus a system command whose "close" parameter calls the window-supplied CloseWindow
 * delegate.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using System;
namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    internal class VmCheckRegisteredHubWindow : ViewModel
    {
        public Action? CloseWindow { get; set; }

        private DelegateCommand<object>? _systemCommand;
        public DelegateCommand<object> SystemCommand
        {
            get
            {
                // The command is created on the first read of SystemCommand and reused afterwards.
                if ( _systemCommand == null ) {
                    _systemCommand = new DelegateCommand<object>(SystemCommandExecute);
                }
                return _systemCommand;
            }
        }

        private void SystemCommandExecute(object? x)
        {
            // Null, other strings and non-string parameters are ignored, and nothing happens when
            // CloseWindow is unset.
            string? command = x as string;
            if ( command is not null && command.Equals("close") ) {
                CloseWindow?.Invoke();
            }
        }

        #region バインディング
        /// <summary>
        /// These initial texts show until the setters replace them; each assignment raises
        /// PropertyChanged even when the text is unchanged.
        /// </summary>
        private string _machineName = $"VG3-640_ZYY9999";
        public string MachineName
        {
            get
            {
                return this._machineName;
            }
            set
            {
                this._machineName = value;
                this.RaisePropertyChanged(nameof(this.MachineName));
            }
        }

        private string _accountID = $"e-mailを表示";
        public string AccountID
        {
            get
            {
                return this._accountID;
            }
            set
            {
                this._accountID = value;
                this.RaisePropertyChanged(nameof(this.AccountID));
            }
        }
        #endregion
    }
}
