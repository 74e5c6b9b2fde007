/*
 * Drives the main hub window: it mirrors the printer commander's machine list into PrinterItem
 * rows, filters them by a search keyword, and sets the add, edit and delete button visibility from
 * the selection and the auto-registration flag. The view assigns the public Action and Func
 * callbacks, and the commands only invoke them, so nearly every dialog and window is opened by the
 * view rather than here. Initialize must run once after construction: it hooks the collection and
 * scheduler events, loads the account and starts the what's-new polling task that the constructor
 * created unstarted. Scheduler property changes drive the update warning banner and a modal reboot
 * countdown. A sign-out notification sends a templated email through SendGrid and moves every
 * registered printer to unregistered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.CommonUtility;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Utility;
// The core has a HashGenerator of the same output too; this app uses its own.
using HashGenerator = BrivaVo.ConnectHub.WPF.Utility.HashGenerator;
using BrivaVo.ConnectHub.WPF.Views;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    /// <summary>
    /// State reaches the view through RaisePropertyChanged from the ViewModel base class. The
    /// sign-in and subscription handlers are registered on the account manager in the constructor,
    /// so they can fire before Initialize has run.
    /// </summary>
    internal class VmMainWindow : ViewModel
    {
        /// <summary>
        /// Starts true, so OpenMainWindowPressed works until the view sets IsTaskbarEnable to
        /// false.
        /// </summary>
        private bool _taskbarEnable = true;

        /// <summary>
        /// Seeded once from the scheduler at construction. The IsAutoRegisterEnable setter writes
        /// back to the scheduler, but later changes made directly on the scheduler are not read
        /// back into this field.
        /// </summary>
        private bool _autoRegisterEnable = DIContainer.EventSchedulerInstance().IsAutoRegisterEnable;

        /// <summary>
        /// Holds at most the first two characters of the company name; see Initialize and
        /// UpdateAccount.
        /// </summary>
        private string _companyIconText = string.Empty;
        private string _companyName = string.Empty;
        private string _emailAddress = string.Empty;

        /// <summary>
        /// Keyed by the same keys as the printer commander's PrinterList, so it holds one row per
        /// machine. PrinterListForShowing is either this same instance or a filtered copy of it.
        /// </summary>
        private ObservableDictionary<string, PrinterItem> _printerList = new ObservableDictionary<string, PrinterItem>();
        /// <summary>
        /// Taken by WPF when it reads _printerList and by every change or walk of it here, since
        /// rows are removed and filtered off the UI thread.
        /// </summary>
        private readonly object _printerListLock = new object();
        /// <summary>
        /// Only set and read through the AppList property. The tool panel for the selected row is
        /// filled through RefreshAppItemList instead.
        /// </summary>
        private ObservableCollection<CommonUtilityControl> _appList = new ObservableCollection<CommonUtilityControl>();

        /// <summary>
        /// Reentry guard for UpdatePrinterModel, which awaits work on the dispatcher and can be
        /// called again before it finishes.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Set when UpdatePrinterModel is called while a pass is running, so the running pass runs
        /// once more at its end.
        /// </summary>
        private bool _isUpdateRequest;

        /// <summary>
        /// Banner is hidden until the scheduler reports a newer hub or DLL version.
        /// </summary>
        private Visibility _warningHeaderVisibility = Visibility.Collapsed;
        /// <summary>
        /// The polling loop in CheckWhatsNewWindow keeps going only while this field still holds
        /// the task it started under, so assigning a new task here retires the older loop after its
        /// next delay.
        /// </summary>
        private Task whatsNewCheckTask;
        /// <summary>
        /// Hash of the last what's-new page content that was shown. It is persisted in
        /// Settings.Default.WhatsNewHash so the same page is not shown again after a restart.
        /// </summary>
        private string whatsNewHash;

        /// <summary>
        /// Open Main Window
        /// </summary>
        public System.Action OpenMainWindow { get; set; }

        /// <summary>
        /// Show Connect Invitation
        /// </summary>
        public System.Action ShowConnectInvitation { get; set; }

        /// <summary>
        /// Open help
        /// </summary>
        public System.Action OpenHelp { get; set; }

        /// <summary>
        /// Open EVLEBEXConnectHelp
        /// </summary>
        public System.Action OpenEVLEBEXConnect { get; set; }

        /// <summary>
        /// Show What's New
        /// </summary>
        public System.Action<Uri> ShowWhatsNew { get; set; }

        /// <summary>
        /// Open License
        /// </summary>
        public System.Action OpenLicense { get; set; }

        /// <summary>
        /// Open Terms
        /// </summary>
        public System.Action OpenTerms { get; set; }

        /// <summary>
        /// Show Version Info
        /// </summary>
        public System.Action ShowVersionInfo { get; set; }

        /// <summary>
        /// Shutdown Application
        /// </summary>
        public System.Action ShutdownApplication { get; set; }

        /// <summary>
        /// Close Window
        /// </summary>
        public System.Action CloseWindow { get; set; }

        /// <summary>
        /// Maximize Window
        /// </summary>
        public System.Action MaximizeWindow { get; set; }

        /// <summary>
        /// Minimize Window
        /// </summary>
        public System.Action MinimizeWindow { get; set; }

        /// <summary>
        /// Restore Window
        /// </summary>
        public System.Action RestoreWindow { get; set; }

        /// <summary>
        /// Show Printer Settings
        /// </summary>
        public System.Action ShowPrinterSettings { get; set; }

        /// <summary>
        /// Show DriverDownload
        /// </summary>
        public System.Action ShowDriverDownload { get; set; }

        /// <summary>
        /// Show VersaWorks Settings
        /// </summary>
        public System.Action ShowVersaWorksSettings { get; set; }

        /// <summary>
        /// Sign out
        /// </summary>
        public System.Action SignOut { get; set; }

        /// <summary>
        /// Redraw Printer Items
        /// </summary>
        public System.Action RedrawPrinterItems { get; set; }

        /// <summary>
        /// Show connect error
        /// </summary>
        public System.Action ShowConnectionError { get; set; }

        /// <summary>
        /// Show update window
        /// </summary>
        public System.Action ShowUpdateWindow { get; set; }

        /// <summary>
        /// Show Add Printer
        /// </summary>
        public System.Action ShowAddPrinter { get; set; }

        /// <summary>
        /// Show Edit Printer
        /// </summary>
        public System.Action ShowEditPrinter { get; set; }

        /// <summary>
        /// Show Message Box
        /// </summary>
        public System.Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> ShowMessageBox { get; set; }

        /// <summary>
        /// Refresh App Item List
        /// </summary>
        public System.Action<ObservableCollection<CommonUtilityControl>> RefreshAppItemList { get; set; }

        /// <summary>
        /// Refresh App Icon Item List
        /// </summary>
        public System.Action<ObservableCollection<CommonUtilityIconControl>> RefreshAppIconItemList { get; set; }

        /// <summary>
        /// Show Check Network Window
        /// </summary>
        public System.Action ShowCheckNetworkWindow { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public VmMainWindow()
        {
            // All commands are built eagerly here. The lazy creation in the
            // AutoRegisterPreseedCommand and ShowUpdateDetailsCommand getters therefore only
            // matters if those fields are later set to null.
            this._signOutCommand = new DelegateCommand(this.SignOutPressed);
            this._autoRegisterPreseedCommand = new DelegateCommand(this.AutoRegisterPreseed);
            this._driverDownloadPreseedCommand = new DelegateCommand(this.DriverDownloadPressed);
            this._versaworksSettingPressedCommand = new DelegateCommand(this.VersaworksSettingPressed);
            this._systemCommand = new DelegateCommand<object>(this.SystemCommandExecute);
            this._addPressedCommand = new DelegateCommand(this.AddPressed);
            this._openMainWndowPressedCommand = new DelegateCommand(this.OpenMainWindowPressed);
            this._shutdownPressedCommand = new DelegateCommand(this.ShutdownPressed);
            this._versionInfoPressedCommand = new DelegateCommand(this.VersionInfoPressed);
            this._termsPressedCommand = new DelegateCommand(this.TermsPressed);
            this._openHelpPressedCommand = new DelegateCommand(this.OpenHelpPressed);
            this._openEVLEBEXConnectPressedCommand = new DelegateCommand(this.OpenEVLEBEXConnectPressed);
            this._showWhatsNewPressedCommand = new DelegateCommand(this.ShowWhatsNewPressed);
            this._openLicensetPressedCommand = new DelegateCommand(this.OpenLicensePressed);
            this._editPrinterCommand = new DelegateCommand(this.EditPrinterPressed);
            this._addPrinterCommand = new DelegateCommand(this.AddPrinterPressed);
            this._deletePrinterCommand = new DelegateCommand(this.DeletePrinterPressed);
            this._showUpdateDetailsCommand = new DelegateCommand(this.PressedDetailsButton);

            // Loads the stored hash before the first check, so unchanged content is not shown
            // again unless the WhatsNewCheck setting forces it.
            this.whatsNewHash = Settings.Default.WhatsNewHash;
            // Created cold and started in Initialize. The async lambda binds to an Action, so this
            // Task completes at the lambda's first await. CheckWhatsNewWindow only uses the
            // object's identity, never its completion.
            this.whatsNewCheckTask = new Task(async () => { await this.CheckWhatsNewWindow(); });
            // These handlers are registered before Initialize, so a sign-out or plan change can
            // reach this object before the account data has been loaded.
            DIContainer.AccountManagerInstance().AddSignInChangedNotification(this.SignInChangedHandler);
            DIContainer.AccountManagerInstance().AddSubscriptionPlanChangedNotification(this.SubscriptionPlanChangedHandler);
        }

        /// <summary>
        /// Initialize ViewModel
        /// </summary>
        public async void Initialize()
        {
            // UIスレッドからのみ変更可能なPrinterListにバックスレッドから触れるようにします。
            BindingOperations.EnableCollectionSynchronization(this.PrinterList, this._printerListLock);

            // PrinterCommanderの現状態を反映
            DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += this.PrinterList_CollectionChanged;
            // Builds rows for the machines already known to the commander. The CollectionChanged
            // hook on the line above covers machines added later.
            this.UpdatePrinterModel();

            // Initialize is async void, so callers cannot await it. Everything after this line
            // runs only once the company context has arrived.
            var account = await DIContainer.AccountManagerInstance().CompanyContext();
            this.CompanyName = account.CompanyName;
            this.EmailAddress = account.EmailAddress;

            // Takes min(length, 2) characters, for example "Acme" gives "Ac", "A" gives "A" and an
            // empty name gives an empty string, so Substring never goes out of range.
            var cnt = this.CompanyName.Length < 2 ? this.CompanyName.Length : 2;
            this.CompanyIconText = this.CompanyName.Substring(0, cnt);

            // EventScheduler init.
            DIContainer.EventSchedulerInstance().PropertyChanged += this.VmMainWindow_PropertyChanged;
            // Task.Start throws InvalidOperationException on a task that has already started, so
            // Initialize must run only once per instance.
            this.whatsNewCheckTask.Start();

            // The placeholder text doubles as the keyword. SearchPrinterInPrinterList and the
            // focus handlers treat it as meaning no filter.
            this.Keyword = Resources.MainSearchWindow;
            this.KeywordColor = new SolidColorBrush(Colors.LightGray);
            // Computes the first button state. The Disable fields default to Visible and the
            // Enable fields to Collapsed until this runs.
            this.UpdatePrinterManagementButtons();

            // PropertyChanged only reports later changes, so a newer-version flag that was already
            // set before the subscription is applied here.
            if (DIContainer.EventSchedulerInstance().IsExistsLatestCunnectHubVersion)
            {
                this.WarningHeaderVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// PropertyChanged event handler
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">PropertyChangedEventArgs</param>
        private void VmMainWindow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each property name is checked on its own, and at most one matches per event. Names
            // are compared as exact strings, so renaming the scheduler properties silently
            // disables these branches.
            if (e.PropertyName == "IsFailedUDPConnection")
            {
                this.CheckConnectionError();
            }

            // If the sender is not an EventScheduler, the null-conditional yields null, the
            // comparison with true fails and the banner is collapsed.
            if (e.PropertyName == "IsExistsLatestCunnectHubVersion")
            {
                if ((sender as BrivaVo.ConnectHub3.Core.Scheduler.EventScheduler)?.IsExistsLatestCunnectHubVersion == true)
                {
                    this.WarningHeaderVisibility = Visibility.Visible;
                }
                else
                {
                    this.WarningHeaderVisibility = Visibility.Collapsed;
                }
            }

            // The DLL flag and the hub flag share one banner. Whichever of them last reports false
            // collapses it, even if the other is still true.
            if (e.PropertyName == "IsExistsLatestDllVersion")
            {
                if ((sender as BrivaVo.ConnectHub3.Core.Scheduler.EventScheduler)?.IsExistsLatestDllVersion == true)
                {
                    this.WarningHeaderVisibility = Visibility.Visible;
                    // Opens the modal reboot countdown. This blocks the thread that raised the
                    // event until the dialog closes; see CreateRebootWarningWindow.
                    this.CreateRebootWarningWindow();
                }
                else
                {
                    this.WarningHeaderVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Only ever shows the error through the view callback when the UDP failure flag is true
        /// and never hides anything. It is public, so it can be called apart from the scheduler
        /// event.
        /// </summary>
        public void CheckConnectionError()
        {
            if (DIContainer.EventSchedulerInstance().IsFailedUDPConnection)
            {
                this.ShowConnectionError?.Invoke();
            }
        }

        /// <summary>
        /// PrinterList_CollectionChanged event handler
        /// </summary>
        private void PrinterList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The event arguments are ignored. Every change to the commander's list triggers a
            // full resync of the rows.
            this.UpdatePrinterModel();
        }

        /// <summary>
        /// Two passes bring the rows in line with the commander's list: the first adds rows for new
        /// keys, the second drops rows whose keys are gone. Calls that arrive mid-pass are merged
        /// into one extra pass at the end.
        /// </summary>
        public async void UpdatePrinterModel()
        {
            // Many collection events during one pass cause only one rerun, because the flag
            // records a request but not a count.
            if (this._isUpdating)
            {
                this._isUpdateRequest = true;
                return;
            }

            this._isUpdating = true;

            // The add pass only ever adds. A machine already present keeps its existing row and
            // its module controls. It walks a snapshot, since the commander's list may change
            // during the awaits.
            foreach (var printer in DIContainer.PrinterCommanderInstance().PrinterList.ToList())
            {
                if (!this._printerList.ContainsKey(printer.Key))
                {
                    // Dispatcher.Invoke with an async lambda returns that lambda's Task, and
                    // awaiting it waits until both module lists are filled. The row is built on
                    // the UI thread because it creates WPF brushes, bitmaps and controls.
                    await System.Windows.Application.Current.Dispatcher.Invoke(
                        async () =>
                    {
                        // The constructor subscribes the row to the model's PropertyChanged, so
                        // status, nickname and setting changes keep updating it after it is added.
                        var additem = new PrinterItem(printer.Value);
                        await additem.SetSubModule(printer.Value);
                        await additem.SetDefaultModule(printer.Value);
                        // The row is added only after its submodules and default modules exist, so
                        // it appears with its tool list already complete.
                        lock (this._printerListLock)
                        {
                            this._printerList.Add(printer.Key, additem);
                        }
                    });
                }
            }

            // Remove pass: any row whose key the commander no longer lists is dropped (walking a
            // snapshot, since rows are removed on the way).
            lock (this._printerListLock)
            {
                foreach (var printer in this._printerList.ToList())
                {
                    if (!DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(printer.Key))
                    {
                        this._printerList.Remove(printer.Key);
                    }
                }
            }

            // The dictionary instance does not change, so the property change is raised by hand to
            // refresh bindings that read PrinterList.
            this.RaisePropertyChanged("PrinterList");
            // Reapplies the current keyword so PrinterListForShowing includes added rows and
            // excludes removed ones.
            this.SearchPrinterInPrinterList(this.Keyword);

            // アップデート終了
            this._isUpdating = false;

            // Runs exactly one more pass if any call arrived while this pass was running.
            if (this._isUpdateRequest)
            {
                this._isUpdateRequest = false;
                this.UpdatePrinterModel();
            }
        }

        /// <summary>
        /// Repeats the account part of Initialize for callers that need the name, email and icon
        /// text reloaded later.
        /// </summary>
        public async void UpdateAccount()
        {
            var account = await DIContainer.AccountManagerInstance().CompanyContext();
            this.CompanyName = account.CompanyName;
            this.EmailAddress = account.EmailAddress;

            // The same two-character rule as Initialize, for example "Zeta" gives "Ze".
            var cnt = this.CompanyName.Length < 2 ? this.CompanyName.Length : 2;
            this.CompanyIconText = this.CompanyName.Substring(0, cnt);
        }

        /// <summary>
        /// Only a sign-out (false) is handled; a sign-in notification does nothing here.
        /// </summary>
        private void SignInChangedHandler(bool isSignIn)
        {
            if (!isSignIn)
            {
                // The email is sent on the thread pool and is not awaited. It reads EmailAddress
                // and CompanyName when it runs, so those properties must still hold the signed-out
                // account's data. Exceptions from the send stay inside the discarded task.
                _ = Task.Run(async () => { await this.SendSignOutSendGridEmail(); });
                // The view's sign-out callback runs before the printers' connect settings are
                // changed below.
                this.SignOut?.Invoke();

                // change PrinterConnectSetting to Unregistered
                DIContainer.PrinterCommanderInstance().ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum.Connect, PrinterConnectSettingsEnum.DisConnect);
            }
        }

        /// <summary>
        /// Pushes the new plan JSON to every loaded module that is a CommonUtilityControl; other
        /// module types are skipped by the pattern match.
        /// </summary>
        private Task SubscriptionPlanChangedHandler(JObject subsc)
        {
            foreach (var module in DIContainer.DLLManagerInstance().moduleList)
            {
                if (module is CommonUtilityControl control)
                {
                    control.NotifySubscription(subsc);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a templated message with the API key from the account manager, a fixed sender,
        /// and the account email as recipient with the company name as display name.
        /// </summary>
        private async Task SendSignOutSendGridEmail()
        {
            var client = new SendGridClient(DIContainer.AccountManagerInstance().GetSendGridAPIKey());
            var from = new SendGrid.Helpers.Mail.EmailAddress("notice@mailer.example", "Example Corporation");
            var to = new SendGrid.Helpers.Mail.EmailAddress(this.EmailAddress, this.CompanyName);
            var templateId = "<SENDGRID_TEMPLATE_ID>";

            var msg = new SendGridMessage();
            msg.SetFrom(from);
            msg.AddTo(to);
            msg.SetTemplateId(templateId);
            // The template receives the culture name of the calling thread, such as "en-US", and
            // the company name.
            msg.SetTemplateData(new { Language = Thread.CurrentThread.CurrentCulture.Name, SendTo = this.CompanyName });

            // The send result is not inspected, so a rejected send goes unnoticed by the caller.
            await client.SendEmailAsync(msg);
        }

        // UnregisteredをRegisteredに変更する
        public void UpdatePrinterConnectSettingToRegistered()
        {
            // Reverses the change made on sign-out. Rows then pick up the new setting through
            // their ConnectionSettings property-change handler.
            DIContainer.PrinterCommanderInstance().ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum.DisConnect, PrinterConnectSettingsEnum.Connect);
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous and ShowDialog is modal, so the calling thread waits
        /// until the user answers. A background loop counts down 60 minutes in the dialog text and
        /// reboots when the count reaches zero.
        /// </summary>
        private void CreateRebootWarningWindow()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBoxWindow dlg = new MessageBoxWindow();
                // The countdown starts at 60 minutes, inserted into the resource's format string.
                dlg.UpdateMessage(string.Format(Properties.Resources.RebootWarningMessage, 60));
                // Captured local shared between the UI thread and the countdown loop. It is set
                // only once the dialog has closed.
                var buttonClicked = false;

                // Wakes every minute and stops once the dialog has been answered. After 60 minutes
                // it reboots; otherwise it refreshes the remaining minutes.
                Task.Run(async () =>
                {
                    var startTime = DateTimeOffset.Now;
                    while (true)
                    {
                        // Wait for 1 minute
                        await Task.Delay(TimeSpan.FromMinutes(1));

                        // Check if the button was clicked, exit the thread if the button was clicked
                        if (buttonClicked)
                        {
                            // The loop can notice the closed dialog up to a minute after the user
                            // answered, because the check only happens after each delay.
                            break;
                        }

                        // Check if an hour has passed, reboot the app if an hour has passed
                        if (DateTimeOffset.Now.Subtract(startTime).TotalMinutes >= 60)
                        {
                            // Reached on the wake-up when at least 60 whole minutes have passed
                            // since the dialog opened.
                            RebootApp.Execute();
                        }

                        // Update the message
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Runs on the UI thread because the dialog belongs to it. The cast
                            // truncates, for example 23.9 elapsed minutes gives 60 - 23 = 37.
                            dlg.UpdateMessage(string.Format(Properties.Resources.RebootWarningMessage, 60 - (int)DateTimeOffset.Now.Subtract(startTime).TotalMinutes));
                        });
                    }
                });

                // OK carries the reboot-now text and Cancel carries the notify-tomorrow text.
                dlg.Button = System.Windows.MessageBoxButton.OKCancel;
                dlg.ButtonText = new string[] { Properties.Resources.RebootNow, Properties.Resources.NotifyTomorrow };
                dlg.ShowDialog();

                // Stops the countdown loop at its next wake-up.
                buttonClicked = true;

                // Any result other than OK, including closing the window, takes the postpone
                // branch.
                if (System.Windows.MessageBoxResult.OK == dlg.Result)
                {
                    Log.logger.Info("Reboot.");
                    RebootApp.Execute();
                }
                else
                {
                    // Asks again after 24 hours. The call comes from a pool thread and re-enters
                    // the dispatcher through Dispatcher.Invoke, so the new dialog again runs on
                    // the UI thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(TimeSpan.FromHours(24));
                        CreateRebootWarningWindow();
                    });
                    return;
                }
            });
        }

        /// <summary>
        /// Polls the cloud for the what's-new URL every 23 hours. It downloads the page, hashes it,
        /// and shows the page when the content's hash differs from the stored one or when the
        /// WhatsNewCheck setting forces it.
        /// </summary>
        private async Task CheckWhatsNewWindow()
        {
            // Snapshot of the task this loop belongs to. Once ShowWhatsNewPressed replaces the
            // field, the while condition fails after the current delay and the old loop ends.
            var currentCheckTask = this.whatsNewCheckTask;
            var whatsNewUrl = string.Empty;
            // Captured once, so later culture changes on this thread do not affect requests made
            // by this loop.
            var language = Thread.CurrentThread.CurrentCulture.Name;

            do
            {
                // Sends the request built by CreateGetWhatsNewUrlRequest through the cloud
                // uploader and works on the returned JObject.
                var response = await DIContainer.CloudUploaderInstance().D2CInvoke(this.CreateGetWhatsNewUrlRequest(language));
                // Expects a "result" flag and a "content" string that itself holds JSON text with
                // a "url" key.
                if (response.HasValues && response.ContainsKey("result"))
                {
                    // A missing, null or false result leaves whatsNewUrl unchanged.
                    if (JsonParser.ToObject<bool?>(response["result"]) is var result && result.HasValue && result.Value)
                    {
                        if (response.ContainsKey("content") && JsonParser.ToObject<string>(response["content"]) is var str && str != null)
                        {
                            // Content that does not parse as a JSON object turns into an empty
                            // JObject, so the URL becomes empty.
                            var contentJson = JsonParser.FromObject<JObject>(str) ?? new JObject();
                            // whatsNewUrl lives outside the loop, so a URL found in an earlier
                            // pass is kept when a later response has no usable content.
                            whatsNewUrl = contentJson.ContainsKey("url") ? contentJson["url"]?.ToString() ?? string.Empty : string.Empty;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(whatsNewUrl))
                {
                    // Starts from the stored hash, so a failed download compares equal and shows
                    // nothing unless the WhatsNewCheck setting is true.
                    var currentHash = this.whatsNewHash;
                    try
                    {
                        using (var client = new HttpClient())
                        {
                            client.Timeout = TimeSpan.FromSeconds(10);
                            // Hashes the full page body, so any change in content counts as new,
                            // for example a single changed word.
                            currentHash = HashGenerator.GenerateHash(await client.GetStringAsync(whatsNewUrl));
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }

                    // Shows the page when the setting forces it every time or when the downloaded
                    // content differs from what was last shown.
                    if (Settings.Default.WhatsNewCheck || this.whatsNewHash != currentHash)
                    {
                        // After showing, the page is downloaded and hashed again. If that fails,
                        // the hash computed before showing is kept.
                        this.ShowWhatsNew?.Invoke(new Uri(whatsNewUrl));

                        try
                        {
                            using (var client = new HttpClient())
                            {
                                client.Timeout = TimeSpan.FromSeconds(10);
                                this.whatsNewHash = HashGenerator.GenerateHash(await client.GetStringAsync(whatsNewUrl));
                            }
                        }
                        catch (Exception)
                        {
                            this.whatsNewHash = currentHash;
                        }

                        // Persisted at once, so the page is not shown again after a restart unless
                        // its content changes.
                        Settings.Default.WhatsNewHash = this.whatsNewHash;
                        Settings.Default.Save();
                    }
                }

                // The next check comes 23 hours after this one finishes, not at a fixed time of
                // day.
                await Task.Delay(new TimeSpan(23, 0, 0));
            }
            while (this.whatsNewCheckTask == currentCheckTask);
        }

        #region Commands

        /// <summary>
        /// One row of the printer list, created on the UI thread by UpdatePrinterModel. It copies
        /// its display state from a PrinterModel and follows the model's PropertyChanged events. It
        /// also owns the module controls and their icons for that machine.
        /// </summary>
        public sealed class PrinterItem : NotificationObject
        {
            private Visibility _itemVisibility;

            private int _nicknameFontSize;

            /// <summary>
            /// Pairs an icon glyph string with the brush used to draw it.
            /// </summary>
            public class IconData
            {
                public string IconString { get; private set; }
                public Brush IconColor { get; private set; }

                public IconData(string iconstring, Brush iconcolor)
                {
                    this.IconString = iconstring;
                    this.IconColor = iconcolor;
                }
            }

            /// <summary>
            /// Maps each connection status to an icon, including Error, Detached and Offline that
            /// the add and edit dialogs set. Unknown gets an empty glyph and a transparent brush,
            /// and so does any status not in this map (see GetIconData).
            /// </summary>
            private Dictionary<PrinterConnectStatusEnum, IconData> IconDatas = new Dictionary<PrinterConnectStatusEnum, IconData>()
            {
                {PrinterConnectStatusEnum.NotConnected, new IconData("\xE7BA", new SolidColorBrush(Colors.Orange) )},
                {PrinterConnectStatusEnum.Connected, new IconData("\xE930", new SolidColorBrush(Colors.LimeGreen))},
                {PrinterConnectStatusEnum.NoResponse, new IconData("\xE783", new SolidColorBrush(Colors.LightGray))},
                {PrinterConnectStatusEnum.Error, new IconData("\xE783", new SolidColorBrush(Colors.Red))},
                {PrinterConnectStatusEnum.Detached, new IconData("\xE7BA", new SolidColorBrush(Colors.Gray))},
                {PrinterConnectStatusEnum.Offline, new IconData("\xE783", new SolidColorBrush(Colors.LightGray))},
                {PrinterConnectStatusEnum.Unknown, new IconData("", new SolidColorBrush(Colors.Transparent))},
            };

            private IconData GetIconData(PrinterConnectStatusEnum status) => this.IconDatas.GetValueOrDefault(status, this.IconDatas[PrinterConnectStatusEnum.Unknown]);

            /// <summary>
            /// Maps each display status to a localized message. A status without an entry gets the
            /// Unknown message in the constructor and in Model_PropertyChanged.
            /// </summary>
            private Dictionary<PrinterDisplayStatusEnum, string> DisplayStatusMessages = new Dictionary<PrinterDisplayStatusEnum, string>()
            {
                {PrinterDisplayStatusEnum.Printing, Properties.Resources.StatusMessagePrinting},
                {PrinterDisplayStatusEnum.Cutting, Properties.Resources.StatusMessageCutting},
                {PrinterDisplayStatusEnum.Maintenance, Properties.Resources.StatusMessageMaintenance},
                {PrinterDisplayStatusEnum.Error, Properties.Resources.StatusMessageError},
                {PrinterDisplayStatusEnum.Standby, Properties.Resources.StatusMessageStandby},
                {PrinterDisplayStatusEnum.SubPowerOff, Properties.Resources.StatusMessageSubpowerOff},
                {PrinterDisplayStatusEnum.Unknown, Properties.Resources.StatusMessageUnknown}
            };

            private string _message = string.Empty;

            /// <summary>
            /// Placeholder until the constructor assigns the icon for the model's real status.
            /// </summary>
            private IconData _currentIcon = new IconData(string.Empty, new SolidColorBrush(Colors.Transparent));

            private string _icon = string.Empty;
            private Brush _iconColor = new SolidColorBrush(Colors.Transparent);

            /// <summary>
            /// Shows the Loading image until the constructor replaces it with the image for the
            /// model's setting.
            /// </summary>
            private BitmapFrame _connectSettingImage = GetConnectionSettingImage(PrinterConnectSettingsEnum.Loading);
            private string  _connectSettingToolTip = string.Empty;

            /// <summary>
            /// AppList and AppIconList are filled together, so the control at index i and its icon
            /// share the same index.
            /// </summary>
            public ObservableCollection<CommonUtilityControl> AppList { get; private set; } = new ObservableCollection<CommonUtilityControl>();

            public ObservableCollection<CommonUtilityIconControl> AppIconList { get; private set; } = new ObservableCollection<CommonUtilityIconControl>();

            private string _nickname = string.Empty;

            private Visibility _nicknameVisibility = Visibility.Collapsed;

            /// <summary>
            /// The defaults of 16 and 80 match the layout used when there is no nickname.
            /// </summary>
            private int _printerFontSize = 16;

            /// <summary>
            /// Row height in pixels is 80 without a nickname and 95 with one.
            /// </summary>
            private int _printerItemHeight = 80;

            // constructor
            public PrinterItem(PrinterModel model)
            {
                // The machine ID is the text shown, searched and passed to UnRegisterPrinter when
                // this row is deleted.
                this.Printer = model.MachineID;

                // With a nickname the row grows to 95, the nickname is drawn at 16 and the machine
                // ID shrinks to 11. Without one, the row is 80, the nickname size is 0 and the
                // machine ID is 16. Model_PropertyChanged repeats the same rules, so keep the two
                // in step.
                if (!string.IsNullOrEmpty(model.Nickname))
                {
                    this.Nickname = model.Nickname;
                    this.NicknameVisibility = Visibility.Visible;
                    this.PrinterItemHeight = 95;
                    this.NicknameFontSize = 16;
                    this.PrinterFontSize = 11;
                }
                else
                {
                    this.Nickname = string.Empty;
                    this.NicknameVisibility = Visibility.Collapsed;
                    this.PrinterItemHeight = 80;
                    this.NicknameFontSize = 0;
                    this.PrinterFontSize = 16;
                }

                // A display status with no entry in DisplayStatusMessages gets the Unknown
                // message.
                this.Message = DisplayStatusMessages.GetValueOrDefault(model.DisplayStatus, Properties.Resources.StatusMessageUnknown);

                this.ConnectSettingImage = GetConnectionSettingImage(model.ConnectionSettings);
                this.ConnectSettingToolTip = GetConnectionSettingToolTip(model.ConnectionSettings);

                // Setting CurrentIconData also sets Icon and IconColor, which are the properties
                // the view binds to.
                this.CurrentIconData = this.GetIconData(model.ConnectionStatus);

                // Any failure to decode the model's image bytes, including null bytes, falls back
                // to the bundled default machine picture.
                try
                {
                    this.MachineImage = BitmapFrame.Create(new MemoryStream(model.MachineImage));
                }
                catch
                {
                    var ms = new MemoryStream();
                    Properties.Resources.default_machine.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    this.MachineImage = BitmapFrame.Create(ms);
                }

                // Hidden keeps the row's layout space in WPF, unlike Collapsed, so rows with
                // unknown status leave a gap rather than shifting the list.
                if (model.ConnectionStatus == PrinterConnectStatusEnum.Unknown)
                {
                    this.ItemVisibility = Visibility.Hidden;
                }
                else
                {
                    this.ItemVisibility = Visibility.Visible;
                }

                // PropertyChangedのハンドラを設定、後処理
                model.PropertyChanged -= this.Model_PropertyChanged;
                // Removing first ensures the handler is attached only once, even if the same model
                // is passed to this constructor again.
                model.PropertyChanged += this.Model_PropertyChanged;
            }

            /// <summary>
            /// For each submodule, the DLL manager builds a control from the model, this machine's
            /// D2CInvoke delegate and the SQLite accessor. Results that are not a
            /// CommonUtilityControl are skipped by the as-cast.
            /// </summary>
            public async Task SetSubModule(PrinterModel model)
            {
                foreach (var submodule in model.SubmoduleList)
                {
                    var ctrl = await DIContainer.DLLManagerInstance().CreateSubModuleControl(submodule, new object[] { model, new Func<JObject, Task<JObject>>(DIContainer.CloudUploaderInstance(model.MachineID).D2CInvoke), DIContainer.SQLiteAccessorInstance() }) as CommonUtilityControl;
                    if (ctrl != null)
                    {
                        this.AppList.Add(ctrl);
                        this.AppIconList.Add(ctrl.GetIconControl());
                        // Passes the current plan at creation, because
                        // SubscriptionPlanChangedHandler only reports later changes.
                        ctrl.NotifySubscription(DIContainer.AccountManagerInstance().SubscriptionPlan);
                    }
                }
            }

            /// <summary>
            /// Same as SetSubModule but for default modules, which are built without the model
            /// itself. UpdatePrinterModel calls it after SetSubModule, so submodule tools come
            /// first in the list.
            /// </summary>
            public async Task SetDefaultModule(PrinterModel model)
            {
                foreach (var defaultModule in model.DefaultModuleList)
                {
                    var ctrl = await DIContainer.DLLManagerInstance().CreateDefaultModuleControl(defaultModule, new object[] { new Func<JObject, Task<JObject>>(DIContainer.CloudUploaderInstance(model.MachineID).D2CInvoke), DIContainer.SQLiteAccessorInstance() }) as CommonUtilityControl;
                    if (ctrl != null)
                    {
                        this.AppList.Add(ctrl);
                        this.AppIconList.Add(ctrl.GetIconControl());
                        ctrl.NotifySubscription(DIContainer.AccountManagerInstance().SubscriptionPlan);
                    }
                }
            }

            /// <summary>
            /// Only a PrinterModel sender is handled. Each property name updates just the row
            /// fields derived from it, and any other property is ignored.
            /// </summary>
            private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (sender is PrinterModel model)
                {
                    switch (e.PropertyName)
                    {
                        case "DisplayStatus":
                            this.Message = this.DisplayStatusMessages.GetValueOrDefault(model.DisplayStatus, Properties.Resources.StatusMessageUnknown);
                            break;
                        case "ConnectionStatus":
                            this.CurrentIconData = this.GetIconData(model.ConnectionStatus);
                            // The row is hidden while the status is Unknown and shown again as
                            // soon as any other status arrives.
                            this.ItemVisibility = (model.ConnectionStatus == PrinterConnectStatusEnum.Unknown) ? Visibility.Hidden : Visibility.Visible;
                            break;

                        case "ConnectionSettings":
                            this.ConnectSettingImage = GetConnectionSettingImage(model.ConnectionSettings);
                            this.ConnectSettingToolTip = GetConnectionSettingToolTip(model.ConnectionSettings);
                            break;

                        // Same layout rules as the constructor, for example clearing a nickname
                        // brings the row back to a height of 80.
                        case "Nickname":
                            if (!string.IsNullOrEmpty(model.Nickname))
                            {
                                this.Nickname = model.Nickname;
                                this.NicknameVisibility = Visibility.Visible;
                                this.PrinterItemHeight = 95;
                                this.NicknameFontSize = 16;
                                this.PrinterFontSize = 11;
                            }
                            else
                            {
                                this.Nickname = string.Empty;
                                this.NicknameVisibility = Visibility.Collapsed;
                                this.PrinterItemHeight = 80;
                                this.NicknameFontSize = 0;
                                this.PrinterFontSize = 16;
                            }

                            break;

                        default:
                            break;
                    }
                }
            }

            /// <summary>
            /// Encodes the bundled bitmap for the setting as PNG into a memory stream and decodes
            /// it into a new BitmapFrame on every call. Settings without a case get the unknown
            /// image.
            /// </summary>
            private static BitmapFrame GetConnectionSettingImage(PrinterConnectSettingsEnum connectionSetting)
            {
                MemoryStream ms = new MemoryStream();

                switch (connectionSetting)
                {
                    case PrinterConnectSettingsEnum.Connect:
                        Properties.Resources.registered_image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.DisConnect:
                        Properties.Resources.viewonly_image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.Loading:
                        Properties.Resources.loading_image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    default:
                        Properties.Resources.unknown_image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                }

                return BitmapFrame.Create(ms);
            }

            /// <summary>
            /// Settings without a case fall back to the generic Unknown text.
            /// </summary>
            private static string  GetConnectionSettingToolTip(PrinterConnectSettingsEnum connectionSetting)
            {
                switch (connectionSetting)
                {
                    case PrinterConnectSettingsEnum.Connect:
                        return  Properties.Resources.ToolTipRegistered;
                    case PrinterConnectSettingsEnum.DisConnect:
                        return  Properties.Resources.ToolTipViewOnly;
                    case PrinterConnectSettingsEnum.Loading:
                        return  Properties.Resources.ToolTipLoading;
                }

                return  Properties.Resources.Unknown;
            }

            /// <summary>
            /// Set from the model's MachineID in the constructor and never updated, since
            /// Model_PropertyChanged has no case for it.
            /// </summary>
            public string Printer { get; set; }

            public Visibility ItemVisibility
            {
                get
                {
                    return this._itemVisibility;
                }

                set
                {
                    // Skips raising a notification when the value is unchanged.
                    if (value == this._itemVisibility)
                    {
                        return;
                    }

                    this._itemVisibility = value;

                    this.RaisePropertyChanged("ItemVisibility");
                }
            }

            public string Message
            {
                get
                {
                    return this._message;
                }

                set
                {
                    // Raises a notification on every set, even when the text is the same.
                    this._message = value;
                    this.RaisePropertyChanged("Message");
                }
            }

            public IconData CurrentIconData
            {
                get
                {
                    return this._currentIcon;
                }

                // Raises no notification of its own; the view is updated through the Icon and
                // IconColor setters it calls.
                set
                {
                    this._currentIcon = value;
                    this.Icon = value.IconString;
                    this.IconColor = value.IconColor;
                }
            }

            public string Icon
            {
                get
                {
                    return this._icon;
                }

                set
                {
                    this._icon = value;
                    this.RaisePropertyChanged("Icon");
                }
            }

            public Brush IconColor
            {
                get
                {
                    return this._iconColor;
                }

                set
                {
                    this._iconColor = value;

                    this.RaisePropertyChanged("IconColor");
                }
            }

            /// <summary>
            /// Assigned only in the constructor and raises no notification, so the image shown
            /// never changes for an existing row.
            /// </summary>
            public BitmapFrame MachineImage { get; set; }

            public BitmapFrame ConnectSettingImage
            {
                get
                {
                    return this._connectSettingImage;
                }

                set
                {
                    // Reference comparison. GetConnectionSettingImage returns a new frame each
                    // time, so every setting change raises a notification.
                    if (value == this._connectSettingImage)
                    {
                        return;
                    }

                    this._connectSettingImage = value;
                    this.RaisePropertyChanged("ConnectSettingImage");
                }
            }

            public string ConnectSettingToolTip
            {
                get
                {
                    return this._connectSettingToolTip;
                }

                set
                {
                    if (value != this._connectSettingToolTip)
                    {
                        this._connectSettingToolTip = value;
                        this.RaisePropertyChanged("ConnectSettingToolTip");
                    }
                }
            }

            public string Nickname
            {
                get
                {
                    return this._nickname;
                }

                set
                {
                    if (this._nickname != value)
                    {
                        this._nickname = value;
                        this.RaisePropertyChanged("Nickname");
                    }
                }
            }

            public Visibility NicknameVisibility
            {
                get
                {
                    return this._nicknameVisibility;
                }

                set
                {
                    if (this._nicknameVisibility != value)
                    {
                        this._nicknameVisibility = value;
                        this.RaisePropertyChanged("NicknameVisibility");
                    }
                }
            }

            public int NicknameFontSize
            {
                get
                {
                    return this._nicknameFontSize;
                }

                set
                {
                    if (this._nicknameFontSize != value)
                    {
                        this._nicknameFontSize = value;
                        this.RaisePropertyChanged("NicknameFontSize");
                    }
                }
            }

            public int PrinterFontSize
            {
                get
                {
                    return this._printerFontSize;
                }

                set
                {
                    if (this._printerFontSize != value)
                    {
                        this._printerFontSize = value;
                        this.RaisePropertyChanged("PrinterFontSize");
                    }
                }
            }

            public int PrinterItemHeight
            {
                get
                {
                    return this._printerItemHeight;
                }

                set
                {
                    if (this._printerItemHeight != value)
                    {
                        this._printerItemHeight = value;
                        this.RaisePropertyChanged("PrinterItemHeight");
                    }
                }
            }
        }

        public bool IsTaskbarEnable
        {
            get
            {
                return this._taskbarEnable;
            }

            set
            {
                if (this._taskbarEnable != value)
                {
                    this._taskbarEnable = value;
                    this.RaisePropertyChanged("IsTaskbarEnable");
                }
            }
        }

        public bool IsAutoRegisterEnable
        {
            get
            {
                return this._autoRegisterEnable;
            }

            // Writes the new value to the scheduler and recomputes the buttons before notifying
            // the view.
            set
            {
                if (this._autoRegisterEnable != value)
                {
                    this._autoRegisterEnable = value;
                    DIContainer.EventSchedulerInstance().IsAutoRegisterEnable = this._autoRegisterEnable;

                    this.UpdatePrinterManagementButtons();
                    this.RaisePropertyChanged("IsAutoRegisterEnable");
                }
            }
        }

        private readonly DelegateCommand _signOutCommand;

        public DelegateCommand SignOutCommand
        {
            get
            {
                return this._signOutCommand;
            }
        }

        /// <summary>
        /// Only asks the account manager to sign out. The window-side work runs in
        /// SignInChangedHandler when the manager reports false.
        /// </summary>
        async private void SignOutPressed()
        {
            await DIContainer.AccountManagerInstance().SignOut();
        }

        private DelegateCommand _autoRegisterPreseedCommand;

        public DelegateCommand AutoRegisterPreseedCommand
        {
            get
            {
                if (this._autoRegisterPreseedCommand == null)
                {
                    this._autoRegisterPreseedCommand = new DelegateCommand(this.AutoRegisterPreseed);
                }

                return this._autoRegisterPreseedCommand;
            }
        }

        /// <summary>
        /// Toggles through the property so the scheduler and the button states are updated as well.
        /// </summary>
        private void AutoRegisterPreseed()
        {
            this.IsAutoRegisterEnable = !this.IsAutoRegisterEnable;
        }

        public string CompanyIconText
        {
            get
            {
                return this._companyIconText;
            }

            set
            {
                this._companyIconText = value;
                this.RaisePropertyChanged("CompanyIconText");
            }
        }

        public string CompanyName
        {
            get
            {
                return this._companyName;
            }

            set
            {
                this._companyName = value;

                this.RaisePropertyChanged("CompanyName");
            }
        }

        public string EmailAddress
        {
            get
            {
                return this._emailAddress;
            }

            set
            {
                this._emailAddress = value;

                this.RaisePropertyChanged("EmailAddress");
            }
        }

        private readonly DelegateCommand _driverDownloadPreseedCommand;

        public DelegateCommand DriverDownloadPreseedCommand
        {
            get
            {
                return this._driverDownloadPreseedCommand;
            }
        }

        private void DriverDownloadPressed()
        {
            this.ShowDriverDownload?.Invoke();
        }

        private readonly DelegateCommand _versaworksSettingPressedCommand;

        public DelegateCommand VersaworksSettingPressedCommand
        {
            get
            {
                return this._versaworksSettingPressedCommand;
            }
        }

        private void VersaworksSettingPressed()
        {
            this.ShowVersaWorksSettings?.Invoke();
        }

        private readonly DelegateCommand<object> _systemCommand;

        public DelegateCommand<object> SystemCommand
        {
            get
            {
                return this._systemCommand;
            }
        }

        /// <summary>
        /// The parameter comes from the view. Only the exact, case-sensitive strings "close",
        /// "minimize", "maximize" and "restore" do anything; anything else, including non-strings,
        /// is ignored.
        /// </summary>
        private void SystemCommandExecute(object x)
        {
            if (x is string str)
            {
                if (str.Equals("close"))
                {
                    this.CloseWindow?.Invoke();
                    return;
                }

                if (str.Equals("minimize"))
                {
                    this.MinimizeWindow?.Invoke();
                    return;
                }

                if (str.Equals("maximize"))
                {
                    this.MaximizeWindow?.Invoke();
                    return;
                }

                if (str.Equals("restore"))
                {
                    this.RestoreWindow?.Invoke();
                    return;
                }
            }
        }

        private readonly DelegateCommand _addPressedCommand;

        public DelegateCommand AddPressedCommand
        {
            get
            {
                return this._addPressedCommand;
            }
        }

        private void AddPressed()
        {
            // Opens printer settings through the view callback.
            this.ShowPrinterSettings?.Invoke();
        }

        public ObservableDictionary<string, PrinterItem> PrinterList
        {
            get
            {
                return this._printerList;
            }

            set
            {
                // Recomputes the buttons from the new collection before notifying.
                this._printerList = value;

                this.UpdatePrinterManagementButtons();
                this.RaisePropertyChanged("PrinterList");
            }
        }

        public ObservableCollection<CommonUtilityControl> AppList
        {
            get
            {
                return this._appList;
            }

            set
            {
                this._appList = value;
                this.RaisePropertyChanged("AppList");
            }
        }

        private PrinterItem _selectedPrinter;

        public PrinterItem SelectedPrinter
        {
            get
            {
                return this._selectedPrinter;
            }

            set
            {
                // The field is stored before the panels and buttons are refreshed, because
                // UpdatePrinterManagementButtons reads SelectedPrinter.
                this._selectedPrinter = value;

                if (value == null)
                {
                    // With no selection the view gets empty collections, so the tool panel clears.
                    this.RefreshAppItemList?.Invoke(new ObservableCollection<CommonUtilityControl>());
                    this.RefreshAppIconItemList?.Invoke(new ObservableCollection<CommonUtilityIconControl>());
                }
                else
                {
                    // The view receives the row's own collections, so tools added to the row later
                    // appear without another call.
                    this.RefreshAppItemList?.Invoke(value.AppList);
                    this.RefreshAppIconItemList?.Invoke(value.AppIconList);
                }

                this.UpdatePrinterManagementButtons();

                this.RaisePropertyChanged("SelectedPrinter");
            }
        }

        public Visibility WarningHeaderVisibility
        {
            get => this._warningHeaderVisibility;
            set
            {
                this._warningHeaderVisibility = value;
                this.RaisePropertyChanged("WarningHeaderVisibility");
            }
        }

        private readonly DelegateCommand _openMainWndowPressedCommand;

        public DelegateCommand OpenMainWindowPressedCommand
        {
            get
            {
                return this._openMainWndowPressedCommand;
            }
        }

        private void OpenMainWindowPressed()
        {
            // The request is ignored while the taskbar is disabled.
            if (!this.IsTaskbarEnable)
            {
                return;
            }

            this.OpenMainWindow?.Invoke();
        }

        private readonly DelegateCommand _shutdownPressedCommand;

        public DelegateCommand ShutdownPressedCommand
        {
            get
            {
                return this._shutdownPressedCommand;
            }
        }

        private void ShutdownPressed()
        {
            this.ShutdownApplication?.Invoke();
        }

        private readonly DelegateCommand _versionInfoPressedCommand;

        public DelegateCommand VersionInfoPressedCommand
        {
            get
            {
                return this._versionInfoPressedCommand;
            }
        }

        private void VersionInfoPressed()
        {
            this.ShowVersionInfo?.Invoke();
        }

        private readonly DelegateCommand _termsPressedCommand;

        public DelegateCommand TermsPressedCommand
        {
            get
            {
                return this._termsPressedCommand;
            }
        }

        private void TermsPressed()
        {
            this.OpenTerms?.Invoke();
        }

        private readonly DelegateCommand _openHelpPressedCommand;

        public DelegateCommand OpenHelpPressedCommand
        {
            get
            {
                return this._openHelpPressedCommand;
            }
        }

        private void OpenHelpPressed()
        {
            this.OpenHelp?.Invoke();
        }

        private readonly DelegateCommand _openEVLEBEXConnectPressedCommand;

        public DelegateCommand OpenEVLEBEXConnectPressedCommand
        {
            get
            {
                return this._openEVLEBEXConnectPressedCommand;
            }
        }

        private void OpenEVLEBEXConnectPressed()
        {
            this.OpenEVLEBEXConnect?.Invoke();
        }

        private readonly DelegateCommand _showWhatsNewPressedCommand;

        public DelegateCommand ShowWhatsNewPressedCommand
        {
            get
            {
                return this._showWhatsNewPressedCommand;
            }
        }

        private void ShowWhatsNewPressed()
        {
            // Clearing the stored hash makes the next check show the page whenever the download
            // succeeds. If it fails, the cleared value compares equal and nothing is shown unless
            // WhatsNewCheck is set.
            this.whatsNewHash = string.Empty;
            Settings.Default.WhatsNewHash = string.Empty;
            Settings.Default.Save();

            // Starts an immediate check. The previous loop sees a different task after its delay
            // and stops, so only one loop keeps polling.
            this.whatsNewCheckTask = new Task(async () => { await this.CheckWhatsNewWindow(); });
            this.whatsNewCheckTask.Start();
        }

        private readonly DelegateCommand _openLicensetPressedCommand;

        public DelegateCommand OpenLicensePressedCommand
        {
            get
            {
                return this._openLicensetPressedCommand;
            }
        }

        private void OpenLicensePressed()
        {
            this.OpenLicense?.Invoke();
        }

        private readonly DelegateCommand _editPrinterCommand;

        public DelegateCommand EditPrinterCommand
        {
            get
            {
                return this._editPrinterCommand;
            }
        }

        private void EditPrinterPressed()
        {
            // Editing needs a selected row with a non-empty machine ID; otherwise a warning is
            // shown and nothing opens.
            if (this.SelectedPrinter == null || string.IsNullOrEmpty(this.SelectedPrinter.Printer))
            {
                this.ShowMessageBox?.Invoke(Resources.PrinterUnselectMsg, Resources.EditPrinter, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.ShowEditPrinter?.Invoke();
        }

        private readonly DelegateCommand _addPrinterCommand;
        public DelegateCommand AddPrinterCommand
        {
            get
            {
                return this._addPrinterCommand;
            }
        }

        private void AddPrinterPressed()
        {
            this.ShowAddPrinter?.Invoke();
        }

        private readonly DelegateCommand _deletePrinterCommand;

        public DelegateCommand DeletePrinterCommand
        {
            get
            {
                return this._deletePrinterCommand;
            }
        }

        async private void DeletePrinterPressed()
        {
            if (this.SelectedPrinter == null || string.IsNullOrEmpty(this.SelectedPrinter.Printer))
            {
                this.ShowMessageBox?.Invoke(Resources.PrinterUnselectMsg, Resources.RemovePrinter, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The prompt is the machine ID followed by the localized question. If no
            // ShowMessageBox callback is set, the result is null, not Yes, and nothing is removed.
            if (this.ShowMessageBox?.Invoke(this.SelectedPrinter.Printer + Resources.AskRemovingPrinter, Resources.RemovePrinter, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The row is not removed here. UpdatePrinterModel drops it when the machine's key
                // leaves the commander's list.
                await DIContainer.PrinterCommanderInstance().UnRegisterPrinter(this.SelectedPrinter.Printer);
                // Clearing the selection empties the tool panel and recomputes the buttons.
                this.SelectedPrinter = null;
            }
        }

        private DelegateCommand _showUpdateDetailsCommand;

        public DelegateCommand ShowUpdateDetailsCommand
        {
            get
            {
                if (this._showUpdateDetailsCommand == null)
                {
                    this._showUpdateDetailsCommand = new DelegateCommand(this.PressedDetailsButton);
                }

                return this._showUpdateDetailsCommand;
            }
        }

        private void PressedDetailsButton()
        {
            this.ShowUpdateWindow?.Invoke();
        }

        #endregion

        /// <summary>
        /// Each button has a disabled and an enabled variant, and the view shows whichever is
        /// Visible. The default value of Visibility is Visible, so the Disable variants show until
        /// UpdatePrinterManagementButtons runs.
        /// </summary>
        private Visibility _isPlusDisable;
        private Visibility _isEditDisable;
        private Visibility _isDeleteDisable;

        /// <summary>
        /// The collection the list actually shows: either PrinterList itself or a filtered copy
        /// built by SearchPrinterInPrinterList.
        /// </summary>
        private ObservableDictionary<string, PrinterItem> _PrinterListForShowing = new ObservableDictionary<string, PrinterItem>();

        public ObservableDictionary<string, PrinterItem> PrinterListForShowing
        {
            get { return this._PrinterListForShowing; }
            set
            {
                this._PrinterListForShowing = value;
                this.RaisePropertyChanged("PrinterListForShowing");
            }
        }

        /// <summary>
        /// The placeholder text is used as a marker meaning the box is empty, so a user who types
        /// exactly that text gets no filtering.
        /// </summary>
        private string _keyword = Resources.MainSearchWindow;

        public string Keyword
        {
            get { return this._keyword; }
            set
            {
                if (this._keyword != value)
                {
                    this._keyword = value;
                    this.RaisePropertyChanged("Keyword");
                }
            }
        }

        /// <summary>
        /// Gray marks the placeholder, and ExecuteGotFocus switches to black for real input.
        /// </summary>
        private Brush _keywordColor = new SolidColorBrush(Colors.LightGray);

        public Brush KeywordColor
        {
            get { return this._keywordColor; }
            set
            {
                if (this._keywordColor != value)
                {
                    this._keywordColor = value;
                    this.RaisePropertyChanged("KeywordColor");
                }
            }
        }

        /// <summary>
        /// プリンター追加ボタン
        /// </summary>
        public Visibility IsPlusDisable
        {
            get { return this._isPlusDisable; }
            set
            {
                this._isPlusDisable = value;
                this.RaisePropertyChanged("IsPlusDisable");
            }
        }

        private Visibility _isPlusEnable = Visibility.Collapsed;

        /// <summary>
        /// プリンター追加ボタン
        /// </summary>
        public Visibility IsPlusEnable
        {
            get { return this._isPlusEnable; }
            set
            {
                this._isPlusEnable = value;
                this.RaisePropertyChanged("IsPlusEnable");
            }
        }

        /// <summary>
        /// プリンター編集ボタン
        /// </summary>
        public Visibility IsEditDisable
        {
            get { return this._isEditDisable; }
            set
            {
                this._isEditDisable = value;
                this.RaisePropertyChanged("IsEditDisable");
            }
        }

        private Visibility _isEditEnable = Visibility.Collapsed;

        /// <summary>
        /// プリンター編集ボタン
        /// </summary>
        public Visibility IsEditEnable
        {
            get { return this._isEditEnable; }
            set
            {
                this._isEditEnable = value;
                this.RaisePropertyChanged("IsEditEnable");
            }
        }

        public Visibility IsDeleteDisable
        {
            get { return this._isDeleteDisable; }
            set
            {
                this._isDeleteDisable = value;
                this.RaisePropertyChanged("IsDeleteDisable");
            }
        }

        private Visibility _isDeleteEnable = Visibility.Collapsed;

        /// <summary>
        /// プリンター一覧削除ボタン
        /// </summary>
        public Visibility IsDeleteEnable
        {
            get { return this._isDeleteEnable; }
            set
            {
                this._isDeleteEnable = value;
                this.RaisePropertyChanged("IsDeleteEnable");
            }
        }

        private string _editPrinterButtonToolTip = string.Empty;

        public string EditPrinterButtonToolTip
        {
            get
            {
                return this._editPrinterButtonToolTip;
            }

            set
            {
                if (this._editPrinterButtonToolTip != value)
                {
                    this._editPrinterButtonToolTip = value;
                    this.RaisePropertyChanged("EditPrinterButtonToolTip");
                }
            }
        }

        private string _addPrinterButtonToolTip = string.Empty;

        public string AddPrinterButtonToolTip
        {
            get
            {
                return this._addPrinterButtonToolTip;
            }

            set
            {
                if (this._addPrinterButtonToolTip != value)
                {
                    this._addPrinterButtonToolTip = value;
                    this.RaisePropertyChanged("AddPrinterButtonToolTip");
                }
            }
        }

        private string _deletePrinterButtonToolTip = string.Empty;

        public string DeletePrinterButtonToolTip
        {
            get
            {
                return this._deletePrinterButtonToolTip;
            }

            set
            {
                if (this._deletePrinterButtonToolTip != value)
                {
                    this._deletePrinterButtonToolTip = value;
                    this.RaisePropertyChanged("DeletePrinterButtonToolTip");
                }
            }
        }

        public void SearchPrinterInPrinterList(string keyword)
        {
            // An empty keyword or the placeholder shows every row.
            if (string.IsNullOrEmpty(keyword) || keyword == Resources.MainSearchWindow)
            {
                // Shares the same instance, so rows added later show up without another search.
                this.PrinterListForShowing = this.PrinterList;
                return;
            }

            // A filtered copy is a snapshot and only changes on the next search, for example after
            // UpdatePrinterModel or a text change.
            var filteredPrinter = new ObservableDictionary<string, PrinterItem>();
            lock (this._printerListLock)
            {
                foreach (var printer in this.PrinterList)
                {
                    // Ordinal, case-sensitive substring match on the machine ID or nickname, for
                    // example "A1" matches "XA12" but not "xa12".
                    if (printer.Value.Printer.Contains(keyword, StringComparison.Ordinal) || printer.Value.Nickname.Contains(keyword, StringComparison.Ordinal))
                    {
                        filteredPrinter.Add(printer);
                    }
                }
            }

            this.PrinterListForShowing = filteredPrinter;
        }

        public ICommand TextChangedCommand
        {
            // A new ActionCommand is created on every get, and each one runs ExecuteTextChanged.
            get { return new ActionCommand(this.ExecuteTextChanged); }
        }

        private void ExecuteTextChanged()
        {
            // While the placeholder is shown the text only stays gray. Any other text, including
            // empty, runs the search.
            if (this.Keyword == Resources.MainSearchWindow)
            {
                this.KeywordColor = new SolidColorBrush(Colors.LightGray);
            }
            else
            {
                    this.SearchPrinterInPrinterList(this.Keyword);
            }
        }

        public ICommand GotFocusCommand
        {
            get { return new ActionCommand(this.ExecuteGotFocus); }
        }

        private void ExecuteGotFocus()
        {
            // Removes the placeholder on focus so typing starts with an empty box, and switches to
            // black text.
            if (this.Keyword == Resources.MainSearchWindow)
            {
                this.Keyword = string.Empty;
            }

            this.KeywordColor = new SolidColorBrush(Colors.Black);
        }

        public ICommand LostFocusCommand
        {
            get { return new ActionCommand(this.ExecuteLostFocus); }
        }

        private void ExecuteLostFocus()
        {
            // Puts the placeholder back in gray when the box is left empty. No search runs here,
            // because clearing the text already showed all rows.
            if (string.IsNullOrEmpty(this.Keyword) || this.Keyword == Resources.MainSearchWindow)
            {
                this.Keyword = Resources.MainSearchWindow;
                this.KeywordColor = new SolidColorBrush(Colors.LightGray);
            }
        }

        /// <summary>
        /// Builds the cloud request
        /// {"endpoint":"whatsnew","method":"Get","param":{"language":lang}} used by
        /// CheckWhatsNewWindow.
        /// </summary>
        private JObject CreateGetWhatsNewUrlRequest(string lang)
        {
            return new JObject()
            {
                ["endpoint"] = "whatsnew",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["language"] = lang,
                },
            };
        }

        /// <summary>
        /// Edit is enabled only when rows exist and one is selected. Add is enabled only while
        /// auto-registration is off. Delete needs both a selection and auto-registration off. For
        /// example, with a row selected and auto-registration on, only Edit is enabled.
        /// </summary>
        private void UpdatePrinterManagementButtons()
        {
            if ((this.PrinterList.Count == 0) || (this.SelectedPrinter == null))
            {
                this.IsEditDisable = Visibility.Visible;
                this.IsEditEnable = Visibility.Collapsed;
                this.IsDeleteDisable = Visibility.Visible;
                this.IsDeleteEnable = Visibility.Collapsed;
                // Both tooltips say that no printer is selected. The auto-registration branch
                // below then replaces the delete tooltip.
                this.EditPrinterButtonToolTip = Resources.PrinterUnselectMsg;
                this.DeletePrinterButtonToolTip = Resources.PrinterUnselectMsg;

                if (this.IsAutoRegisterEnable)
                {
                    this.IsPlusDisable = Visibility.Visible;
                    this.IsPlusEnable = Visibility.Collapsed;
                    this.AddPrinterButtonToolTip = Resources.AddPrinterButtonToolTip;
                    // With auto-registration on, the delete tooltip explains the auto-registration
                    // rule instead of the missing selection.
                    this.DeletePrinterButtonToolTip = Resources.DeletePrinterButtonToolTip;
                }
                else
                {
                    this.IsPlusDisable = Visibility.Collapsed;
                    // The add and delete tooltips are not reset here, so they keep whatever text
                    // was set last.
                    this.IsPlusEnable = Visibility.Visible;
                }
            }
            else
            {
                this.IsEditDisable = Visibility.Collapsed;
                this.IsEditEnable = Visibility.Visible;
                this.IsDeleteDisable = Visibility.Collapsed;
                this.IsDeleteEnable = Visibility.Visible;

                if (this.IsAutoRegisterEnable)
                {
                    this.IsPlusDisable = Visibility.Visible;
                    this.IsPlusEnable = Visibility.Collapsed;
                    // Overrides the enabled delete state set just above, because deleting is not
                    // allowed while auto-registration is on.
                    this.IsDeleteDisable = Visibility.Visible;
                    this.IsDeleteEnable = Visibility.Collapsed;
                    this.AddPrinterButtonToolTip = Resources.AddPrinterButtonToolTip;
                    this.DeletePrinterButtonToolTip = Resources.DeletePrinterButtonToolTip;
                }
                else
                {
                    // Tooltips are again left unchanged, so the edit and delete tooltips keep
                    // their earlier text even though both buttons are now enabled.
                    this.IsPlusDisable = Visibility.Collapsed;
                    this.IsPlusEnable = Visibility.Visible;
                    this.IsDeleteDisable = Visibility.Collapsed;
                    this.IsDeleteEnable = Visibility.Visible;
                }
            }
        }
    }
}
