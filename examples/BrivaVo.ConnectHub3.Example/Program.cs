/*
 * The program's start on this machine, for README: plays only the MAUI host and starts the stand-ins
 * (AppHost, shared with the tests), then takes the app's own DIContainer through what App.OnStart and
 * the splash page start: the silent sign-in from a saved login, the sign-in popup when there is none,
 * the IoT Hub device and SplashProcess until the main page would open. Then it searches the printer
 * stand-in by its IP address and registers it through the register view's view model, prints the
 * printer list, and stops as the app's window does (FinalizeIoTHub).
 */
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using BrivaVo.ConnectHub3.Tests;
using CommunityToolkit.Maui.Views;
using Microsoft.Azure.Devices;
using Microsoft.Maui.Controls;

Environment.SetEnvironmentVariable("Logging__LogLevel__Default", "Warning"); // the stand-ins' request log
await AppHost.Start();
Console.WriteLine($"Stand-ins: cloud {AppHost.CloudUrl}, sign-in service, printer {AppHost.Printer.Get("machineid")} at {AppHost.Printer.Address}");
try
{
    // App.OnStart: a silent sign-in from the saved login; without one the welcome page's sign-in popup.
    var account = DIContainer.AccountManagerInstance();
    if (await account.SignIn(false))
        Console.WriteLine("Signed in silently from the saved login");
    else
    {
        Console.WriteLine("No saved login: sign-in popup");
        var popup = new SigninFlowPopup();
        var signin = (VmSigninFlowPopup)popup.BindingContext;
        var closed = new ContentPage().ShowPopupAsync(popup);
        await Until(() => signin.NextButtonVisible);
        popup.FindByName<Entry>("MailAddressEntry").Text = "admin@company.example";
        await signin.NextButtonCommand.ExecuteAsync(null);
        await Until(() => signin.PrevButtonEnable);
        popup.FindByName<Entry>("PasswordEntry").Text = "Passw0rd!";
        await signin.NextButtonCommand.ExecuteAsync(null);
        if (await closed.WaitAsync(TimeSpan.FromSeconds(20)) is not true) throw new Exception("Sign-in failed: " + signin.MessageText);
    }
    var company = (await account.CompanyContext())!;
    Console.WriteLine($"Signed in: {company.EmailAddress} ({company.CompanyName})");

    // The splash page: its view model starts the IoT Hub device and runs SplashProcess until the main page opens.
    var scheduler = DIContainer.EventSchedulerInstance();
    scheduler.PropertyChanged += (_, e) => { if (e.PropertyName == "SplashStage") Console.WriteLine("  splash stage " + scheduler.SplashStage); };
    var splash = new VmSplashContent();
    var mainPage = new TaskCompletionSource();
    void Stopped(string page) { splash.FinishApplication = true; mainPage.TrySetException(new Exception($"Splash stopped at {scheduler.SplashStage}: {page}")); }
    splash.ShowMainWindow = () => mainPage.TrySetResult();
    splash.ShowWelcomeWindow = () => Stopped("welcome page");
    splash.ShowCheckNetworkWindow = () => Stopped("network alert");
    splash.ShowCheckNetworkSlowWarnigWindow = () => Stopped("slow network alert");
    splash.ShowCertificateWarnigWindow = () => Stopped("certificate warning");
    splash.Initialize();
    await mainPage.Task.WaitAsync(TimeSpan.FromSeconds(20));
    Console.WriteLine("Main page would open");
    await Until(() => InMemoryHub.Devices.Count > 0);
    Console.WriteLine("IoT Hub device: " + InMemoryHub.Devices.Keys.First());

    // The register view: search by IP address, tick the found printer, register it.
    var register = new VmRegisterPrinterView(() => { }, (_, message, _) => Console.WriteLine("  alert: " + message));
    register.NetworkRadioBtn = true;
    register.IPAddress = AppHost.Printer.Address;
    await register.SearchPrinterByIPCommand.ExecuteAsync(null);
    foreach (var found in register.CandidatePrinterList)
    {
        Console.WriteLine($"Found {found.Machineid} (version {found.Version}, plug-in {found.Dllname}, TLS {found.IsTLS}) at {found.IPaddress}");
        found.IsCheck = true;
    }
    await register.RegisterPrinterCommand.ExecuteAsync(null);

    var printers = DIContainer.PrinterCommanderInstance().PrinterList;
    await Until(() => printers.Count > 0 && printers.Values.All(p => p.ConnectionStatus == PrinterConnectStatusEnum.Ready));
    Console.WriteLine("Printers:");
    foreach (var printer in printers.Values)
        Console.WriteLine($"  {printer.MachineID} at {printer.GetPort()}: connect setting {printer.ConnectionSettings}, status {printer.ConnectionStatus}, display {printer.DisplayStatus}");
    await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
}
finally
{
    await AppHost.Stop();
    Console.WriteLine("Stand-ins stopped; the app's data and log are in " + AppHost.DataFolder);
}

static async Task Until(Func<bool> done)
{
    for (int i = 0; i < 200 && !done(); i++) await Task.Delay(100);
    if (!done()) throw new TimeoutException();
}
