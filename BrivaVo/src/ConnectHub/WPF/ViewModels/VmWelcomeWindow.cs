/*
 * Drives the welcome window. The sign-in command opens the injected service and waits for it, then
 * asks the shared account manager whether the company context is signed in. If it is, the command
 * fetches the subscription plan and closes both windows. The register command only asks the view
 * to show the license window. The view sets the three Action callbacks, and any callback left
 * unset is skipped. Each command is created the first time it is bound and reused after that.
 */
using System;
using System.Threading.Tasks;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Service;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    internal class VmWelcomeWindow : ViewModel
    {
        private IShowWindowAsyncService _signinService;
        private DelegateCommand<object>? _systemCommand;
        private DelegateCommand? _signInButtonCommand;
        private DelegateCommand? _registerButtonCommand;

        public System.Action CloseWindow { get; set; }
        public System.Action ShowLicenseWindow { get; set; }
        public System.Action CloseLicenseWindow { get; set; }

        public VmWelcomeWindow(IShowWindowAsyncService signin)
        {
            this._signinService = signin;
        }

        /// <summary>
        /// Reads the flag from the company context of the account manager that DIContainer
        /// supplies. It is checked again after the sign-in window returns, because that window
        /// returning does not by itself mean sign-in succeeded.
        /// </summary>
        public async Task<bool> IsSignIn()
        {
            var accountManager = DIContainer.AccountManagerInstance();
            var companyContext = await accountManager.CompanyContext();
            return companyContext.IsSignin;
        }

        #region コマンド

        public DelegateCommand<object> SystemCommand
        {
            get
            {
                if (_systemCommand == null)
                {
                    _systemCommand = new(SystemCommandExecute);
                }
                return _systemCommand;
            }
        }

        /// <summary>
        /// Only the string parameter "close" closes the window; null, other strings and non-string
        /// values are ignored.
        /// </summary>
        private void SystemCommandExecute(object x)
        {
            if (x is string command && command.Equals("close"))
            {
                CloseWindow?.Invoke();
            }
        }

        public DelegateCommand SignInButtonCommand
        {
            get
            {
                if (_signInButtonCommand == null)
                {
                    _signInButtonCommand = new(SignInPressed);
                }
                return _signInButtonCommand;
            }
        }

        private async void SignInPressed()
        {
            await _signinService.ShowWindowAsync();



            if (await IsSignIn())
            {

                var accountManager = DIContainer.AccountManagerInstance();
                // The plan is stored on the account manager before any window closes, so code that
                // runs after the welcome window is gone can read it.
                accountManager.SubscriptionPlan = await UserInfo.CheckSubscription(DIContainer.CloudUploaderInstance().D2CInvoke);

                CloseLicenseWindow?.Invoke();
                CloseWindow?.Invoke();
            }


        }

        public DelegateCommand RegisterButtonCommand
        {
            get
            {
                if (_registerButtonCommand == null)
                {
                    _registerButtonCommand = new(RegisterPressed);
                }
                return _registerButtonCommand;
            }
        }

        private void RegisterPressed()
        {

            ShowLicenseWindow?.Invoke();

        }

        #endregion コマンド
    }
}
