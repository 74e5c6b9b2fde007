/*
 * Plays the host's part for tests that drive the app's own DIContainer: MAUI's plain net10.0 library
 * has no platform, so an in-memory Preferences store, a dispatcher and a main thread are handed to
 * MAUI here, and the stand-ins of stubs/ are started on 127.0.0.1 with the settings pointing the
 * app at them. Local data goes to a fresh folder (XDG_DATA_HOME). Everything starts once per run.
 * The rest of the host's part: a named culture where the machine has none (Windows always gives
 * one), a browser and launcher that print the address they are given, and the platform renderer's
 * making of the page of a Shell's selected ShellContent (ShowPages).
 * The example (examples/BrivaVo.ConnectHub3.Example) compiles this file too; Stop is its end.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace BrivaVo.ConnectHub3.Tests
{
    public static class AppHost
    {
        private static readonly Lazy<Task> started = new(StartAsync);
        public static string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "brivavo-" + Path.GetRandomFileName());
        public static string DllFolder => Path.Combine(DataFolder, "cloud-dlls");
        public static string CloudUrl { get; private set; } = "";
        private static readonly List<IAsyncDisposable> services = new();

        public static Task Start() => started.Value;

        /// <summary>The printer stand-in on 127.0.0.1 (TCP 9500, UDP 161), started on first use.</summary>
        public static BrivaVo.Stubs.Printer Printer => printer.Value;
        private static readonly Lazy<BrivaVo.Stubs.Printer> printer = new(() => { var p = BrivaVo.Stubs.Printer.Create([]); p.Start(); return p; });

        private static async Task StartAsync()
        {
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(DllFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            // The plug-in stand-ins, laid out as the cloud serves them (plugins/ is filled at build).
            string plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
            foreach (var file in Directory.GetFiles(plugins, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(DllFolder, Path.GetRelativePath(plugins, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }

            var cloud = BrivaVo.Stubs.CloudService.Create(["--urls", "http://127.0.0.1:0", "--dlls", DllFolder]);
            await cloud.StartAsync();
            services.Add(cloud);
            CloudUrl = cloud.Urls.First() + "/";
            foreach (var name in new[] { "BRIVAVO_D2C_URL", "BRIVAVO_MODEL_D2C_URL", "BRIVAVO_NOTIFICATION_URL", "BRIVAVO_D2AAD_URL" })
                Environment.SetEnvironmentVariable(name, CloudUrl);
            Environment.SetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL", CloudUrl + "generate_204");

            var signin = BrivaVo.Stubs.SigninService.Create(["--urls", "https://127.0.0.1:0"]);
            await signin.StartAsync();
            services.Add(signin);
            Environment.SetEnvironmentVariable("BRIVAVO_B2C_AUTHORITY", signin.Urls.First() + "/tfp/brivavo.example/B2C_1_ropc");

            if (CultureInfo.CurrentCulture.Name.Length == 0) CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new MemoryPreferences()]);
            typeof(Browser).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new PrintingBrowser()]);
            typeof(Launcher).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new PrintingBrowser()]);
            DispatcherProvider.SetCurrent(new InlineDispatcher());
            IPlatformApplication.Current = new PlatformApplication();
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        }

        /// <summary>Stops the stand-ins started here.</summary>
        public static async Task Stop()
        {
            if (printer.IsValueCreated) services.Add(printer.Value);
            foreach (var service in services) await service.DisposeAsync();
        }

        /// <summary>
        /// The platform renderer's part for a Shell: makes the page of the selected ShellContent (kept
        /// in its ContentCache, which Shell.CurrentPage reads) now and whenever CurrentItem changes.
        /// </summary>
        public static void ShowPages(Shell shell)
        {
            var cache = typeof(ShellContent).GetProperty("ContentCache", BindingFlags.Instance | BindingFlags.NonPublic)!;
            void Show()
            {
                if (shell.CurrentItem?.CurrentItem?.CurrentItem is ShellContent content && cache.GetValue(content) is null)
                    cache.SetValue(content, content.ContentTemplate.CreateContent());
            }
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentItem)) Show(); };
            Show();
        }

        /// <summary>The OS browser and launcher: print the address they are given.</summary>
        private class PrintingBrowser : IBrowser, ILauncher
        {
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Print(uri);
            public Task<bool> OpenAsync(Uri uri) => Print(uri);
            public Task<bool> OpenAsync(OpenFileRequest request) => Print(new Uri(request.File.FullPath));
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
            public Task<bool> TryOpenAsync(Uri uri) => Print(uri);
            private static Task<bool> Print(Uri uri) { Console.WriteLine("Browser opens " + uri); return Task.FromResult(true); }
        }

        /// <summary>The app's service container, where the main page looks up its tray service: nothing registered.</summary>
        private class PlatformApplication : IPlatformApplication, IServiceProvider
        {
            public IServiceProvider Services => this;
            public IApplication Application => null!;
            public object? GetService(Type serviceType) => null;
        }

        private class MemoryPreferences : IPreferences
        {
            private readonly ConcurrentDictionary<string, object?> values = new();
            public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(key);
            public void Remove(string key, string? sharedName = null) => values.TryRemove(key, out _);
            public void Clear(string? sharedName = null) => values.Clear();
            public void Set<T>(string key, T value, string? sharedName = null) => values[key] = value;
            public T Get<T>(string key, T defaultValue, string? sharedName = null) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        private class InlineDispatcher : IDispatcher, IDispatcherProvider
        {
            public IDispatcher GetForCurrentThread() => this;
            public bool IsDispatchRequired => false;
            public bool Dispatch(Action action) { action(); return true; }
            public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
            public IDispatcherTimer CreateTimer() => new Timer();

            private class Timer : IDispatcherTimer
            {
                private System.Threading.Timer? timer;
                public TimeSpan Interval { get; set; }
                public bool IsRepeating { get; set; } = true;
                public bool IsRunning => timer is not null;
                public event EventHandler? Tick;
                public void Start() => timer ??= new System.Threading.Timer(_ => { if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
                public void Stop() { timer?.Dispose(); timer = null; }
            }
        }
    }
}
