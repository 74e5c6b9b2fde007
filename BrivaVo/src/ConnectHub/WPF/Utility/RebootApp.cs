/*
 * Restarts the application. It writes a batch file to the temp folder that waits five seconds,
 * changes to the application folder and runs CyvaTor.exe. It then starts that file through cmd
 * with no window and shuts the current instance down. KillgRPCProcess ends the search helper
 * process.
 */
using BrivaVo.ConnectHub3.Core.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BrivaVo.ConnectHub.WPF.Utility
{
    public static class RebootApp
    {
        /// <summary>
        /// The unused parameter lets this serve as a command handler; both overloads do the same
        /// thing.
        /// </summary>
        public static void Execute(object? x)
        {
            Reboot();
        }

        public static void Execute()
        {
            Reboot();
        }

        private static void Reboot()
        {
            try
            {
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                //再起動用バッチファイルを生成する
                var tmp = Path.Combine(Path.GetTempPath(), "CyvaTorReboot.bat");
                File.WriteAllText(tmp, $"timeout 5 /NOBREAK > NUL" + Environment.NewLine);
                File.AppendAllText(tmp, $"cd /d \"{exeDir}\"" + Environment.NewLine);
                File.AppendAllText(tmp, $"CyvaTor.exe" + Environment.NewLine);
                File.AppendAllText(tmp, $"exit" + Environment.NewLine);

                //再起動用バッチファイルを実行する (quoted: the temp path may hold spaces)
                ProcessStartInfo info = new ProcessStartInfo("cmd", @"/c call """ + tmp + @"""")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The five-second wait gives this instance time to exit before the new one starts.
                // Shutdown goes through the dispatcher, so Reboot can be called from any thread.
                // Any failure is logged and the app keeps running.
                Process.Start(info);

                //アプリケーションを終了する
                App.Current.Dispatcher.Invoke(delegate { App.Current.Shutdown(); });
            }
            catch (Exception ex)
            {
                Log.logger.Info("Failed to restart application: " + ex);
            }
        }

        /// <summary>
        /// Ends the printer-search helper process before the shared DLLManagerInitializer replaces
        /// its files; false only when ending it fails.
        /// </summary>
        public static bool KillgRPCProcess()
        {
            try
            {
                ProcessManager.KillProcess("EVLEBEX.gRPC");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
