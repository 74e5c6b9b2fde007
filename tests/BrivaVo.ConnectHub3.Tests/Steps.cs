/*
 * Steps the test files share (used through `using static`): waiting for the app's background work,
 * reading a stored cell, the app's texts, signing in the stand-in's user, registering a printer at
 * the printer stand-in as the register view does, and a loopback port nothing answers on.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public static class Steps
    {
        public static PrinterCommander Commander => DIContainer.PrinterCommanderInstance();

        public static async Task Until(Func<Task<bool>> done)
        {
            for (int i = 0; i < 300 && !await done(); i++) await Task.Delay(100);
            Assert.True(await done());
        }

        public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

        /// <summary>The MAUI app's text for the key, in the culture its views use.</summary>
        public static string Text(string key) =>
            new ResourceManager("BrivaVo.ConnectHub3.Maui.Properties.Resources", typeof(VmMainPage).Assembly).GetString(key, CultureInfo.DefaultThreadCurrentUICulture) ?? "";

        public static async Task<string> Cell(string table, string key, string value, string column)
        {
            var condition = new ResourceList();
            condition.Data.Add(new() { Title = key, DataType = "TEXT", Data = value });
            return (await DIContainer.SQLiteAccessorInstance().ReadData(table, condition)).SingleOrDefault()?.Data.Find(x => x.Title == column)?.Data?.ToString();
        }

        /// <summary>A column of a registered printer's row.</summary>
        public static Task<string> Stored(string id, string column) => Cell("RegisteredTable", "Machineid", id, column);

        public static string Value(PrinterModel model, string name) => model.Parameter.GetParameter(name)?.ToString();

        public static string NewId() => "DEMO_" + Guid.NewGuid().ToString("N")[..8];

        public static async Task<IAccountManager> SignIn()
        {
            await AppHost.Start();
            var account = DIContainer.AccountManagerInstance();
            account.SetSigninInfo("admin@brivavo.example", "Passw0rd!");
            Assert.True(await account.SignIn(true));
            return account;
        }

        /// <summary>
        /// Registers a printer at the address as the register view does (the stand-in's version and
        /// plug-in), connected. Each test uses a machine id of its own: an unregistered model goes on
        /// polling for a while under its id.
        /// </summary>
        public static async Task<PrinterModel> Register(string address = "127.0.0.1", string certHash = null)
        {
            await AppHost.Start();
            await Commander.Initialize();
            string id = NewId();
            Assert.True(await Commander.RegisterPrinter(id, AppHost.Printer.Get("VER"), IPAddress.Parse(address), "DEMO.dll",
                certHash ?? AppHost.Printer.Certificate.GetCertHashString()));
            await Commander.RequestChangePrinterConnectSetting(Commander.PrinterList[id], PrinterConnectSettingsEnum.Connect, true);
            return Commander.PrinterList[id];
        }

        /// <summary>A loopback port nothing listens on (taken, then freed).</summary>
        public static int UnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
