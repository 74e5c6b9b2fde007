/*
 * The cloud jobs, run through the app's own DIContainer against the cloud stand-in that AppHost
 * starts: the plug-in DLL sync (DLLManager with the app's DLLManagerInitializer), the hub version
 * check, the what's-new link, the subscription plan, the USB driver list of the driver-download
 * view model, and the failure reply a caller gets when no server answers. A machine's registration
 * and revocation in the cloud are run by the printer registration (PrinterJobsTests).
 */
using System.Reflection;
using System.Reflection.Emit;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrivaVo.ConnectHub3.Tests.Steps;

namespace BrivaVo.ConnectHub3.Tests
{
    public class CloudJobsTests
    {
        /// <summary>Writes a small real assembly named after the file, with the file version given (or none).</summary>
        private static void Emit(string path, string fileVersion)
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
            if (fileVersion is not null)
                builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [fileVersion]));
            builder.DefineDynamicModule("Plugin");
            builder.Save(path);
        }

        private static async Task<Func<JObject, Task<JObject>>> D2C()
        {
            await AppHost.Start();
            return DIContainer.CloudUploaderInstance().D2CInvoke;
        }

        [Fact]
        public async Task A_newer_plug_in_is_downloaded_and_loaded_and_a_current_one_is_not_fetched_again()
        {
            await AppHost.Start();
            string server = Path.Combine(AppHost.DllFolder, "default", "defaultdll2");
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect", "dlls");
            string[] names = ["CloudJobsNewer.dll", "CloudJobsCurrent.dll"];
            Directory.CreateDirectory(server);
            Directory.CreateDirectory(local);
            // Newer: file version 1.2 on the server, 1.1 here. Current: the same file on both sides, one
            // without a file version (read as 0.0.0.0 here and by the server).
            Emit(Path.Combine(server, names[0]), "1.2.0.0");
            Emit(Path.Combine(local, names[0]), "1.1.0.0");
            Emit(Path.Combine(server, names[1]), null);
            File.Copy(Path.Combine(server, names[1]), Path.Combine(local, names[1]), true);
            var untouched = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Path.Combine(local, names[1]), untouched);

            var dllManager = DIContainer.DLLManagerInstance();
            // The initializer reads the server's default list once per run; read it again since this test changed it.
            var initializer = DIContainer.Services.GetRequiredService<IDLLManagerInitializer>();
            try
            {
                await initializer.GetDefaultDllVersions(true);
                Assert.True(await dllManager.SyncDefaultDlls());

                Assert.Equal(File.ReadAllBytes(Path.Combine(server, names[0])), File.ReadAllBytes(Path.Combine(local, names[0])));
                Assert.Equal(Path.Combine(local, names[0]), dllManager.GetDllAssembly(names[0])?.Location);
                Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(local, names[1])));
            }
            finally
            {
                foreach (var name in names)
                {
                    File.Delete(Path.Combine(server, name));
                    File.Delete(Path.Combine(local, name));
                }
                await initializer.GetDefaultDllVersions(true);
            }
        }

        [Fact]
        public async Task The_hub_version_check_reports_a_newer_hub_and_its_installer()
        {
            var d2c = await D2C();

            Assert.True(await ConnectHubVersionChecker.CheckHubUpdate(d2c, new Version(2, 9, 0, 0)));
            Assert.Equal("3.0.0.0", ConnectHubVersionChecker.ConnectHubLatestVersion);
            Assert.StartsWith(AppHost.CloudUrl + "files/installer/", ConnectHubVersionChecker.ConnectHubInstallerUrl.ToString());
            Assert.False(await ConnectHubVersionChecker.CheckHubUpdate(d2c, new Version(3, 0, 0, 0)));
        }

        [Fact]
        public async Task The_whats_new_link_is_the_one_for_the_language()
        {
            var d2c = await D2C();

            Assert.Equal(AppHost.CloudUrl + "pages/whatsnew-ja-JP.html", await WhatsNew.GetWhatsNewLink("ja-JP", d2c));
        }

        [Fact]
        public async Task The_subscription_plan_is_read()
        {
            var d2c = await D2C();

            var plan = await UserInfo.CheckSubscription(d2c);
            // The stand-in answers an unpaid plan: a product list with nothing in it.
            Assert.Empty(plan["products"]!);
        }

        [Fact]
        public async Task The_driver_download_window_lists_the_drivers_and_opens_their_links()
        {
            await AppHost.Start();
            string opened = null;
            var vm = new VmDirverDownloadWindow { OpenDownloadLink = url => opened = url, CloseWindow = () => { } };

            await vm.Initialize();
            var item = Assert.Single(vm.DriverList);
            Assert.Equal("BrivaVo Printer Driver (x64)", item.DriverName);
            item.OpenLinkCommand.Execute(null);
            Assert.Equal(AppHost.CloudUrl + "files/drivers/BrivaVoPrinterDriver_x64.zip", opened);
        }

        [Fact]
        public async Task A_server_that_is_not_running_gives_the_failure_reply()
        {
            await AppHost.Start();
            string id = "CLOUDJOBS" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            // The named client reads the setting each time it is made: point it away only for this test.
            string saved = Environment.GetEnvironmentVariable("BRIVAVO_MODEL_D2C_URL");
            Environment.SetEnvironmentVariable("BRIVAVO_MODEL_D2C_URL", $"http://127.0.0.1:{UnusedPort()}/");
            try
            {
                var d2c = DIContainer.CloudUploaderInstance(id).D2CInvoke;

                var reply = await d2c(new JObject { ["endpoint"] = "printers/machines/" + id, ["method"] = "Get", ["param"] = new JObject() });
                Assert.False(reply["result"]!.Value<bool>());
                Assert.Equal(-1, await MachineInfo.CheckMachineStatus(id, d2c));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIVAVO_MODEL_D2C_URL", saved);
            }
        }
    }
}
