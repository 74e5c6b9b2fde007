/*
 * Backs a licence window that shows the agreement address from resources and a consent checkbox,
 * and closes when the view sends the "close" system command. The view supplies the window actions,
 * and each is invoked only when set. Pressing agree hides the window, clears the checkbox and
 * awaits the injected sign-up window. After it returns, an internet check decides between loading
 * the company's subscription plan and showing the network-check window; a sign-up that ends
 * without a sign-in shows the window again.
 */
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Service;
using System;
using System.Net.Http;
using static BrivaVo.ConnectHub.WPF.ViewModels.VmLicenseWindow;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    class VmLicenseWindow : ViewModel
    {
        public Action CloseWindow { get; set; }
        public Action HideWindow { get; set; }
        public Action ShowWindow { get; set; }
        public Action CompletedSignup { get; set; }
        public Action ShowCheckNetworkWindow { get; set; }

        IShowWindowAsyncService _signupService;
        private DelegateCommand<object> _systemCommand;
        private string m_AgreementURL = string.Empty;
        public VmLicenseWindow(IShowWindowAsyncService signup)
        {
            AgreementURL = Resources.AgreementURL;
            this._signupService = signup;

        }
        /// <summary>
        /// Created on first access and reused afterwards, so bindings always get the same command
        /// instance.
        /// </summary>
        public DelegateCommand<object> SystemCommand => _systemCommand ?? (_systemCommand = new DelegateCommand<object>(SystemCommandExecute));

        private void SystemCommandExecute(object x)
        {
            // Only the exact string "close" acts. Null, other strings and other types are ignored.
            if (x is string command && command == "close")
            {
                if (CloseWindow != null)
                {
                    CloseWindow();
                }
            }
        }

        public string AgreementURL
        {
            get => m_AgreementURL;
            set
            {
                m_AgreementURL = value;
                RaisePropertyChanged("AgreementURL");
            }
        }

        public bool IsCheckedAgreement
        {
            get => m_IsCheckedAgreement;
            set
            {
                m_IsCheckedAgreement = value;
                RaisePropertyChanged("IsCheckedAgreement");
            }
        }

        private bool m_IsCheckedAgreement = false;
        DelegateCommand _agreementButtonCommand;

        /// <summary>
        /// Register command
        /// </summary>
        public DelegateCommand AgreementButtonCommand => _agreementButtonCommand ?? (_agreementButtonCommand = new DelegateCommand(RegisterPressedAsync));

        /// <summary>
        /// Register button clicked.
        /// </summary>
        async void RegisterPressedAsync()
        {
            HideWindow?.Invoke();
            // Clearing consent here means the checkbox starts unticked if the window is shown
            // again.
            IsCheckedAgreement = false;

            // Sign-up must finish before the network check runs.
            await _signupService.ShowWindowAsync();

            using (HttpClient client = new HttpClient())
            {
                // The client only lives for this check. It is disposed when the using block ends,
                // after the result has been awaited.
                client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204");

                if (await Network.IsConnectedNetwork(client))
                {
                    CheckAccountInfo();
                }
                else
                {
                    ShowCheckNetworkWindow?.Invoke();
                }
            }
        }

        async public void CheckAccountInfo()
        {
            var companyContext = await DIContainer.AccountManagerInstance().CompanyContext();

            // When not signed in, no plan is loaded, CompletedSignup is not raised and the window
            // hidden for the sign-up is shown again.
            if (companyContext.IsSignin)
            {
                var acc = DIContainer.AccountManagerInstance();
                var plan = await ConnectHub3.Core.Cloud.API.UserInfo.CheckSubscription(DIContainer.CloudUploaderInstance().D2CInvoke);
                // The plan is stored on the same account manager that supplied the company
                // context.
                acc.SubscriptionPlan = plan;

                CompletedSignup?.Invoke();
            }
            else
            {
                ShowWindow?.Invoke();
            }
        }
    }
}
