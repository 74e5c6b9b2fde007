/*
 * Runs a two-step sign-in popup as a small state machine: the stored stage decides which fields,
 * message and button labels are shown, and the Prev and Next commands pick the following stage
 * from it. Next on the address stage shows a processing message, reads the address through the
 * view-supplied GetEntryText callback and resolves it to a user name. Next on the password stage
 * stores that name and the password in the account manager and signs in. Success closes the popup
 * with true; cancel, reset or leaving from an error closes it with false.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using BrivaVo.ConnectHub3.Maui.Models;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Resources;
using System.Threading.Tasks;


namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmSigninFlowPopup : ViewModel
    {
        /// <summary>
        /// Stages of the dialog: UpdateUIContents lays out each one, and PrevButton and NextButton
        /// branch on the stored one. UNDEFINE is never assigned here; it is only the field's
        /// default before Initialize runs.
        /// </summary>
        enum UIStage
        {
            UNDEFINE,
            WAIT_MAILADDRESS,
            WAIT_PASSWORD,
            PROCESSING,
            INVALID_MAILADDRESS,
            INVALID_PASSWORD,
            UNEXPECTED_ERROR,
            HTTPREQUEST_ERROR
        }

        readonly ResourceManager _resourceManager;

        /// <summary>
        /// User name returned for the e-mail address, set only after a non-empty result and later
        /// handed to SetSigninInfo together with the password.
        /// </summary>
        private string usernameText = string.Empty;
        private readonly Popup _popup;
        /// <summary>
        /// Supplied by the view: given the key "mailaddress" or "password", returns that entry's
        /// text. It is dereferenced without a null check, so the view must assign it before Next is
        /// used.
        /// </summary>
        public Func<string, Task<string>>? GetEntryText;
        /// <summary>
        /// Optional view callback that focuses the password entry; it is invoked only after the
        /// password stage has been laid out.
        /// </summary>
        public Action? SetPasswordEntryFocus;
        /// <summary>
        /// Written at the start of every UpdateUIContents call and read by the commands to choose
        /// their action.
        /// </summary>
        private UIStage currentStage;

        [ObservableProperty] private bool _messageVisibility;
        [ObservableProperty] private bool _mainContentsVisibility;
        [ObservableProperty] private bool _mailAddressEntryVisibility;
        [ObservableProperty] private bool _mailAddressTextVisibility;
        [ObservableProperty] private bool _passwordVisibility;
        [ObservableProperty] private bool _prevButtonEnable;
        [ObservableProperty] private bool _nextButtonVisible;
        [ObservableProperty] private string _messageText = string.Empty;
        [ObservableProperty] private string _mailAddressText = string.Empty;
        [ObservableProperty] private string _prevButtonText = string.Empty;
        [ObservableProperty] private string _nextButtonText = string.Empty;
        /// <summary>
        /// Typed as object, so a field can hold either a hex string, as here, or a Color value, as
        /// for the cancel button.
        /// </summary>
        [ObservableProperty] private object _okButtonColor = "#4472C4";
        [ObservableProperty] private object _resetButtonColor = "#4472C4";
        [ObservableProperty] private object _cancelButtonColor = Colors.Gray;
        /// <summary>
        /// Base sizes before density scaling; the constructor replaces all of them through
        /// UpdateContentsSize.
        /// </summary>
        [ObservableProperty] private double _size3L = 40;
        [ObservableProperty] private double _sizeLL = 30;
        [ObservableProperty] private double _sizeL = 25;
        [ObservableProperty] private double _sizeM = 20;
        [ObservableProperty] private double _sizeS = 15;
        [ObservableProperty] private double _sizeSS = 10;
        [ObservableProperty] private double _sizeSSS = 5;
        [ObservableProperty] private double _buttonHeight = 30;
        [ObservableProperty] private double _buttonWidth = 100;
        [ObservableProperty] private double _buttonWidthWide = 140;
        [ObservableProperty] private double _entryHeight = 50;
        [ObservableProperty] private double _entryWidth = 280;
        [ObservableProperty] private double _buttonCornerRadius = 10;
        [ObservableProperty] private double _fontSize = 12;
        [ObservableProperty] private Thickness _margin = new(10, 0);
        [ObservableProperty] private Thickness _padding = new(0, 30);


        public VmSigninFlowPopup(Popup popup)
        {
            _popup = popup;

            _resourceManager = new ResourceManager(typeof(BrivaVo.ConnectHub3.Maui.Properties.Resources));

            // Scales once at creation; for a density of 2, the 280 entry width becomes 140.
            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);

        }


        /// <summary>
        /// Must run before the commands do anything, since both ignore the starting UNDEFINE stage.
        /// </summary>
        public void Initialize()
        {
            UpdateUIContents(UIStage.WAIT_MAILADDRESS);
        }

        private Task UpdateUIContents(UIStage stage)
        {
            return Task.Run(async () =>
            {
                // The stage is recorded before any await, so a command fired while the password
                // stage is still reading the address already sees WAIT_PASSWORD.
                currentStage = stage;

                switch (stage)
                {
                    case UIStage.WAIT_MAILADDRESS:
                        MainContentsVisibility = true;
                        MessageVisibility = false;
                        MailAddressEntryVisibility = true;
                        MailAddressTextVisibility = false;
                        PasswordVisibility = false;
                        PrevButtonText = GetLocalizedString("SigninFlow_Cancel");
                        NextButtonText = GetLocalizedString("SigninFlow_Next");
                        PrevButtonEnable = true;
                        NextButtonVisible = true;
                        break;

                    case UIStage.WAIT_PASSWORD:
                        MainContentsVisibility = true;
                        MessageVisibility = false;
                        MailAddressEntryVisibility = false;
                        MailAddressTextVisibility = true;
                        PasswordVisibility = true;
                        // Reads the address back from the entry, so the read-only text shows what
                        // was typed, replacing the value ConfirmMail set.
                        MailAddressText = await GetEntryText!("mailaddress");
                        PrevButtonText = GetLocalizedString("SigninFlow_Prev");
                        NextButtonText = GetLocalizedString("SigninFlow_Complete");
                        PrevButtonEnable = true;
                        NextButtonVisible = true;
                        break;

                    // Only hides and disables; the button labels keep the previous stage's text
                    // behind the message.
                    case UIStage.PROCESSING:
                        MainContentsVisibility = false;
                        MessageVisibility = true;
                        MessageText = GetLocalizedString("SigninFlow_Processing");
                        PrevButtonEnable = false;
                        NextButtonVisible = false;
                        break;

                    // Next is hidden, so Prev is the only way on, and it returns to the address
                    // entry.
                    case UIStage.INVALID_MAILADDRESS:
                        MainContentsVisibility = false;
                        MessageVisibility = true;
                        MessageText = GetLocalizedString("SigninFlow_FailedToProcessMailaddress");
                        PrevButtonText = GetLocalizedString("SigninFlow_Prev");
                        NextButtonText = GetLocalizedString("SigninFlow_Next");
                        PrevButtonEnable = true;
                        NextButtonVisible = false;
                        break;

                    // NextButtonText is left unchanged because Next is hidden; Prev returns to the
                    // password stage with the same resolved user name.
                    case UIStage.INVALID_PASSWORD:
                        MainContentsVisibility = false;
                        MessageVisibility = true;
                        MessageText = GetLocalizedString("SigninFlow_FailedToSignin");
                        PrevButtonText = GetLocalizedString("SigninFlow_Prev");
                        PrevButtonEnable = true;
                        NextButtonVisible = false;
                        break;

                    // Unlike the invalid-input stages, Prev here closes the popup with false
                    // rather than stepping back.
                    case UIStage.UNEXPECTED_ERROR:
                        MainContentsVisibility = false;
                        MessageVisibility = true;
                        MessageText = GetLocalizedString("SigninFlow_UnexpectedError");
                        PrevButtonText = GetLocalizedString("SigninFlow_Prev");
                        PrevButtonEnable = true;
                        NextButtonVisible = false;
                        break;

                    case UIStage.HTTPREQUEST_ERROR:
                        MainContentsVisibility = false;
                        MessageVisibility = true;
                        MessageText = GetLocalizedString("SigninFlow_HttpRequestException");
                        PrevButtonText = GetLocalizedString("SigninFlow_Prev");
                        PrevButtonEnable = true;
                        NextButtonVisible = false;
                        break;
                }

            });

        }

        private async Task ConfirmMail()
        {
            string mailaddress = await GetEntryText!("mailaddress");

            // A null or empty address goes straight to the address error without calling the
            // lookup.
            if (string.IsNullOrEmpty(mailaddress))
            {
                await UpdateUIContents(UIStage.INVALID_MAILADDRESS);
                return;
            }

            try
            {
                // Resolves the address to a user name; an empty result is handled the same way as
                // an empty address.
                var username = await DIContainer.CloudUploaderInstance().D2AADInvoke(mailaddress);

                if (string.IsNullOrEmpty(username))
                {
                    await UpdateUIContents(UIStage.INVALID_MAILADDRESS);
                    return;
                }

                usernameText = username;
                MailAddressText = mailaddress;
                await UpdateUIContents(UIStage.WAIT_PASSWORD);
                SetPasswordEntryFocus?.Invoke();
            }
            catch (HttpRequestException)
            {
                // Network failures from the lookup get their own message, and Prev then closes the
                // popup.
                await UpdateUIContents(UIStage.HTTPREQUEST_ERROR);
            }
            catch
            {
                await UpdateUIContents(UIStage.UNEXPECTED_ERROR);
            }
        }


        private async Task ConfirmPassword()
        {
            var password = await GetEntryText!("password");

            if (string.IsNullOrEmpty(password))
            {
                await UpdateUIContents(UIStage.INVALID_PASSWORD);
                return;
            }

            // SignIn takes no credentials of its own, so the name and password are stored first.
            // The name is the one resolved in ConfirmMail.
            DIContainer.AccountManagerInstance().SetSigninInfo(usernameText, password, false);

            try
            {
                var result = await DIContainer.AccountManagerInstance().SignIn(true);
                
                // A false result lets the user retry the password. A thrown exception leads to the
                // error stage, which offers only closing.
                if (!result)
                {
                    await UpdateUIContents(UIStage.INVALID_PASSWORD);
                    return;
                }
            }
            catch
            {
                await UpdateUIContents(UIStage.UNEXPECTED_ERROR);
                return;
            }

            // Reached only after SignIn returns true, so this is the only place the popup's result
            // is true.
            await _popup.CloseAsync(true);
        }

        private void ResetPassword()
        {
            DIContainer.AccountManagerInstance().ResetPassword();
        }

        #region PopupUtilities

        private string GetLocalizedString(string key)
        {
            // When no process-wide default culture is set (null), ResourceManager uses the
            // thread's current UI culture. A missing key yields an empty label rather than null.
            return _resourceManager.GetString(key, CultureInfo.DefaultThreadCurrentUICulture) ?? string.Empty;
        }
        /// <summary>
        /// Divides each base value by the screen density. A density of 1 keeps the values, and 2.5
        /// turns the 40 size into 16 and the 12 font into 4.8.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            Size3L = 40 / density;
            SizeLL = 30 / density;
            SizeL = 25 / density;
            SizeM = 20 / density;
            SizeS = 15 / density;
            SizeSS = 10 / density;
            SizeSSS = 5 / density;
            ButtonHeight = 30 / density;
            ButtonWidth = 100 / density;
            ButtonWidthWide = 140 / density;
            EntryHeight = 50 / density;
            EntryWidth = 280 / density;
            ButtonCornerRadius = 10 / density;
            FontSize = 12 / density;
            // Only the non-zero side of each thickness is scaled; the other stays 0.
            Margin = new Thickness(10 / density, 0);
            Padding = new Thickness(0, 30 / density);
        }

        #endregion

        #region UICommands

        [RelayCommand]
        public async Task PrevButton()
        {
            switch (currentStage)
            {
                // On the first stage Prev acts as Cancel and closes with false.
                case UIStage.WAIT_MAILADDRESS:
                    await _popup.CloseAsync(false);
                    break;

                case UIStage.WAIT_PASSWORD:
                    await UpdateUIContents(UIStage.WAIT_MAILADDRESS);
                    break;

                case UIStage.INVALID_MAILADDRESS:
                    await UpdateUIContents(UIStage.WAIT_MAILADDRESS);
                    break;

                case UIStage.INVALID_PASSWORD:
                    // Returns to the password entry with usernameText kept, so a retry needs no
                    // new lookup.
                    await UpdateUIContents(UIStage.WAIT_PASSWORD);
                    break;

                // After an unexpected or network error, Prev closes the popup instead of going
                // back.
                case UIStage.UNEXPECTED_ERROR:
                    await _popup.CloseAsync(false);
                    break;

                case UIStage.HTTPREQUEST_ERROR:
                    await _popup.CloseAsync(false);
                    break;
            }

        }

        [RelayCommand]
        public async Task NextButton()
        {
            // Next does nothing in the processing and error stages, where its button is hidden
            // anyway.
            switch (currentStage)
            {
                case UIStage.WAIT_MAILADDRESS:
                    // Shows the processing message first. The check is then started without being
                    // awaited, so the command returns while the lookup runs.
                    await UpdateUIContents(UIStage.PROCESSING);
                    ConfirmMail();
                    break;

                case UIStage.WAIT_PASSWORD:
                    await UpdateUIContents(UIStage.PROCESSING);
                    ConfirmPassword();
                    break;
            }
        }

        [RelayCommand]
        public async Task ResetPasswordButton()
        {
            // The account manager handles the reset; the popup then closes with false because no
            // sign-in took place.
            ResetPassword();
            await _popup.CloseAsync(false);
        }

        #endregion
    }
}
