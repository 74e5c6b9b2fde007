/*
 * The program's start on this machine, for README: plays only the Windows host (AppHost, shared with
 * the tests: stand-ins, Preferences, dispatcher, browser, the Shell's page making), then starts the
 * MAUI app as the host does (MauiProgram.CreateMauiApp, the App it registers, its window, Created)
 * and from there acts as a user: presses sign-in on the welcome page and fills in the popup, lets
 * the app's own navigation run the splash to the main page, opens the add-device view, searches the
 * printer stand-in by its IP address, ticks and registers it, and prints the main page's printer list.
 * The pages the app's navigation reaches and the address its browser opens are printed as they come.
 */
using BrivaVo.ConnectHub3.Maui;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using BrivaVo.ConnectHub3.Maui.Views.Dictionary;
using BrivaVo.ConnectHub3.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.Resources;

Environment.SetEnvironmentVariable("Logging__LogLevel__Default", "Warning"); // the stand-ins' request log
await AppHost.Start();
Console.WriteLine($"Stand-ins: cloud {AppHost.CloudUrl}, sign-in service, printer {AppHost.Printer.Get("machineid")} at {AppHost.Printer.Address}");
try
{
    // The host starts the app: its builder, the App it registers, the App's window and its Created (App.OnStart).
    var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
    var window = (Window)app.CreateWindow(null);
    var shell = (Shell)window.Page!;
    AppHost.ShowPages(shell);
    shell.Navigated += (_, _) => Console.WriteLine("Page: " + shell.CurrentPage?.GetType().Name);
    ((IWindow)window).Created();
    await Until(() => shell.CurrentPage is not null);
    Console.WriteLine("Start page: " + shell.CurrentPage.GetType().Name);

    // The welcome page: the sign-in button, and in its popup the mail address, then the password.
    if (shell.CurrentPage is WelcomePage welcome)
    {
        await Press(welcome, Text("SignIn"));
        var popup = await Find(() => welcome.GetVisualTreeDescendants().OfType<SigninFlowPopup>().FirstOrDefault());
        popup.FindByName<Entry>("MailAddressEntry").Text = "admin@company.example";
        await Press(popup, Text("SigninFlow_Next"));
        popup.FindByName<Entry>("PasswordEntry").Text = "Passw0rd!";
        await Press(popup, Text("SigninFlow_Complete"));
    }

    // The app's navigation runs the splash page to the main page.
    var main = await Find(() => shell.CurrentPage as MainPage, seconds: 60);
    var mainVm = (VmMainPage)main.BindingContext;

    // The main page's add-device button, then in its view: by IP address, the address, search, tick, register.
    await Press(main, Text("RegisterDevice"));
    var register = await Find(() => main.GetVisualTreeDescendants().OfType<RegisterPrinterView>().FirstOrDefault());
    register.GetVisualTreeDescendants().OfType<RadioButton>().Single(b => Equals(b.Content, Text("RegisterPrinterView_RegisterByIPAddress"))).IsChecked = true;
    register.GetVisualTreeDescendants().OfType<IPAddressInputForm>().Single().IPAddress = AppHost.Printer.Address;
    await Press(register, Text("Confirm"));
    var found = await Find(() => register.GetVisualTreeDescendants().OfType<CheckBox>().FirstOrDefault(b => b.IsEnabled));
    found.IsChecked = true;
    await Press(register, Text("Register"));

    // The main page's list view: pinned printers, then the others.
    var printers = () => mainVm.PrinterListForShowingPinned.Concat(mainVm.PrinterListForShowing).ToList();
    await Until(() => printers().Count > 0 && printers().All(p => p.PrinterStatus == Text("StatusMessageStandby")), seconds: 60);
    Console.WriteLine("Main page's printers:");
    foreach (var printer in printers())
        Console.WriteLine($"  {printer.DisplayName}: {printer.PrinterStatus}, {printer.IpAddress}");
    // Closing the window: the host's Destroying (MauiProgram's Windows lifecycle) finalizes the IoT Hub device.
    await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
}
finally
{
    await AppHost.Stop();
    Console.WriteLine("Stand-ins stopped; the app's data and log are in " + AppHost.DataFolder);
}

// A user's click on the button with that text, once it is shown and enabled.
static async Task Press(Element view, string text) =>
    (await Find(() => view.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsEnabled && b.IsVisible))).SendClicked();

// The app's text for the key, in the language the app chose.
static string Text(string key) =>
    new ResourceManager("BrivaVo.ConnectHub3.Maui.Properties.Resources", typeof(MauiProgram).Assembly).GetString(key)!;

static async Task<T> Find<T>(Func<T> find, int seconds = 20) where T : class
{
    await Until(() => find() is not null, seconds);
    return find();
}

static async Task Until(Func<bool> done, int seconds = 20)
{
    for (int i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
    if (!done()) throw new TimeoutException();
}
