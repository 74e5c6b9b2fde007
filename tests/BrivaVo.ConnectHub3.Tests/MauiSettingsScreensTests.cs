/*
 * The MAUI app's update and settings jobs, through its view models and DIContainer against the
 * stand-ins: the hub update window (newer version from the cloud, installer download with its
 * progress, up to the point where the installer would run elevated, which is Windows-only), the DLL
 * update's restart warning from the main page, the what's new, licences and about contents (the
 * connectivity check, then the link handed to the browser, which the test plays), and the
 * VersaWorks backup choice (the three rows in the local table, modules initialized again).
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using BrivaVo.Common.Interface;
using BrivaVo.CommonUtility;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrivaVo.ConnectHub3.Tests.Steps;

namespace BrivaVo.ConnectHub3.Tests
{
    public class MauiSettingsScreensTests
    {
        /// <summary>Plays the system browser: records the addresses the app opens.</summary>
        private sealed class RecordingBrowser : IBrowser
        {
            public readonly List<string> Opened = new();
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { Opened.Add(uri.ToString()); return Task.FromResult(true); }
        }

        private static async Task<RecordingBrowser> Browser()
        {
            await AppHost.Start();
            var browser = new RecordingBrowser();
            typeof(Microsoft.Maui.ApplicationModel.Browser).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [browser]);
            return browser;
        }

        /// <summary>A loaded module that counts how often it is initialized.</summary>
        private sealed class CountingModule() : CommonUtilityControl(_ => Task.FromResult(new JObject()), DIContainer.SQLiteAccessorInstance())
        {
            public int Initialized;
            public override byte[] GetIconImage() => [];
            public override string GetMenuString() => "Counting";
            public override Task Initialize() { Initialized++; return Task.CompletedTask; }
        }

        [Fact]
        public async Task A_newer_hub_is_shown_and_its_installer_is_downloaded_with_progress()
        {
            await AppHost.Start();
            var scheduler = DIContainer.EventSchedulerInstance();
            // The scheduler's hub check, run as for a hub older than the cloud's 3.0.0.0.
            scheduler.IsExistsLatestCunnectHubVersion = await ConnectHubVersionChecker.CheckHubUpdate(DIContainer.CloudUploaderInstance().D2CInvoke, new Version(2, 9, 0, 0));
            // The installer zip where the cloud's address points (served from its files folder).
            string served = Path.Combine(AppHost.DllFolder, ConnectHubVersionChecker.ConnectHubInstallerUrl.AbsolutePath["/files/".Length..]);
            Directory.CreateDirectory(Path.GetDirectoryName(served)!);
            using (var zip = ZipFile.Open(served, ZipArchiveMode.Create))
            using (var exe = zip.CreateEntry("BrivaVo_Connect_Setup.exe", CompressionLevel.NoCompression).Open())
                exe.Write(RandomNumberGenerator.GetBytes(300_000));
            // The download goes to the profile's Downloads folder: a profile inside the test's data folder.
            string home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", AppHost.DataFolder);
            VmCheckUpdateWindow vm;
            try { vm = new VmCheckUpdateWindow(() => { }); }
            finally { Environment.SetEnvironmentVariable("HOME", home); }
            try
            {
                vm.Initialize();
                Assert.Equal(Text("Download"), vm.ExecuteButtonStr);
                Assert.Contains("3.0.0", vm.LatestVersion);
                Assert.Contains(scheduler.ConnectHubVersion!.ToString(3), vm.CurrentVersion);

                var texts = new List<string>();
                var values = new List<double>();
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(vm.ProgressText)) texts.Add(vm.ProgressText);
                    if (e.PropertyName == nameof(vm.ProgressValue)) values.Add(vm.ProgressValue);
                };
                vm.ExecuteCommand.Execute(null);
                await vm.DownloadTask;

                // Downloaded and unpacked: the window now offers to run the installer (elevated, Windows-only: not run here).
                Assert.Equal(Text("CheckUpdateWindow_UpdateButton"), vm.ExecuteButtonStr);
                Assert.True(File.Exists(Path.Combine(AppHost.DataFolder, "Downloads", "ConnectHubInstaller", "BrivaVo_Connect_Setup", "BrivaVo_Connect_Setup.exe")));
                Assert.Contains($"Downloading{Environment.NewLine}100%", texts);
                Assert.Contains(values, v => v > 0 && v < 1);
                Assert.Contains(1.0, values);
            }
            finally
            {
                File.Delete(served);
                scheduler.IsExistsLatestCunnectHubVersion = false;
            }
        }

        [Fact]
        public async Task A_newer_dll_makes_the_main_page_show_the_restart_warning_with_its_countdown()
        {
            await AppHost.Start();
            Action cancel = null;
            var main = new VmMainPage { ShowRebootWarningWindow = onCanceled => cancel = onCanceled };
            await main.Initialize();
            var scheduler = DIContainer.EventSchedulerInstance();
            try
            {
                // What the scheduler's daily module check sets when the cloud has a newer DLL.
                scheduler.IsExistsLatestDllVersion = true;

                Assert.True(main.IsVisibleUpdateNotification);
                Assert.NotNull(cancel);
                var warning = (VmRebootWarningWindow)new RebootWarningWindow(cancel).BindingContext;
                // The minutes left before the automatic restart (the countdown starts at 60 and steps at once).
                await Until(() => warning.Description.Contains("59"));
                Assert.Equal(Text("RebootWarningWindow_RebootButton"), warning.RebootButtonStr);
            }
            finally
            {
                scheduler.IsExistsLatestDllVersion = false;
            }
        }

        [Fact]
        public async Task Whats_new_opens_the_link_for_the_language_and_keeps_the_pages_hash()
        {
            var browser = await Browser();
            string hash = Preferences.Default.Get("WhatsNewHash", "");
            Preferences.Default.Set("Language", "ja-JP");
            try
            {
                await new VmWhatsNewSettingsContent().ShowWhatsNewCommand.ExecuteAsync(null);

                string link = AppHost.CloudUrl + "pages/whatsnew-ja-JP.html";
                Assert.Equal([link], browser.Opened);
                Assert.Equal(HashGenerator.GenerateHash(await new HttpClient().GetStringAsync(link)), Preferences.Default.Get("WhatsNewHash", ""));
            }
            finally
            {
                Preferences.Default.Remove("Language");
                Preferences.Default.Set("WhatsNewHash", hash);
            }
        }

        [Fact]
        public async Task Licences_policy_and_about_open_their_links_only_when_the_connection_check_passes()
        {
            var browser = await Browser();
            var licences = new VmLicensesSettingsContent();
            var about = new VmAboutSettingsContent();

            await licences.OpenLicensesCommand.ExecuteAsync(null);
            await licences.OpenPolicyCommand.ExecuteAsync(null);
            await about.OpenAboutCommand.ExecuteAsync(null);
            Assert.Equal([Text("LicenseUrl"), Text("PolicyUrl"), Text("HelpUrl")], browser.Opened.Select(u => u.TrimEnd('/')));

            // The check's address answers nothing: no link is opened.
            string saved = Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL");
            Environment.SetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL", $"http://127.0.0.1:{UnusedPort()}/generate_204");
            try
            {
                await about.OpenAboutCommand.ExecuteAsync(null);
                await licences.OpenLicensesCommand.ExecuteAsync(null);
                Assert.Equal(3, browser.Opened.Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL", saved);
            }
        }

        [Fact]
        public async Task The_backup_choice_writes_the_three_settings_and_initializes_the_modules_again()
        {
            await AppHost.Start();
            var accessor = DIContainer.SQLiteAccessorInstance();
            var scheduler = DIContainer.EventSchedulerInstance();
            var module = new CountingModule();
            DIContainer.DLLManagerInstance().moduleList.Add(module);
            string[] names = ["VW7EnableAutoBackup", "VW7EnableAutoJobBackup", "VW7EnableAutoJobImageBackup"];
            try
            {
                foreach (bool allow in new[] { true, false })
                {
                    var shown = new BoolWrapper { Value = true };
                    var popup = new ActivateVWJobBackupPopup(accessor, shown);
                    var closed = new ContentPage().ShowPopupAsync(popup);

                    await (allow ? popup.viewmodel.AllowCommand : popup.viewmodel.NotAllowCommand).ExecuteAsync(null);

                    Assert.True(closed.IsCompleted);
                    Assert.False(shown.Value);
                    var rows = await accessor.ReadData("VWBackupSettingTable", new ResourceList());
                    Assert.Equal(names.Order(), rows.Select(r => (string)r.Data.Find(d => d.Title == "Name")!.Data).Order());
                    Assert.All(rows, r => Assert.Equal(allow, Convert.ToBoolean(r.Data.Find(d => d.Title == "Value")!.Data)));
                }
                Assert.Equal(2, module.Initialized);
                // With the three settings stored, the backup notice is no longer raised.
                await scheduler.CheckVWBackupAutoSaveSettings();
                Assert.False(scheduler.IsExistsVWBackupNotifs);
            }
            finally
            {
                DIContainer.DLLManagerInstance().moduleList.Remove(module);
                foreach (var name in names)
                    await accessor.DeleteData("VWBackupSettingTable", new ResourceList { Data = { new ResourceList.Resource { Title = "Name", DataType = "TEXT", Data = name } } });
                await scheduler.CheckVWBackupAutoSaveSettings();
            }
        }
    }
}
