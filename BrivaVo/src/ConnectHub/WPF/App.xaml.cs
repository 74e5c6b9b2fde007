/*
 * Starts the app as a single instance guarded by a named semaphore, shows the splash window, and
 * runs a background loop that samples the process working set on a widening schedule. When the
 * working set passes one billion bytes, the loop appends a CSV line to a local log and shows a
 * notice that closes itself. It then writes a temporary batch file that relaunches the executable,
 * starts it, and shuts the app down. After Run returns, the invoker's server is stopped and only
 * then is the semaphore released.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Net.Http;

using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Views;
using BrivaVo.ConnectHub3.gRPC.GrpcInvoker;
using BrivaVo.ConnectHub3.Core.Cloud;
using System.Windows.Controls;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        [STAThread]
        public static void Main()
        {
            var windowManagerInvoker = WindowManagerInvoker.Instance();

            // The named semaphore with count 1 is the single-instance lock; lockResult is true
            // only for the process that created it, so a later launch finds it already present.
            var semaphore = new Semaphore(1, 1, "cyvator", out var lockResult);

            // A second instance calls OpenRequest on the invoker and returns before any WPF object
            // is built.
            if (!lockResult)
            {
                windowManagerInvoker.OpenRequest();
                return;
            }

            windowManagerInvoker.StartServer();

            var app = new App();
            app.InitializeComponent();
            app.Run();

            // Runs only after Run returns; the server is stopped before the semaphore is released,
            // so a new launch cannot claim the lock while the server is still up.
            windowManagerInvoker.ShutdownServer().Wait();
            semaphore?.Close();
            semaphore?.Dispose();
        }

        /// <summary>
        /// Async void and not awaited by its caller, so the log write runs alongside the notice
        /// window. The company identifier is fetched only when the connectivity check against the
        /// 204 endpoint succeeds; when offline, the line starts with an empty field.
        /// </summary>
        private async void RecordMemoryLeakLogs(double usedMemory)
        {
            var companyid = string.Empty;

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204");

                if (await Network.IsConnectedNetwork(client))
                {
                    CompanyContext companyContext = await DIContainer.AccountManagerInstance().CompanyContext();
                    companyid = companyContext.CompanyIdentifier;
                }
            }

            var machineName = Environment.MachineName;
            var date = DateTimeOffset.Now;

            // Appends one line per event as companyid,machine,timestamp,bytes under the local
            // application data folder; File.AppendAllText creates the file if it is missing but
            // throws if the folder does not exist.
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect\\localdata", "MemoryLeakLogs.txt"),
                string.Concat(companyid,",",
                machineName,",", 
                date,",", 
                usedMemory,
                Environment.NewLine));
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Built from an async lambda, so this Task completes at the first await while the loop
            // keeps running; it cannot be used to wait for the monitor to end.
            Task CheckWorkingSetTask = new Task(async () =>
            {
                // Minutes to wait before each check: four 1-minute waits, two 3-minute waits, ten
                // 5-minute waits, then 60. The first 17 checks span 120 minutes, and every later
                // wait reuses the last entry.
                var waitMinutes = new[] { 1, 1, 1, 1, 3, 3, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 60 };

                int counter = 0;
                while (true)
                {
                    if (counter >= waitMinutes.Length)
                        await Task.Delay(TimeSpan.FromMinutes(waitMinutes[waitMinutes.Length - 1]));
                    else
                        await Task.Delay(TimeSpan.FromMinutes(waitMinutes[counter++]));

                    // Formats the working-set byte count with group separators and parses it back
                    // as a double; if parsing fails the value stays 0, which never reaches the
                    // threshold.
                    double.TryParse(Environment.WorkingSet.ToString("N0"), out var workingSet);

                    // The threshold is 1e+09 bytes; a working set of 1,200,000,000, for example,
                    // triggers the log, the notice and the restart.
                    if (workingSet > 1e+09)
                    {
                        RecordMemoryLeakLogs(workingSet);
                        // Blocks this loop until the notice is closed, either by the user or after
                        // 10 seconds, so the restart begins only after that.
                        ShowMemoryLeakWindow();

                        try
                        {
                            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                            var batchName = Path.Combine(Path.GetTempPath(), "CyvaTorReboot.bat");

                            // The batch waits 5 seconds so this process can shut down first, then
                            // changes to the executable's folder and launches CyvaTor.exe again.
                            File.WriteAllText(batchName, @"timeout 5 /NOBREAK > NUL" + Environment.NewLine);
                            File.AppendAllText(batchName, @"cd /d """ + baseDirectory + @"""" + Environment.NewLine);
                            File.AppendAllText(batchName, "CyvaTor.exe" + Environment.NewLine);
                            File.AppendAllText(batchName, "exit" + Environment.NewLine);

                            Process.Start(new ProcessStartInfo("cmd", @"/c call """ + batchName + @"""")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            });

                            // Shutdown must run on the UI thread, hence the dispatcher call from
                            // this background loop.
                            Dispatcher.Invoke(() =>
                            {
                                Current.Shutdown();
                            });
                        }
                        catch
                        {
                            // Any failure while writing or starting the batch ends the monitoring
                            // loop for the rest of this run.
                            break;
                        }
                    }
                }
            });
            CheckWorkingSetTask.Start();

            var splashWindow = new SplashWindow();
            splashWindow.Show();
        }

        private async void Application_Exit(object sender, ExitEventArgs e)
        {
            await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
        }

        private void ShowMemoryLeakWindow()
        {
            // Shared between the timer task and the dialog callback; it is non-null only while the
            // notice is open, so the timer closes it only if the user has not already done so.
            MessageBoxWindow memoryLeakWindow = null;

            // The timer is started before the dialog opens, because ShowDialog blocks until the
            // window closes.
            Task.Run(async () => 
            {
                await Task.Delay(TimeSpan.FromSeconds(10));

                Dispatcher.Invoke(() =>
                {
                    if (memoryLeakWindow != null)
                        memoryLeakWindow.Close();
                });
            });

            Dispatcher.Invoke(() =>
            {
                memoryLeakWindow = new MessageBoxWindow
                {
                    Message = BrivaVo.ConnectHub.WPF.Properties.Resources.MemoryLeakMsg,
                    Button = MessageBoxButton.OK
                };
                // ShowDialog blocks this dispatcher call, and with it the calling thread, until
                // the window closes.
                memoryLeakWindow.ShowDialog();
                memoryLeakWindow = null;
            });
        }
    }
}
