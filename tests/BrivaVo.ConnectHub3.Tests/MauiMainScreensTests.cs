/*
 * The MAUI app's start-up and main-page jobs, through its pages' view models and the app's own
 * DIContainer against the stand-ins (cloud, sign-in, the printer on 127.0.0.1 and its plug-ins):
 * the splash to the welcome page when signed out and to the main page when signed in; on the main
 * page the printer list and its search, pin and unpin, registration by a search at the typed
 * address and by the automatic search, the scheduler's search registering what it finds while
 * automatic registration is on, a printer's settings (connection check, certificate trust,
 * deletion), the certificate confirmation popup (trust and read again, or disconnect until
 * unregistered) and sign-out. Plain net10.0 MAUI has no Shell navigation: the page switches the
 * views ask for are recorded.
 */
using System.Net;
using System.Reflection;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrivaVo.ConnectHub3.Tests.Steps;

namespace BrivaVo.ConnectHub3.Tests
{
    public class MauiMainScreensTests
    {
        /// <summary>
        /// Read from the DIContainer at each use rather than kept in a field, so it is whatever
        /// instance the container hands out at that moment.
        /// </summary>
        private static IAccountManager Account => DIContainer.AccountManagerInstance();

        /// <summary>
        /// The start-up, run once per test process because the scheduler's splash stages run once per
        /// app: a splash page signed out, then one signed in (which starts the scheduler's periodic
        /// checks). Gives the routes each splash asked for.
        /// </summary>
        private static readonly Lazy<Task<(List<string> SignedOut, List<string> SignedIn)>> startUp = new(async () =>
        {
            await AppHost.Start();
            // Signing out first makes the first splash run signed out, whatever state the account
            // was left in.
            await Account.SignOut();
            // Expected to record only the welcome route (see the first test).
            var signedOut = await Splash();
            // Steps.SignIn signs the account in, so the second splash goes to the main page and
            // starts the scheduler's periodic checks.
            await SignIn();
            try
            {
                // The second splash's routes are taken inside the try, so the sign-out in the
                // finally still runs if it throws or times out.
                return (signedOut, await Splash());
            }
            finally
            {
                // Every test starts signed out; Main.Open signs in again for the tests that need
                // it.
                await Account.SignOut();
            }
        });

        /// <summary>A splash page's loop; where the page would go to the welcome page and wait, the loop ends.</summary>
        private static async Task<List<string>> Splash()
        {
            // A new SplashContent builds its own view model as BindingContext; the cast throws if
            // it is any other type.
            var vm = (VmSplashContent)new SplashContent().BindingContext;
            var routes = new List<string>();
            // Setting FinishApplication right after recording the route is what ends the loop,
            // where the real page would wait on the welcome page.
            vm.ShowWelcomeWindow = () => { routes.Add("//WelcomePage"); vm.FinishApplication = true; };
            vm.ShowMainWindow = () => routes.Add("//MainPage");
            // WaitAsync makes a loop that never ends fail the test with a TimeoutException after
            // one minute instead of hanging it.
            await vm.ExecuteSplashProcess().WaitAsync(TimeSpan.FromMinutes(1));
            vm.Dispose();
            return routes;
        }

        /// <summary>A printer registered after the start-up (Steps.Register).</summary>
        private static async Task<PrinterModel> Register(string certHash = null)
        {
            // Awaiting the shared start-up first keeps both splash runs ahead of any registration.
            await startUp.Value;
            return await Steps.Register(certHash: certHash);
        }

        /// <summary>
        /// The main page as AppShell shows it after the start-up, signed in and initialized; the page
        /// switches and popups it asks for are recorded (the browser is not opened). Disposing cuts its
        /// view model off from the app's singletons, as a page the app drops, and signs out.
        /// </summary>
        private sealed class Main : IAsyncDisposable
        {
            /// <summary>
            /// Built during field initialization, before the constructor body runs, so Vm can be
            /// read in the constructor.
            /// </summary>
            public readonly MainPage Page = new();
            public readonly List<string> Routes = new();
            public readonly List<Popup> Popups = new();
            /// <summary>
            /// Read from the page each time; it is the view model the page created itself.
            /// </summary>
            public VmMainPage Vm => (VmMainPage)Page.BindingContext;

            private Main()
            {
                // The page's own ShowPopup is kept and wrapped, so every popup is still shown and
                // also recorded in Popups.
                var show = Vm.ShowPopup!;
                Vm.ShowPopup = popup => { Popups.Add(popup); show(popup); };
                // Certificate confirmations go through Vm.ShowPopup, which by then is the wrapper,
                // so ConfirmCertificatePopup instances end up in Popups.
                Vm.ShowCertConfirmWindow = certInfo => Vm.ShowPopup(new ConfirmCertificatePopup(certInfo));
                Vm.SwitchPage = Routes.Add;
                // A no-op, so opening the page never hands the what's-new link to the browser.
                Vm.ShowWhatsNew = _ => { };
            }

            /// <summary>
            /// Order matters: start-up, sign-in, then the constructor replaces the hooks before
            /// Initialize, so anything Initialize asks for is recorded.
            /// </summary>
            public static async Task<Main> Open()
            {
                await startUp.Value;
                await SignIn();
                var main = new Main();
                await main.Page.Initialize();
                return main;
            }

            /// <summary>
            /// Delegate.CreateDelegate binds the view model's instance method by name; delegates
            /// are equal when target and method match, so this rebuilds the very handler the view
            /// model subscribed.
            /// </summary>
            private Delegate Handler(Type type, string name) => Delegate.CreateDelegate(type, Vm, name);

            private void Off(object source, string eventName, string handler)
            {
                // GetEvent without binding flags finds only public events; the null-forgiving
                // operator turns a missing event into a NullReferenceException.
                var e = source.GetType().GetEvent(eventName)!;
                e.RemoveEventHandler(source, Handler(e.EventHandlerType!, handler));
            }

            /// <summary>
            /// Unhooks the view model from the scheduler, Commander, its printer list and the
            /// account, so later tests' changes to these singletons no longer reach this dropped
            /// page.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                Off(DIContainer.EventSchedulerInstance(), "PropertyChanged", "EventScheduler_PropertyChanged");
                Off(Commander, "PropertyChanged", "PrinterCommander_PropertyChanged");
                Off(Commander.PrinterList, "CollectionChanged", "PrinterList_CollectionChanged");
                // The subscription handler is removed through the account's own removal method,
                // matched by delegate equality.
                Account.RemoveSubscriptionPlanChangedNotification((Func<JObject, Task>)Handler(typeof(Func<JObject, Task>), "SubscriptionPlanChangedHandler"));
                // NotifySignOut is a non-public instance field of the account's runtime type; it
                // is read, has the handler taken out with Delegate.Remove, and is written back.
                var signOut = Account.GetType().GetField("NotifySignOut", BindingFlags.Instance | BindingFlags.NonPublic)!;
                // Delegate.Remove leaves the list unchanged if the handler is not in it, and gives
                // null if it was the only one.
                signOut.SetValue(Account, Delegate.Remove((Delegate)signOut.GetValue(Account), Handler(typeof(Action<bool>), "SignOutHandler")));
                // Signing out after SignOutHandler is removed keeps this view model from reacting
                // to the sign-out.
                await Account.SignOut();
            }
        }

        [Fact]
        public async Task The_splash_goes_to_the_welcome_page_when_signed_out_and_to_the_main_page_when_signed_in()
        {
            // Awaiting the lazy task gives the same routes to any test, since the start-up runs
            // only once per process.
            var (signedOut, signedIn) = await startUp.Value;

            Assert.Equal(["//WelcomePage"], signedOut);
            Assert.Equal(["//MainPage"], signedIn);
            // FINISH shows the scheduler's splash stages ran to the end during the start-up.
            Assert.Equal(EventScheduler.SplashProcessStage.FINISH, DIContainer.EventSchedulerInstance().SplashStage);
            // The logo takes the view model's height (a binding to the image's read-only Height wrote -1 into the view model instead).
            Assert.Equal(110, new SplashContent().GetVisualTreeDescendants().OfType<Image>().First().HeightRequest);
        }

        [Fact]
        public async Task The_main_page_lists_the_printers_with_their_status_and_the_search_shows_those_matching_by_name_or_id()
        {
            // Two printers, so the list, the carousel and each search have more than one item to
            // order and filter.
            var printers = new[] { await Register(), await Register() };
            // Sorted, since the page is expected to list these two printers in this order.
            string[] ids = printers.Select(p => p.MachineID).Order().ToArray();
            try
            {
                // Waiting for Ready and Standby before opening the page makes every item show the
                // Ready icon.
                await Until(() => printers.All(p => p.ConnectionStatus == PrinterConnectStatusEnum.Ready && p.DisplayStatus == PrinterDisplayStatusEnum.Standby));
                // The nickname gives the name search something to match; "LAB" finds it regardless
                // of case.
                printers[1].Nickname = "Lab printer";
                await using var main = await Main.Open();
                // Only this test's printers are kept, since other printers may be registered in
                // the shared app.
                var items = main.Vm.PrinterListForShowing.Where(i => ids.Contains(i.Machineid)).ToList();
                // A local function, so IsShowList is read again after each search.
                string[] Shown() => items.Where(i => i.IsShowList).Select(i => i.Machineid).ToArray();

                Assert.Equal(ids, items.Select(i => i.Machineid));
                // Assert.Same: the item holds the very icon instance from Styles.IconDatas, not an
                // equal copy.
                Assert.All(items, i => Assert.Same(Styles.IconDatas[PrinterConnectStatusEnum.Ready], i.ConnectStatusIcon));
                // Select then Where keeps the carousel's order while dropping any printer that is
                // not this test's.
                Assert.Equal(ids, main.Vm.PrinterListForCarousel.Select(i => i.Machineid).Where(ids.Contains));

                await main.Vm.UpdatePrinterList("LAB");
                Assert.Equal([printers[1].MachineID], Shown());
                // The id from its sixth character on, upper-cased, must match only the first
                // printer, so id search matches part of an id regardless of case.
                await main.Vm.UpdatePrinterList(printers[0].MachineID[5..].ToUpper());
                Assert.Equal([printers[0].MachineID], Shown());
                // An empty search shows every printer again.
                await main.Vm.UpdatePrinterList(string.Empty);
                Assert.Equal(ids, Shown());
            }
            finally
            {
                foreach (var printer in printers) await Commander.UnRegisterPrinter(printer.MachineID);
            }
        }

        [Fact]
        public async Task Pinning_from_the_context_menu_moves_the_printer_to_the_pinned_list_and_keeps_it_until_unpinned()
        {
            var model = await Register();
            string id = model.MachineID;
            try
            {
                await using var main = await Main.Open();
                // A fresh ImageButton bound to the item, wherever it is now, pinned or not, so the
                // menu built for it reflects the current state; Single throws if the item is in
                // both lists or in neither.
                MenuFlyoutItem FirstEntry()
                {
                    var button = new ImageButton { BindingContext = main.Vm.PrinterListForShowing.Concat(main.Vm.PrinterListForShowingPinned).Single(i => i.Machineid == id) };
                    main.Vm.CreateContextMenuForMachine(button);
                    return ((MenuFlyout)FlyoutBase.GetContextFlyout(button)).OfType<MenuFlyoutItem>().First();
                }
                // The stored pinned list, read as a comma-separated string of machine ids.
                Task<string> Pinned() => Cell("HubSettingsTable", "Type", "PinnedPrinters", "Value");

                var pin = FirstEntry();
                Assert.Equal("Pin", pin.Text);
                // Executed with its own CommandParameter, as a tap on the menu entry would.
                pin.Command.Execute(pin.CommandParameter);
                // The lists change at once; only the stored setting is written later, hence the
                // Until below.
                Assert.Contains(main.Vm.PrinterListForShowingPinned, i => i.Machineid == id);
                Assert.DoesNotContain(main.Vm.PrinterListForShowing, i => i.Machineid == id);
                await Until(async () => (await Pinned()).Split(',').Contains(id));

                var unpin = FirstEntry();
                Assert.Equal("UnPin", unpin.Text);
                unpin.Command.Execute(unpin.CommandParameter);
                Assert.Contains(main.Vm.PrinterListForShowing, i => i.Machineid == id);
                await Until(async () => !(await Pinned()).Split(',').Contains(id));
            }
            finally
            {
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task A_printer_found_at_the_typed_address_is_registered_from_the_add_device_view()
        {
            string id = NewId(), standIn = AppHost.Printer.Get("machineid");
            AppHost.Printer.Set("machineid", id);
            try
            {
                await using var main = await Main.Open();
                // Opening the add-device view moves focus to the overview area, which then holds a
                // RegisterPrinterView.
                main.Vm.AddDeviceClickedCommand.Execute(null);
                Assert.True(main.Vm.OverviewFocused);
                var view = Assert.IsType<RegisterPrinterView>(main.Page.FindByName<ContentView>("OverviewContent").Content);
                var register = (VmRegisterPrinterView)view.BindingContext;

                register.NetworkRadioBtn = true;
                register.IPAddress = IPAddress.Loopback;
                await register.SearchPrinterByIPCommand.ExecuteAsync(null);
                var candidate = Assert.Single(register.CandidatePrinterList);
                Assert.Equal((id, "1.20.3", "DEMO.dll", true, AppHost.Printer.Certificate.GetCertHashString()),
                    (candidate.Machineid, candidate.Version, candidate.Dllname, candidate.IsTLS, candidate.CertHash));
                // Only ticked candidates are registered.
                candidate.IsCheck = true;
                await register.RegisterPrinterCommand.ExecuteAsync(null);

                // After registration the overview loses focus again.
                Assert.False(main.Vm.OverviewFocused);
                Assert.Equal(PrinterConnectSettingsEnum.Connect, Commander.PrinterList[id].ConnectionSettings);
                // The address is stored as text, read back through Steps.Stored.
                Assert.Equal("127.0.0.1", await Stored(id, "IPAddress"));
                // The main page shows the new printer.
                Assert.Equal(id, main.Vm.SelectedMachineItem?.Machineid);
            }
            finally
            {
                // Restored before unregistering, in the reverse order of the setup.
                AppHost.Printer.Set("machineid", standIn);
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task A_printer_the_automatic_search_finds_is_offered_by_the_main_page_and_registered_when_ticked()
        {
            string id = NewId(), standIn = AppHost.Printer.Get("machineid");
            AppHost.Printer.Set("machineid", id);
            Environment.SetEnvironmentVariable("BRIVAVO_PRINTER_ADDRESSES", "127.0.0.1");
            try
            {
                await using var main = await Main.Open();
                // The offer arrives through the wrapped ShowPopup, at some point after opening, so
                // it is polled for.
                await Until(() => main.Popups.OfType<AutoSearchDevicePopup>().Any());
                var popup = main.Popups.OfType<AutoSearchDevicePopup>().Single();
                var offer = (VmAutoSearchDevicePopup)popup.BindingContext;
                var candidate = Assert.Single(offer.CandidatePrinterList);
                Assert.Equal((id, "127.0.0.1", AppHost.Printer.Certificate.GetCertHashString()), (candidate.Machineid, candidate.Port, candidate.CertHash));
                candidate.IsCheck = true;
                await offer.RegisterButtonCommand.ExecuteAsync(null);

                // A null Parent means the popup was closed after registering.
                Assert.Null(popup.Parent);
                Assert.Equal(PrinterConnectSettingsEnum.Connect, Commander.PrinterList[id].ConnectionSettings);
                Assert.Equal(AppHost.Printer.Certificate.GetCertHashString(), await Stored(id, "TLSCertHash"));
                // Found printers are remembered, so a later search does not offer them again.
                await Until(async () => (await Cell("HubSettingsTable", "Type", "AutoFoundDeviceList", "Value")).Split(',').Contains(id));
            }
            finally
            {
                // Setting the variable to null removes it, so later tests do not search this
                // address.
                Environment.SetEnvironmentVariable("BRIVAVO_PRINTER_ADDRESSES", null);
                AppHost.Printer.Set("machineid", standIn);
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task The_schedulers_search_registers_and_connects_a_found_printer_only_while_automatic_registration_is_on()
        {
            // The start-up has run the splash, so the scheduler is in the state its periodic
            // checks run in.
            await startUp.Value;
            var scheduler = DIContainer.EventSchedulerInstance();
            // One pass of the scheduler's minute loop (PeriodicPrinterCheck), as the start-up left it.
            var search = () => (Task)typeof(EventScheduler).GetMethod("ExecutemDNSCheck", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(scheduler, null)!;
            string id = NewId(), standIn = AppHost.Printer.Get("machineid");
            AppHost.Printer.Set("machineid", id);
            Environment.SetEnvironmentVariable("BRIVAVO_PRINTER_ADDRESSES", "127.0.0.1");
            try
            {
                // With automatic registration off, as the start-up left it, a search pass must not
                // register the printer.
                await search();
                Assert.False(Commander.PrinterList.ContainsKey(id));

                // Turned on directly; the next pass registers what it finds.
                scheduler.IsAutoRegisterEnable = true;
                await search();
                // The found printer is both registered and set to connect.
                Assert.Equal(PrinterConnectSettingsEnum.Connect, Commander.PrinterList[id].ConnectionSettings);
                Assert.Equal(AppHost.Printer.Certificate.GetCertHashString(), await Stored(id, "TLSCertHash"));
            }
            finally
            {
                scheduler.IsAutoRegisterEnable = false;
                Environment.SetEnvironmentVariable("BRIVAVO_PRINTER_ADDRESSES", null);
                AppHost.Printer.Set("machineid", standIn);
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task A_printers_settings_check_its_connection_at_the_address_and_delete_it_when_confirmed()
        {
            var model = await Register();
            string id = model.MachineID, standIn = AppHost.Printer.Get("machineid");
            AppHost.Printer.Set("machineid", id);
            var alerts = new List<string>();
            bool closed = false;
            try
            {
                // Waits until the printer is read, so the settings view opens on a Ready printer.
                await Until(() => model.ConnectionStatus == PrinterConnectStatusEnum.Ready && model.DisplayStatus == PrinterDisplayStatusEnum.Standby);
                // The settings view takes a close callback, an alert recorder that keeps only the
                // message, and a confirmation that always answers true, so the deletion below is
                // confirmed.
                var settings = new VmSettingsView(model, () => closed = true, (_, message, _) => alerts.Add(message), (_, _, _, _) => Task.FromResult(true));
                Assert.Same(Styles.IconDatas[PrinterConnectStatusEnum.Ready], settings.ConnectStatusIcon);
                // Opening checks the printer silently; a changed address needs a new check.
                await Until(() => settings.IsEnableOKButton);
                settings.IPAddress = IPAddress.Parse("127.0.0.2");
                await settings.CheckConnectionClickedCommand.ExecuteAsync(null);
                Assert.False(settings.IsEnableOKButton);
                // Exactly one alert, the localized printer-not-found text.
                Assert.Equal([Text("PrinterNotFoundCheckConnection")], alerts);
                settings.IPAddress = IPAddress.Loopback;
                await settings.CheckConnectionClickedCommand.ExecuteAsync(null);
                Assert.True(settings.IsEnableOKButton);

                // Deleting closes the view at once; the printer leaves Commander's list and
                // storage later, hence the Until.
                await settings.DeletePrinterCommand.ExecuteAsync(null);
                Assert.True(closed);
                await Until(() => !Commander.PrinterList.ContainsKey(id));
                // No stored certificate hash is left for the deleted printer.
                Assert.Null(await Stored(id, "TLSCertHash"));
            }
            finally
            {
                AppHost.Printer.Set("machineid", standIn);
                await Commander.UnRegisterPrinter(id);
            }
        }

        /// <summary>What the periodic TLS check lists for a printer stored with an older certificate (replacing what it may have listed already).</summary>
        private static void ListChangedCertificate(string id)
        {
            var certificate = AppHost.Printer.Certificate;
            // Any earlier entry for this id is filtered out first, so the list keeps one entry per
            // printer when this is called again.
            Commander.MyRestrictedCerts = [.. Commander.MyRestrictedCerts.Where(c => c.Machineid != id),
                new() { Machineid = id, CertHash = certificate.GetCertHashString(), Issuer = certificate.Issuer, Subject = certificate.Subject }];
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task A_changed_certificate_is_shown_for_confirmation_and_trusted_or_disconnected(bool trust)
        {
            var model = await Register(certHash: "00");
            string id = model.MachineID, hash = AppHost.Printer.Certificate.GetCertHashString();
            try
            {
                await using var main = await Main.Open();
                // Waits until the printer has been read, so the confirmation shows its firmware
                // version.
                await Until(() => model.DisplayStatus == PrinterDisplayStatusEnum.Standby && Value(model, "VER") == "1.20.3");
                ListChangedCertificate(id);
                // The popup was shown through ShowCertConfirmWindow and recorded by the wrapper;
                // First picks the one for this printer.
                var popup = main.Popups.OfType<ConfirmCertificatePopup>().First(p => p.Machineid == id);
                var confirm = (VmConfirmCertificatePopup)popup.BindingContext;
                // The firmware read as "1.20.3" is expected to be shown as "1.20.03".
                Assert.Equal(("127.0.0.1", "1.20.03", hash), (confirm.IpAddress, confirm.FirmwareVersion, confirm.Certhash));

                // OK trusts the new certificate; Cancel disconnects the printer.
                await (trust ? confirm.OKButtonCommand : confirm.CancelButtonCommand).ExecuteAsync(null);

                Assert.Null(popup.Parent);
                // Trusting stores the new hash; disconnecting keeps the old "00".
                Assert.Equal(trust ? hash : "00", await Stored(id, "TLSCertHash"));
                if (trust)
                {
                    // A trusted certificate leaves the restricted list, and the printer is read
                    // again.
                    Assert.DoesNotContain(Commander.MyRestrictedCerts, c => c.Machineid == id);
                    await Until(() => model.DisplayStatus == PrinterDisplayStatusEnum.Standby); // read again
                }
                else
                {
                    // The entry stays, with NeedToCheck false, so it is not offered for
                    // confirmation again.
                    Assert.False(Assert.Single(Commander.MyRestrictedCerts, c => c.Machineid == id).NeedToCheck);
                    Assert.Equal(PrinterDisplayStatusEnum.Untrusted, model.DisplayStatus);
                    // A main page opened now lists it with the same untrusted-connection status.
                    string status = main.Vm.PrinterListForShowing.Single(i => i.Machineid == id).PrinterStatus;
                    // A second page opened while the first is still open; it is disposed before
                    // the outer one.
                    await using (var reopened = await Main.Open())
                        Assert.Equal(status, reopened.Vm.PrinterListForShowing.Single(i => i.Machineid == id).PrinterStatus);
                    // Unregistering drops it from the list.
                    await Commander.UnRegisterPrinter(id);
                    // Unregistering removes the printer's entry from the restricted list.
                    Assert.DoesNotContain(Commander.MyRestrictedCerts, c => c.Machineid == id);
                }
            }
            finally
            {
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task Trusting_a_changed_certificate_in_the_printers_settings_stores_it_for_that_printer()
        {
            var model = await Register(certHash: "00");
            string id = model.MachineID, hash = AppHost.Printer.Certificate.GetCertHashString();
            var alerts = new List<string>();
            try
            {
                // Waits until the SECURITY value has been read from the printer, so the settings
                // view sees a fully read printer.
                await Until(() => Value(model, "SECURITY") == "1.00");
                ListChangedCertificate(id);
                // Opened after the change was listed, as when the periodic check ran before the main page.
                var settings = new VmSettingsView(model, () => { }, (_, message, _) => alerts.Add(message), (_, _, _, _) => Task.FromResult(true));
                // A view opened after the change was listed still offers the certificate
                // confirmation.
                Assert.True(settings.IsShowCertConnect);

                await settings.ConfirmCertificateCommand.ExecuteAsync(null);

                // No alert means the confirmation went through without an error message.
                Assert.Empty(alerts);
                Assert.Equal(hash, await Stored(id, "TLSCertHash"));
                Assert.DoesNotContain(Commander.MyRestrictedCerts, c => c.Machineid == id);
            }
            finally
            {
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task The_carousel_arrow_before_a_printer_is_selected_selects_the_first_even_with_one_printer()
        {
            var model = await Register();
            try
            {
                // Initialize lists the printers, then selects the first: an arrow clicked before either.
                var main = (VmMainPage)new MainPage().BindingContext;
                // Before any printer is listed, the arrow leaves nothing selected.
                main.NextClickedCommand.Execute(null);
                Assert.Null(main.SelectedMachineItem);
                // Lists the printers without the rest of Initialize.
                await main.UpdatePrinterList(string.Empty);
                // With one printer, the arrow selects it.
                main.NextClickedCommand.Execute(null);

                Assert.Equal(model.MachineID, main.SelectedMachineItem?.Machineid);
                // With only one printer there is no next item.
                Assert.Null(main.NextMachineItem);
            }
            finally
            {
                await Commander.UnRegisterPrinter(model.MachineID);
            }
        }

        [Fact]
        public async Task Signing_out_on_the_main_page_goes_to_the_welcome_page_and_disconnects_the_printers()
        {
            var model = await Register();
            try
            {
                await using var main = await Main.Open();
                // Signing out goes through the command the page's button uses.
                await main.Vm.SignOutClickedCommand.ExecuteAsync(null);

                Assert.False(Account.IsSignIn);
                // The page asks for exactly one switch, to the welcome page.
                Assert.Equal(["//WelcomePage"], main.Routes);
                // Disconnecting happens after sign-out, so it is polled for.
                await Until(() => model.ConnectionSettings == PrinterConnectSettingsEnum.DisConnect);
            }
            finally
            {
                await Commander.UnRegisterPrinter(model.MachineID);
            }
        }
    }
}
